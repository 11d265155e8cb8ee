/*
 * Loads the Firebase settings from the JSON file at the path QldInstallPaths resolves. A missing,
 * unreadable or invalid file gives an empty config whose IsConfigured is false, so no exception
 * escapes.
 */
using System.IO;
using Newtonsoft.Json;
using QLDAutoCADPlugin.Configuration;

namespace QLDAutoCADPlugin.License
{
    public sealed class FirebaseConfig
    {
        public string ApiKey { get; set; }
        public string AuthDomain { get; set; }
        public string ProjectId { get; set; }
        public string StorageBucket { get; set; }
        public string MessagingSenderId { get; set; }

        /// <summary>
        /// The auth client builds its request URLs from ApiKey and ProjectId, so both must be
        /// non-blank.
        /// </summary>
        public bool IsConfigured
            => !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(ProjectId);

        public static FirebaseConfig Load()
        {
            var path = QldInstallPaths.ResolveFirebaseConfigPath();
            if (!File.Exists(path))
                return new FirebaseConfig();
            try
            {
                return JsonConvert.DeserializeObject<FirebaseConfig>(File.ReadAllText(path)) ?? new FirebaseConfig();
            }
            catch
            {
                return new FirebaseConfig();
            }
        }
    }
}
