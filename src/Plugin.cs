/*
 * Runs as an AutoCAD extension. On load it registers a handler so dependency DLLs can be found
 * beside the plugin, then prints a version and build banner to the active editor. The QLD and
 * QLDTOOL commands first check the sign-in through the gatekeeper and make sure default settings
 * exist. They then create or reuse one static main window, place it at the top-left of the work
 * area, limit its size and bring it to the front. The window reference is cleared when the window
 * closes and on Terminate, so the next command builds a fresh window.
 */
using System;
using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using QLDAutoCADPlugin.Configuration;
using QLDAutoCADPlugin.License;
using QLDAutoCADPlugin.UI;

namespace QLDAutoCADPlugin
{
    public class Plugin : IExtensionApplication
    {
        // The window is held as object so that this class also loads where WPF is missing (the
        // banner still shows); only the members that use the window need WPF.
        private static object _windowInstance;
        /// <summary>
        /// Casting a null object gives null, so this getter reads as null until a window has been
        /// created.
        /// </summary>
        private static MainWindow _window { get => (MainWindow)_windowInstance; set => _windowInstance = value; }
        /// <summary>
        /// Keeps the resolve handler from being attached twice if Initialize runs again.
        /// </summary>
        private static bool _resolverRegistered;

        public void Initialize()
        {
            // The handler is attached before anything else runs, so later loads of dependency
            // assemblies can fall back to the plugin folder.
            EnsureDependencyResolver();
            string ver = typeof(Plugin).Assembly.GetName().Version?.ToString() ?? "unknown";
            // The build stamp is the DLL file's last write time on disk, not a value stored inside
            // the assembly.
            string bld = File.GetLastWriteTime(typeof(Plugin).Assembly.Location)
                .ToString("yyyy-MM-dd HH:mm:ss");
            string msg = $"\nQLD Tool (.NET) v{ver} build {bld}: gõ QLD để mở giao diện.\n";
            try
            {
                // No drawing may be open when the plugin loads; the null-conditional then skips
                // the banner.
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(msg);
            }
            catch
            {
                // ignore
            }
        }

        public void Terminate()
        {
            _window?.Close();
            _window = null;
        }

        [CommandMethod("QLD", CommandFlags.Session)]
        public static void ShowQLDTool()
        {
            if (!EnsureLicensed())
            {
                return;
            }

            QldSettings.EnsureDefaults();

            if (_window == null)
            {
                _window = new MainWindow();
                // Clearing the field on Closed stops a closed window from being reused, because a
                // closed WPF window cannot be shown again.
                _window.Closed += (_, _) => _window = null;
            }

            if (!_window.IsVisible)
            {
                _window.Show();
            }

            try
            {
                var wa = System.Windows.SystemParameters.WorkArea;
                _window.Left = wa.Left + 8;
                _window.Top = wa.Top + 16;
                // Keeps the height between MinHeight and the work-area height minus 32; for
                // example, with a work area 1040 high, a height of 1200 and a MinHeight of 600,
                // the result is min(1200, max(600, 1008)) = 1008.
                _window.Height = Math.Min(Math.Max(_window.Height, _window.MinHeight),
                    Math.Max(_window.MinHeight, wa.Height - 32.0));
                if (_window.Width < 720.0)
                {
                    _window.Width = 720.0;
                }

                // Runs after the 720 floor. On a work area 1280 wide, half is 640, so 720 is too
                // wide and the width becomes max(MinWidth, 576).
                if (_window.Width > wa.Width * 0.5)
                {
                    _window.Width = Math.Max(_window.MinWidth, wa.Width * 0.45);
                }
                _window.Topmost = true;
            }
            catch
            {
                // window stays at its XAML default size
            }

            _window.Activate();
        }

        [CommandMethod("QLDTOOL", CommandFlags.Session)]
        public static void ShowQLDToolLegacy()
        {
            ShowQLDTool();
        }

        private static bool EnsureLicensed()
        {
            // The alert text depends on whether the config file loaded: if it did, the account was
            // refused; if not, the config file is missing.
            if (!FirebaseAuthGatekeeper.EnsureAuthenticated())
            {
                Application.ShowAlertDialog(
                    (FirebaseConfig.Load().IsConfigured
                        ? "Chưa đăng nhập hoặc tài khoản không có quyền."
                        : "Thiếu file firebase_config.json cạnh DLL plugin.") +
                    "\n\nGõ QLD để đăng nhập lại.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Ensure dependency DLLs (ClosedXML, Newtonsoft.Json, etc.) are resolved
        /// from the plugin folder. AutoCAD loads core assemblies but NOT the
        /// transitive graph of custom dependency DLLs.
        /// </summary>
        private static void EnsureDependencyResolver()
        {
            if (_resolverRegistered) return;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPluginFolder;
            _resolverRegistered = true;
        }

        private static Assembly ResolveFromPluginFolder(object sender, ResolveEventArgs args)
        {
            // Only the simple name is kept, so the version and culture in the request are ignored
            // when matching name.dll in the plugin folder.
            var name = new AssemblyName(args.Name).Name;
            if (string.IsNullOrWhiteSpace(name)) return null;

            var pluginDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            if (string.IsNullOrWhiteSpace(pluginDir)) return null;

            var candidate = Path.Combine(pluginDir, name + ".dll");
            // Returning null lets other handlers try, or lets the load fail in the normal way.
            return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
        }
    }
}
