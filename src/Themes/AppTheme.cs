/*
 * Two theme values, Light and Dark, with no members or behaviour beyond that.
 */
namespace QLDAutoCADPlugin.Themes
{
    public enum AppTheme
    {
        Light,
        Dark
    }
}
