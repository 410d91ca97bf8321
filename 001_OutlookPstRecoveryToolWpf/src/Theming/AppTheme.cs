/*
 * The two colour themes, light and dark, that windows can follow.
 */
namespace OutlookPstRecoveryTool.Wpf.Theming
{
    public enum AppTheme
    {
        Light,
        Dark
    }
}
