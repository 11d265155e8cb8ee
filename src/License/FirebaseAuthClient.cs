/*
 * Signs users in through the Firebase Authentication REST API and checks their license in a
 * Firestore users/{uid} document. LoginAsync signs in with a password, reads the document,
 * validates it, registers this machine in the activeDevices map, and saves the result through
 * SessionStore. TryRestoreSessionAsync and VerifyCurrentSessionAsync start from that saved session
 * instead: they refresh the tokens, read the document again, revalidate it, and check that this
 * device's session id still matches. Firestore's typed JSON values are converted to and from plain
 * dictionaries, lists, strings, bools and longs, and rejections found in responses are thrown as
 * FirebaseAuthException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NewtonFormatting = Newtonsoft.Json.Formatting;

namespace QLDAutoCADPlugin.License
{
    /// <summary>
    /// TryRestoreSessionAsync treats this type as a final rejection and clears the saved session;
    /// any other exception type leads to the offline check instead.
    /// </summary>
    public class FirebaseAuthException : Exception
    {
        public FirebaseAuthException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown when this device is new and the account already lists maxDevices devices; because it
    /// derives from FirebaseAuthException, handlers for the base type also catch it.
    /// </summary>
    public sealed class DeviceLimitException : FirebaseAuthException
    {
        public DeviceLimitException(string message) : base(message) { }
    }

    public sealed class FirebaseAuthClient
    {
        /// <summary>
        /// This id must appear in the user's allowedApps, and it is also written as platform and
        /// appId in the device record.
        /// </summary>
        public const string AppId = "qld_tool";
        public const string AppTitle = "QLD Tool";

        /// <summary>
        /// One client with a 30-second timeout is shared by all instances; the bearer token is set
        /// on each request, not as a default header.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly FirebaseConfig _config;

        public FirebaseAuthClient(FirebaseConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Validation runs before device registration, so a locked, expired or unentitled account
        /// never takes a device slot. The email is trimmed but the password is sent exactly as
        /// given.
        /// </summary>
        public async Task<AuthSession> LoginAsync(string email, string password)
        {
            var loginBody = new JObject
            {
                ["email"] = email.Trim(),
                ["password"] = password,
                ["returnSecureToken"] = true
            };

            var auth = await PostJsonAsync(
                $"https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key={_config.ApiKey}",
                loginBody);
            // Sign-in failures come back as JSON with an error object, and ThrowAuthError turns
            // its code into a user message.
            ThrowAuthError(auth);

            var uid = auth.Value<string>("localId") ?? "";
            var idToken = auth.Value<string>("idToken") ?? "";
            var refreshToken = auth.Value<string>("refreshToken") ?? "";
            // The new idToken authorizes the Firestore read of users/{uid}.
            var user = await FetchUserAsync(uid, idToken);
            ValidateLicense(user);
            var sessionId = await RegisterDeviceAsync(uid, idToken, user);

            // Uses the email the server returns, or the trimmed input if the response has none.
            var session = MakeSession(uid, auth.Value<string>("email") ?? email.Trim(), idToken, refreshToken, user, sessionId);
            session.VerifiedBootId = CurrentBootId();
            SessionStore.Save(session);
            return session;
        }

        /// <summary>
        /// Returns null when no usable saved session exists for this project. If a
        /// FirebaseAuthException is thrown (refresh rejected, no user document, revoked device), it
        /// clears the cache and returns null. Any other failure, such as a timeout or an unparsable
        /// response, falls back to the saved session if its stored expiry and app list still pass.
        /// </summary>
        public async Task<AuthSession> TryRestoreSessionAsync()
        {
            var cached = SessionStore.Load();
            // The ProjectId check discards sessions that were saved under a different Firebase
            // project.
            if (cached == null || !string.Equals(cached.ProjectId, _config.ProjectId, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(cached.Uid) || string.IsNullOrWhiteSpace(cached.RefreshToken))
                return null;

            try
            {
                return await VerifyCurrentSessionAsync();
            }
            catch (FirebaseAuthException)
            {
                SessionStore.Clear();
                return null;
            }
            catch
            {
                // This offline path uses only the locally stored fields and makes no server call.
                return IsLocalLicenseValid(cached) ? cached : null;
            }
        }

        /// <summary>
        /// Requires that the activeDevices entry for the saved DeviceId still holds the saved
        /// SessionId, so deleting that entry or changing its sessionId on the server revokes this
        /// session. On success the license fields and boot marker are updated and saved.
        /// </summary>
        public async Task<AuthSession> VerifyCurrentSessionAsync()
        {
            var cached = SessionStore.Load();
            if (cached == null || !string.Equals(cached.ProjectId, _config.ProjectId, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(cached.Uid) || string.IsNullOrWhiteSpace(cached.RefreshToken))
                throw new FirebaseAuthException("Phiên đăng nhập không tồn tại.");

            var refreshed = await RefreshTokenAsync(cached.RefreshToken);
            // The token endpoint returns snake_case id_token and refresh_token, unlike the
            // camelCase sign-in response; if a key is missing, the old value is kept.
            cached.IdToken = refreshed.Value<string>("id_token") ?? cached.IdToken;
            cached.RefreshToken = refreshed.Value<string>("refresh_token") ?? cached.RefreshToken;

            var user = await FetchUserAsync(cached.Uid, cached.IdToken);
            ValidateLicense(user);
            if (!IsDeviceSessionValid(user, cached.DeviceId, cached.SessionId))
                throw new FirebaseAuthException("Thiết bị hoặc phiên đăng nhập đã bị thu hồi.");

            // These fields are refreshed here so that a later offline fallback uses the latest
            // expiry and app list.
            cached.Name = GetString(user, "name");
            cached.ExpireDate = GetString(user, "expireDate");
            cached.AllowedApps = GetAllowedApps(user);
            cached.VerifiedBootId = CurrentBootId();
            SessionStore.Save(cached);
            return cached;
        }

        /// <summary>
        /// The expiry is inclusive: the license passes through the whole of its expireDate day. An
        /// empty or unparsable date fails.
        /// </summary>
        private static bool IsLocalLicenseValid(AuthSession session)
        {
            if (!DateTime.TryParseExact(session.ExpireDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var exp) || DateTime.Today > exp.Date)
                return false;

            return session.AllowedApps != null &&
                   session.AllowedApps.Contains(AppId, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives the boot time in whole minutes since the Unix epoch, computed as current time
        /// minus uptime. Example: now 1,000,000,000 ms and uptime 400,000 ms give 999,600,000 /
        /// 60000 = 16660. Integer division absorbs small jitter between calls.
        /// </summary>
        private static string CurrentBootId()
        {
            var uptimeMs = (long)GetTickCount64();
            return ((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - uptimeMs) / 60000)
                .ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns milliseconds since the system started; it comes from kernel32, so this needs
        /// Windows.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        /// <summary>
        /// Asks Firebase to send the password-reset email; error codes are mapped by
        /// ThrowAuthError.
        /// </summary>
        public async Task SendPasswordResetAsync(string email)
        {
            var body = new JObject { ["requestType"] = "PASSWORD_RESET", ["email"] = email.Trim() };
            var response = await PostJsonAsync(
                $"https://identitytoolkit.googleapis.com/v1/accounts:sendOobCode?key={_config.ApiKey}", body);
            ThrowAuthError(response);
        }

        /// <summary>
        /// Posts a form-encoded refresh request. Any non-success status or error body becomes the
        /// "session expired" FirebaseAuthException, which TryRestoreSessionAsync treats as final.
        /// </summary>
        private async Task<JObject> RefreshTokenAsync(string refreshToken)
        {
            using (var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken
            }))
            {
                var response = await Http.PostAsync(
                    $"https://securetoken.googleapis.com/v1/token?key={_config.ApiKey}", content);
                var body = JObject.Parse(await response.Content.ReadAsStringAsync());
                if (!response.IsSuccessStatusCode || body["error"] != null)
                    throw new FirebaseAuthException("Phiên đăng nhập đã hết hạn.");
                return body;
            }
        }

        /// <summary>
        /// Reads users/{uid} with the id token as bearer. A 404 means no user document exists; any
        /// other failing status gives a generic license error. A successful body is decoded into a
        /// case-insensitive dictionary.
        /// </summary>
        private async Task<Dictionary<string, object>> FetchUserAsync(string uid, string token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, UserUrl(uid)))
            {
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                var response = await Http.SendAsync(request);
                var text = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == HttpStatusCode.NotFound)
                    throw new FirebaseAuthException("Tài khoản chưa được cấp quyền.");
                if (!response.IsSuccessStatusCode)
                    throw new FirebaseAuthException("Không kiểm tra được license trên máy chủ.");
                return DecodeDocument(JObject.Parse(text));
            }
        }

        /// <summary>
        /// Checks three rules in order. First, active must be a real boolean true, so a missing
        /// field or a string fails. Second, expireDate must parse as yyyy-MM-dd and not be before
        /// today. Third, the app list, or productId as a fallback, must contain AppId, ignoring
        /// case.
        /// </summary>
        private static void ValidateLicense(Dictionary<string, object> user)
        {
            if (!user.TryGetValue("active", out var activeValue) || !(activeValue is bool active) || !active)
                throw new FirebaseAuthException("Tài khoản đang bị khóa.");

            if (!DateTime.TryParseExact(GetString(user, "expireDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var exp) || DateTime.Today > exp.Date)
                throw new FirebaseAuthException("Tài khoản đã hết hạn.");

            if (!GetAllowedApps(user).Contains(AppId, StringComparer.OrdinalIgnoreCase))
                throw new FirebaseAuthException(
                    $"Tài khoản chưa có quyền dùng {AppTitle}. Admin cần thêm \"{AppId}\" vào allowedApps.");
        }

        /// <summary>
        /// maxDevices is 1 when it is missing, non-numeric or not positive. A device already in the
        /// map is always accepted, even over the limit; a new one is refused once the count reaches
        /// the limit. Example: with maxDevices 2 and two other devices listed, a new device throws,
        /// while one of those two proceeds. The existing sessionId and firstLoginAt are kept and
        /// lastLoginAt is reset.
        /// </summary>
        private async Task<string> RegisterDeviceAsync(string uid, string token, Dictionary<string, object> user)
        {
            var deviceId = SessionStore.GetDeviceId();
            var devices = GetDevices(user);
            var maxDevices = 1;
            // Convert.ToString accepts both the long from integerValue and a numeric string.
            if (user.TryGetValue("maxDevices", out var max) && int.TryParse(Convert.ToString(max), out var parsed) && parsed > 0)
                maxDevices = parsed;

            var machineName = Environment.MachineName;
            if (!devices.ContainsKey(deviceId) && devices.Count >= maxDevices)
                throw new DeviceLimitException("Tài khoản đã đủ số thiết bị được phép. Liên hệ admin để reset thiết bị.");

            // Keeping the stored sessionId means a re-login on the same device does not invalidate
            // the session already saved there.
            var existingSessionId = devices.TryGetValue(deviceId, out var existing) ? GetMapString(existing, "sessionId") : "";
            var sessionId = string.IsNullOrWhiteSpace(existingSessionId) ? Guid.NewGuid().ToString("N") : existingSessionId;
            var firstLoginAt = existing == null ? "" : GetMapString(existing, "firstLoginAt");
            devices[deviceId] = new Dictionary<string, object>
            {
                ["sessionId"] = sessionId,
                ["deviceName"] = machineName,
                ["platform"] = AppId,
                ["appId"] = AppId,
                ["firstLoginAt"] = string.IsNullOrWhiteSpace(firstLoginAt) ? DateTime.UtcNow.ToString("O") : firstLoginAt,
                ["lastLoginAt"] = DateTime.UtcNow.ToString("O")
            };

            // The whole map replaces the field, including other devices' entries copied by
            // GetDevices.
            await PatchUserAsync(uid, token, "activeDevices", devices);
            return sessionId;
        }

        /// <summary>
        /// The updateMask limits the PATCH to the named field, so the document's other fields are
        /// left as they are.
        /// </summary>
        private async Task PatchUserAsync(string uid, string token, string field, object value)
        {
            var mask = "?updateMask.fieldPaths=" + Uri.EscapeDataString(field);
            var body = new JObject
            {
                ["fields"] = new JObject
                {
                    [field] = EncodeValue(value)
                }
            };

            using (var request = new HttpRequestMessage(new HttpMethod("PATCH"), UserUrl(uid) + mask))
            {
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                request.Content = new StringContent(body.ToString(NewtonFormatting.None), Encoding.UTF8, "application/json");
                var response = await Http.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                    throw new FirebaseAuthException("Không đăng ký được thiết bị. Kiểm tra Firestore Rules cho activeDevices.");
            }
        }

        /// <summary>
        /// DeviceId is read from SessionStore again here rather than passed in from
        /// RegisterDeviceAsync.
        /// </summary>
        private AuthSession MakeSession(string uid, string email, string token, string refreshToken,
            Dictionary<string, object> user, string sessionId)
            => new AuthSession
            {
                ProjectId = _config.ProjectId ?? "",
                Uid = uid,
                Email = email,
                IdToken = token,
                RefreshToken = refreshToken,
                Name = GetString(user, "name"),
                ExpireDate = GetString(user, "expireDate"),
                AllowedApps = GetAllowedApps(user),
                DeviceId = SessionStore.GetDeviceId(),
                SessionId = sessionId
            };

        /// <summary>
        /// The device key lookup ignores case because GetDevices copies the map with
        /// OrdinalIgnoreCase, but the sessionId comparison is exact.
        /// </summary>
        private static bool IsDeviceSessionValid(Dictionary<string, object> user, string deviceId, string sessionId)
            => GetDevices(user).TryGetValue(deviceId, out var raw) && GetMapString(raw, "sessionId") == sessionId;

        private string UserUrl(string uid)
            => $"https://firestore.googleapis.com/v1/projects/{_config.ProjectId}/databases/(default)/documents/users/{uid}";

        /// <summary>
        /// The body is parsed whatever the HTTP status, because callers look for an error object in
        /// the JSON.
        /// </summary>
        private static async Task<JObject> PostJsonAsync(string url, JObject body)
        {
            using (var content = new StringContent(body.ToString(NewtonFormatting.None), Encoding.UTF8, "application/json"))
            {
                var response = await Http.PostAsync(url, content);
                return JObject.Parse(await response.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// Known codes map to fixed messages; any other code is shown raw after a prefix, and a
        /// missing message becomes UNKNOWN.
        /// </summary>
        private static void ThrowAuthError(JObject response)
        {
            if (response["error"] == null) return;
            var code = response["error"]?["message"]?.ToString() ?? "UNKNOWN";
            var message = code switch
            {
                "EMAIL_NOT_FOUND" => "Email chưa đăng ký.",
                "INVALID_PASSWORD" => "Mật khẩu không đúng.",
                "INVALID_LOGIN_CREDENTIALS" => "Email hoặc mật khẩu không đúng.",
                "USER_DISABLED" => "Tài khoản bị vô hiệu hóa.",
                "TOO_MANY_ATTEMPTS_TRY_LATER" => "Thử quá nhiều lần. Vui lòng đợi.",
                "INVALID_EMAIL" => "Email không hợp lệ.",
                _ => "Lỗi đăng nhập: " + code
            };
            throw new FirebaseAuthException(message);
        }

        /// <summary>
        /// A document without a fields object gives an empty dictionary, which then fails
        /// ValidateLicense at the active check.
        /// </summary>
        private static Dictionary<string, object> DecodeDocument(JObject document)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (!(document["fields"] is JObject fields)) return result;
            foreach (var field in fields.Properties())
                result[field.Name] = DecodeValue((JObject)field.Value);
            return result;
        }

        /// <summary>
        /// Value kinds are checked in a fixed order, and integerValue, a JSON string in Firestore
        /// REST, is read as a long. An arrayValue with no values key, such as an empty array,
        /// decodes to null, so an empty allowedApps falls back to productId. Double, null and other
        /// kinds also decode to null.
        /// </summary>
        private static object DecodeValue(JObject value)
        {
            if (value["stringValue"] != null) return value.Value<string>("stringValue") ?? "";
            if (value["timestampValue"] != null) return value.Value<string>("timestampValue") ?? "";
            if (value["booleanValue"] != null) return value.Value<bool>("booleanValue");
            if (value["integerValue"] != null) return value.Value<long>("integerValue");
            if (value["arrayValue"]?["values"] is JArray array)
                return array.Select(x => DecodeValue((JObject)x)).ToList();
            if (value["mapValue"]?["fields"] is JObject map)
                return map.Properties().ToDictionary(x => x.Name, x => DecodeValue((JObject)x.Value), StringComparer.OrdinalIgnoreCase);
            return null;
        }

        /// <summary>
        /// A string of length 20 or more with '-' at index 4 and a 'T' is sent as timestampValue;
        /// this matches the "O" timestamps written in RegisterDeviceAsync. List&lt;object&gt;
        /// values from DecodeValue do not match IEnumerable&lt;string&gt;, so they, like other
        /// unmatched types, become nullValue.
        /// </summary>
        private static JObject EncodeValue(object value)
        {
            switch (value)
            {
                case bool booleanValue:
                    return new JObject { ["booleanValue"] = booleanValue };
                case int intValue:
                    return new JObject { ["integerValue"] = intValue.ToString() };
                case long longValue:
                    return new JObject { ["integerValue"] = longValue.ToString() };
                case string stringValue when stringValue.Length >= 20 &&
                    stringValue[4] == '-' && stringValue.Contains("T"):
                    return new JObject { ["timestampValue"] = stringValue };
                case string stringValue:
                    return new JObject { ["stringValue"] = stringValue };
                case Dictionary<string, object> map:
                    return new JObject
                    {
                        ["mapValue"] = new JObject
                        {
                            ["fields"] = new JObject(map.Select(x => new JProperty(x.Key, EncodeValue(x.Value))))
                        }
                    };
                case IEnumerable<string> values:
                    return new JObject
                    {
                        ["arrayValue"] = new JObject { ["values"] = new JArray(values.Select(EncodeValue)) }
                    };
                default:
                    return new JObject { ["nullValue"] = null };
            }
        }

        /// <summary>
        /// Returns a copy, so RegisterDeviceAsync can change it without touching the decoded user;
        /// a missing or non-map field gives an empty map.
        /// </summary>
        private static Dictionary<string, object> GetDevices(Dictionary<string, object> user)
        {
            if (user.TryGetValue("activeDevices", out var raw) && raw is Dictionary<string, object> map)
                return new Dictionary<string, object>(map, StringComparer.OrdinalIgnoreCase);
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Array entries are converted to strings, trimmed, and dropped if blank. Example:
        /// "qld_tool", " " and 5 give qld_tool and 5.
        /// </summary>
        private static List<string> GetAllowedApps(Dictionary<string, object> user)
        {
            if (user.TryGetValue("allowedApps", out var raw) && raw is IEnumerable<object> values)
                return values.Select(x => Convert.ToString(x)?.Trim())
                             .Where(x => !string.IsNullOrWhiteSpace(x))
                             .Cast<string>().ToList();

            var productId = GetString(user, "productId").Trim();
            return string.IsNullOrWhiteSpace(productId) ? new List<string>() : new List<string> { productId };
        }

        /// <summary>
        /// A missing key and a null value both give "".
        /// </summary>
        private static string GetString(Dictionary<string, object> map, string key)
            => map.TryGetValue(key, out var raw) ? Convert.ToString(raw) ?? "" : "";

        /// <summary>
        /// A device entry that is not a map gives "".
        /// </summary>
        private static string GetMapString(object entry, string key)
            => entry is Dictionary<string, object> map ? GetString(map, key) : "";
    }
}
