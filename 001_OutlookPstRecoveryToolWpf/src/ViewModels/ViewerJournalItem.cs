/*
 * Turns a recovered PstItem into display strings for a journal entry, all computed once in the
 * constructor. Each value comes from the item's journal details or its own fields, and falls back
 * to a placeholder text so the view never gets an empty string.
 */
using System;
using PstProcessor.Core.Models;
using OutlookPstRecoveryTool.Wpf.Infrastructure;

namespace OutlookPstRecoveryTool.Wpf.ViewModels;

public class ViewerJournalItem : ViewModelBase
{
    public PstItem RawItem { get; set; }
    public string Subject { get; set; }
    public string EntryType { get; set; } // Call type (e.g. Phone call)
    public string StartDisplay { get; set; }
    public string EndDisplay { get; set; }
    public string DurationDisplay { get; set; }
    public string Company { get; set; }
    public string ContactName { get; set; }
    public string DocumentName { get; set; }
    public string Description { get; set; }
    public bool IsOrphanRecovered { get; set; }

    public ViewerJournalItem(PstItem item)
    {
        // A null item throws here. The journal details may be null, so every later read of them
        // uses null-conditional access.
        this.RawItem = item ?? throw new ArgumentNullException(nameof(item));
        var d = item.JournalDetails;

        this.Subject = !string.IsNullOrWhiteSpace(item.Subject) ? item.Subject : "(Untitled Journal Entry)";
        this.EntryType = !string.IsNullOrWhiteSpace(d?.ActivityType) ? d.ActivityType : "Phone call";
        // The start time falls back to the item's sent time, then to "Unknown". The "g" format
        // gives a short date and time in the current culture.
        this.StartDisplay = d?.StartTimeUtc?.ToLocalTime().ToString("g") ?? item.SentUtc?.ToLocalTime().ToString("g") ?? "Unknown";
        this.EndDisplay = d?.EndTimeUtc?.ToLocalTime().ToString("g") ?? "Unknown";

        if (d != null && d.DurationMinutes.HasValue && d.DurationMinutes.Value > 0)
        {
            int minutes = d.DurationMinutes.Value;
            // For example, 135 minutes gives "2 hr(s) 15 mins". 120 minutes gives "2 hr(s)"
            // because Trim drops the trailing space. 45 minutes gives "45 minutes".
            this.DurationDisplay = minutes >= 60
                ? $"{minutes / 60} hr(s) {(minutes % 60 > 0 ? $"{minutes % 60} mins" : "")}".Trim()
                : $"{minutes} minutes";
        }
        else
        {
            // Missing, zero and negative durations all show as zero.
            this.DurationDisplay = "0 minutes";
        }

        this.Company = !string.IsNullOrWhiteSpace(d?.Company) ? d.Company : "(None)";
        // The contact name comes from the item's sender, not from the journal details.
        this.ContactName = !string.IsNullOrWhiteSpace(item.From) ? item.From : "(None)";
        this.DocumentName = !string.IsNullOrWhiteSpace(d?.DocumentName) ? d.DocumentName : "(None)";
        this.Description = !string.IsNullOrWhiteSpace(item.BodyPlainText) ? item.BodyPlainText : "(No journal activity notes)";
        this.IsOrphanRecovered = item.IsOrphanRecovered;
    }
}
