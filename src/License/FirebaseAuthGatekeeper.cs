/*
 * Returns false when Firebase is not configured and true when a saved session restores; otherwise
 * it shows the activation window and returns whether it closed with true.
 */
using System.Threading.Tasks;

namespace QLDAutoCADPlugin.License
{
    public static class FirebaseAuthGatekeeper
    {
        public static bool EnsureAuthenticated()
        {
            var config = FirebaseConfig.Load();
            if (!config.IsConfigured)
                return false;

            var client = new FirebaseAuthClient(config);
            if (Task.Run(() => client.TryRestoreSessionAsync()).GetAwaiter().GetResult() != null)
                return true;

            var window = new UI.ActivationWindow(config);
            return window.ShowDialog() == true;
        }
    }
}
