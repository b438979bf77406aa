/*
 * Two screen values, Home and Settings; Home is the default.
 */
namespace BrabeTro
{
    public enum LauncherScreen
    {
        Home,
        Settings
    }
}
