/*
 * Holds one signed-in license session: who the user is, their tokens, the license fields copied
 * from the server's user record, this device's id and session id, and the boot marker stored at
 * the last verification.
 */
using System.Collections.Generic;

namespace QLDAutoCADPlugin.License
{
    public sealed class AuthSession
    {
        public string ProjectId { get; set; } = "";
        public string Uid { get; set; } = "";
        public string Email { get; set; } = "";
        public string IdToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public string Name { get; set; } = "";
        public string ExpireDate { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string SessionId { get; set; } = "";
        public List<string> AllowedApps { get; set; } = new List<string>();
        public string VerifiedBootId { get; set; } = "";
    }
}
