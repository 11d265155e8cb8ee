using System.IO;

namespace QLDAutoCADPlugin.Configuration
{
    public static class QldInstallPaths
    {
        /// <summary>The folder AutoCAD loaded the plug-in DLL from; its files ship beside it.</summary>
        public static string PluginDirectory =>
            Path.GetDirectoryName(typeof(QldInstallPaths).Assembly.Location) ?? "";

        public static string ResolveFirebaseConfigPath() => Path.Combine(PluginDirectory, "firebase_config.json");
    }
}
