/*
 * Choices for the shown section and for filtering the queue list.
 */
namespace OutlookPstRecoveryTool.Wpf.ViewModels
{
    public enum NavSection
    {
        Queue,
        Viewer
    }

    public enum QueueFilterCategory
    {
        All,
        NotScanned,
        Healthy,
        Attention
    }
}
