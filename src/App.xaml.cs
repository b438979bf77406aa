/*
 * Static helpers for the running WPF application: looking up a resource by key, and shutting down.
 */
using System.Windows;

namespace BrabeTro
{
    public partial class App : Application
    {
        public static object GetBrush(string key)
        {
            return Current.Resources[key];
        }

        public static void ExitLauncher()
        {
            Current.Shutdown();
        }
    }
}
