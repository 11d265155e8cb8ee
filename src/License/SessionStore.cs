/*
 * Stores the sign-in session and a per-machine device id in a folder under the roaming application
 * data folder. Save serializes the session to JSON, encrypts it with Windows DPAPI for the current
 * user and writes it after a fixed prefix. Load reverses these steps and returns null on any
 * failure, including a missing file, a wrong prefix or a failed decryption. GetDeviceId reuses a
 * stored non-empty id; only when there is none does it derive one from the machine name and store
 * it.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;

namespace QLDAutoCADPlugin.License
{
    internal static class SessionStore
    {
        private static readonly byte[] Magic = { 0x51, 0x4C, 0x44, 0x31 }; // QLD1

        private static string DirectoryPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QLDTool");

        private static string SessionPath => Path.Combine(DirectoryPath, "auth.session");
        private static string DevicePath => Path.Combine(DirectoryPath, "device.shared.id");

        public static void Save(AuthSession session)
        {
            Directory.CreateDirectory(DirectoryPath);
            var json = JsonConvert.SerializeObject(session);
            var plain = Encoding.UTF8.GetBytes(json);
            // CurrentUser scope with no extra entropy means only the same Windows user can decrypt
            // the file.
            var protected_ = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

            var output = new byte[Magic.Length + protected_.Length];
            Buffer.BlockCopy(Magic, 0, output, 0, Magic.Length);
            Buffer.BlockCopy(protected_, 0, output, Magic.Length, protected_.Length);
            File.WriteAllBytes(SessionPath, output);
        }

        public static AuthSession? Load()
        {
            try
            {
                var data = File.ReadAllBytes(SessionPath);
                // A file no longer than the prefix holds no encrypted data and is treated as no
                // session.
                if (data.Length <= Magic.Length) return null;
                for (var i = 0; i < Magic.Length; i++)
                {
                    if (data[i] != Magic[i]) return null;
                }

                var blob = new byte[data.Length - Magic.Length];
                Buffer.BlockCopy(data, Magic.Length, blob, 0, blob.Length);
                var plain = ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(plain);
                return JsonConvert.DeserializeObject<AuthSession>(json);
            }
            catch
            {
                return null;
            }
        }

        public static void Clear()
        {
            try
            {
                if (File.Exists(SessionPath)) File.Delete(SessionPath);
            }
            catch { }
        }

        /// <summary>
        /// Mã máy. File persist trong ApplicationData\QLDTool\
        /// để ổn định theo máy.
        /// </summary>
        public static string GetDeviceId()
        {
            try
            {
                // A stored id takes priority over the derived one, even if the machine is later
                // renamed.
                if (File.Exists(DevicePath))
                {
                    var txt = File.ReadAllText(DevicePath).Trim();
                    if (txt.Length > 0) return txt;
                }
            }
            catch { }

            // The id is the SHA-256 of the upper-cased machine name: its first 32 hex characters
            // (16 bytes), lower-cased. The same name gives the same id even if the file is lost,
            // and a failed write still returns it.
            using var sha = SHA256.Create();
            var seed = Environment.MachineName.ToUpperInvariant();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
            var id = BitConverter.ToString(bytes).Replace("-", "").Substring(0, 32).ToLowerInvariant();
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                File.WriteAllText(DevicePath, id);
            }
            catch { }
            return id;
        }
    }
}
