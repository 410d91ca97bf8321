/*
 * Six named states for a PST file's processing, from queued to its outcome.
 */
namespace OutlookPstRecoveryTool.Wpf.Models
{
    public enum PstWorkStatus
    {
        Queued,
        Processing,
        Healthy,
        Repaired,
        Corrupted,
        Failed
    }
}
