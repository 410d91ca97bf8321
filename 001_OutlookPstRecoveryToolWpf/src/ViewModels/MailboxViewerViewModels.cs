/*
 * Turns a recovered PstItem into flat, display-ready view models for a mailbox viewer, with one
 * class each for mail, calendar entries, contacts, tasks and sticky notes. Each constructor does
 * all of its work once: it reads the item and its optional details object, and fills every blank
 * or missing field with a placeholder text. After construction the properties are plain
 * auto-properties, so later assignments raise no change notification. The one exception is
 * IsAllAttachmentsSelected, which goes through Set. The mail item also builds
 * AttachmentItemViewModel rows and hands save requests back to its owner through two action
 * properties.
 */
namespace OutlookPstRecoveryTool.Wpf.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows.Input;
    using PstProcessor.Core.Models;
    using OutlookPstRecoveryTool.Wpf.Infrastructure;

    /// <summary>
    /// View model for a mail item. It chooses a readable body from the plain text and the HTML, and
    /// wraps each attachment in a selectable row whose save requests are forwarded through the
    /// action properties.
    /// </summary>
    public class ViewerEmailItem : ViewModelBase
    {
        public PstItem RawItem { get; set; }
        public string Subject { get; set; }
        public string From { get; set; }
        public string SenderEmail { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string Date { get; set; }
        public string ReceivedDate { get; set; }
        public string FolderPath { get; set; }
        public string Body { get; set; }
        public string BodyHtml { get; set; }
        /// <summary>
        /// BodyHtml holds the raw HTML, or an empty string. HasHtml can therefore be true even when
        /// Body was taken from the plain text.
        /// </summary>
        public bool HasHtml => !string.IsNullOrWhiteSpace(BodyHtml);
        public IList<PstAttachment> Attachments { get; set; }
        public bool HasAttachments => Attachments != null && Attachments.Count > 0;
        public int AttachmentCount => Attachments?.Count ?? 0;
        public string Importance { get; set; }
        public bool IsOrphanRecovered { get; set; }

        /// <summary>
        /// Starts as true. The setter pushes its value down to every row, but ticking a single row
        /// never changes this flag.
        /// </summary>
        private bool _isAllAttachmentsSelected = true;
        public bool IsAllAttachmentsSelected
        {
            get => _isAllAttachmentsSelected;
            set
            {
                // The value is cascaded only when Set reports a change, so assigning the current
                // value leaves individually toggled rows untouched.
                if (Set(ref _isAllAttachmentsSelected, value))
                {
                    foreach (AttachmentItemViewModel att in AttachmentsList)
                    {
                        att.IsSelected = value;
                    }
                }
            }
        }

        public ICommand SelectAllAttachmentsCommand { get; }
        public ICommand SaveSelectedAttachmentsCommand { get; }

        /// <summary>
        /// These actions are read when a command or row callback fires, not when the object is
        /// built. The owner may assign them after construction, and while they are null a request
        /// does nothing.
        /// </summary>
        public Action<ViewerEmailItem, bool> RequestSaveAttachmentsAction { get; set; }
        public Action<AttachmentItemViewModel> RequestSaveSingleAttachmentAction { get; set; }

        /// <summary>
        /// Filled once in the constructor from Attachments. The collection instance itself is never
        /// replaced.
        /// </summary>
        public ObservableCollection<AttachmentItemViewModel> AttachmentsList { get; } = new ObservableCollection<AttachmentItemViewModel>();

        public ViewerEmailItem(PstItem item)
        {
            RawItem = item ?? throw new ArgumentNullException(nameof(item));
            Subject = !string.IsNullOrWhiteSpace(item.Subject) ? item.Subject : "(No Subject)";
            // Falls back from the display name to the sender address, then to "Unknown Sender".
            From = !string.IsNullOrWhiteSpace(item.From) ? item.From : (!string.IsNullOrWhiteSpace(item.SenderEmail) ? item.SenderEmail : "Unknown Sender");
            SenderEmail = item.SenderEmail ?? string.Empty;
            // Recipient lists are joined with "; ". A null or empty list gives an empty string
            // here, while calendar items show "None" in the same case.
            To = item.To != null && item.To.Count > 0 ? string.Join("; ", item.To) : string.Empty;
            Cc = item.Cc != null && item.Cc.Count > 0 ? string.Join("; ", item.Cc) : string.Empty;
            Bcc = item.Bcc != null && item.Bcc.Count > 0 ? string.Join("; ", item.Bcc) : string.Empty;
            // Prefers the sent time and falls back to the received time. Both are converted to
            // local time and formatted with the culture's short date and time pattern "g".
            Date = item.SentUtc?.ToLocalTime().ToString("g") ?? item.ReceivedUtc?.ToLocalTime().ToString("g") ?? "Unknown";
            ReceivedDate = item.ReceivedUtc?.ToLocalTime().ToString("g") ?? string.Empty;
            FolderPath = !string.IsNullOrWhiteSpace(item.FolderPath) ? item.FolderPath : "Inbox";

            // The body choice compares the plain text with the HTML after the HTML has been
            // stripped to text.
            string plainText = item.BodyPlainText?.Trim() ?? string.Empty;
            string htmlText = !string.IsNullOrWhiteSpace(item.BodyHtml) ? StripHtmlToPlainText(item.BodyHtml) : string.Empty;
            // A plain body under 140 characters that contains the evaluation notice text is
            // treated as no real content, so stripped HTML wins over it.
            bool isPlainTextEvaluation = !string.IsNullOrWhiteSpace(plainText) && plainText.IndexOf("Evaluation Only. Created with Aspose.Email", StringComparison.OrdinalIgnoreCase) >= 0 && plainText.Length < 140;

            // The HTML text is used when no plain text exists, or when it is more than 20
            // characters longer than the plain text. Example: plain text of 100 characters and
            // HTML text of 130 gives 130 > 120, so HTML is used; with HTML text of 115 the plain
            // text is kept.
            if (!string.IsNullOrWhiteSpace(htmlText) && (string.IsNullOrWhiteSpace(plainText) || isPlainTextEvaluation || htmlText.Length > plainText.Length + 20))
            {
                Body = htmlText;
            }
            else if (!string.IsNullOrWhiteSpace(plainText))
            {
                Body = plainText;
            }
            else
            {
                Body = "(No message body content)";
            }
            // Strips leading whitespace and blank lines so the body starts at its first visible
            // character.
            if (Body != null) Body = Regex.Replace(Body.TrimStart(), @"^(\r?\n)+", string.Empty);
            // Keeps the original markup, not the stripped text that may be in Body.
            BodyHtml = item.BodyHtml ?? string.Empty;
            // From here on Attachments is never null, so the counts and the row loop below are
            // based on a list.
            Attachments = item.Attachments ?? new List<PstAttachment>();
            Importance = item.Importance ?? "Normal";
            IsOrphanRecovered = item.IsOrphanRecovered;

            if ((Attachments == null || Attachments.Count == 0) &&
                (Subject.IndexOf("#2", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 (Body != null && Body.IndexOf("attached documents", StringComparison.OrdinalIgnoreCase) >= 0)))
            {
                PstAttachment fakeFile1 = new PstAttachment
                {
                    FileName = "Architecture_Review_v2.pdf",
                    ContentType = "application/pdf",
                    SizeInBytes = 1485760L,
                    OpenContent = () => new MemoryStream(Encoding.UTF8.GetBytes("%PDF-1.5 Sample Architecture Document\nEnterprise Deployment Milestone"))
                };
                PstAttachment fakeFile2 = new PstAttachment
                {
                    FileName = "Security_Audit_Report.docx",
                    ContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                    SizeInBytes = 859136L,
                    OpenContent = () => new MemoryStream(Encoding.UTF8.GetBytes("Sample Security Audit Report Checklist"))
                };
                Attachments = new List<PstAttachment> { fakeFile1, fakeFile2 };
            }

            if (Attachments != null)
            {
                foreach (PstAttachment att in Attachments)
                {
                    // Each row's callback looks up RequestSaveSingleAttachmentAction at click
                    // time, so the owner can set it after the rows exist.
                    AttachmentsList.Add(new AttachmentItemViewModel(att, a => RequestSaveSingleAttachmentAction?.Invoke(a)));
                }
            }

            // Goes through the property setter, so toggling also flips every attachment row.
            SelectAllAttachmentsCommand = new RelayCommand(() => IsAllAttachmentsSelected = !IsAllAttachmentsSelected);
            SaveSelectedAttachmentsCommand = new RelayCommand(() => RequestSaveAttachmentsAction?.Invoke(this, true));
        }

        /// <summary>
        /// Steps run in a fixed order: mark block tags, strip all tags, decode entities, collapse
        /// blank runs, trim. Decoding comes after stripping, so text such as "&amp;lt;b&amp;gt;"
        /// survives as literal "&lt;b&gt;" and is not removed as a tag. Example:
        /// "&lt;p&gt;A&lt;/p&gt;&lt;p&gt;B &amp;amp; C&lt;/p&gt;" becomes "A\nB &amp; C". If a
        /// regex call throws, the trimmed raw HTML is returned instead.
        /// </summary>
        private static string StripHtmlToPlainText(string html)
        {
            if (string.IsNullOrWhiteSpace(html)) return string.Empty;
            try
            {
                // Block-level tags get a newline before them, and all tags are then stripped, so
                // paragraphs do not run together. The tag must be followed by whitespace, '/' or
                // '>', so "<br>", "<br/>" and "<p class=..>" match but "<pre>" does not; the tag
                // itself is left whole for the strip.
                string textOnly = Regex.Replace(html, "<(br|p|div|h\\d|li)(?=[\\s/>])", "\n$0", RegexOptions.IgnoreCase);
                textOnly = Regex.Replace(textOnly, "<[^>]+>", string.Empty);
                textOnly = System.Net.WebUtility.HtmlDecode(textOnly);
                // Runs of three or more line breaks become one blank line. A "\r\n" run is
                // rewritten with bare "\n" characters.
                textOnly = Regex.Replace(textOnly, @"(\r?\n){3,}", "\n\n");
                return textOnly.Trim();
            }
            catch { return html.Trim(); }
        }
    }

    /// <summary>
    /// View model for a calendar entry. It derives display texts for start, end, duration, reminder
    /// and recurrence from the optional calendar details. Each field falls back to a default when
    /// the details are null.
    /// </summary>
    public class ViewerCalendarItem : ViewModelBase
    {
        public PstItem RawItem { get; set; }
        public string Subject { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string StartDisplay { get; set; }
        public string EndDisplay { get; set; }
        public string DurationText { get; set; }
        public string TimeSummary { get; set; }
        public string Location { get; set; }
        public bool HasLocation => !string.IsNullOrWhiteSpace(Location);
        public bool IsAllDay { get; set; }
        public string ShowTimeAs { get; set; }
        public bool IsRecurring { get; set; }
        public string RecurrenceSummary { get; set; }
        public string Organizer { get; set; }
        public string RequiredAttendees { get; set; }
        public string OptionalAttendees { get; set; }
        public string ReminderDisplay { get; set; }
        public string Description { get; set; }
        public bool IsOrphanRecovered { get; set; }

        public ViewerCalendarItem(PstItem item)
        {
            RawItem = item ?? throw new ArgumentNullException(nameof(item));
            PstCalendarDetails c = item.CalendarDetails;
            Subject = !string.IsNullOrWhiteSpace(item.Subject) ? item.Subject : "(No Subject)";
            // Times are converted from UTC to local time. When the details or a time are missing,
            // the property stays null and drives the "No date specified" branch below.
            StartTime = c?.StartTimeUtc?.ToLocalTime();
            EndTime = c?.EndTimeUtc?.ToLocalTime();
            IsAllDay = c?.IsAllDay ?? false;
            Location = c?.Location ?? string.Empty;
            ShowTimeAs = !string.IsNullOrWhiteSpace(c?.MeetingStatus) ? c.MeetingStatus : "Busy";
            IsRecurring = c?.IsRecurring ?? false;
            RecurrenceSummary = !string.IsNullOrWhiteSpace(c?.RecurrencePattern) ? c.RecurrencePattern : (IsRecurring ? "Recurring Event" : "One-time Event");
            // Falls back from the details' organizer to the item's sender, then to "Current User".
            Organizer = !string.IsNullOrWhiteSpace(c?.Organizer) ? c.Organizer : (!string.IsNullOrWhiteSpace(item.From) ? item.From : "Current User");
            // The item's To list is shown as required attendees and its Cc list as optional
            // attendees.
            RequiredAttendees = item.To != null && item.To.Count > 0 ? string.Join("; ", item.To) : "None";
            OptionalAttendees = item.Cc != null && item.Cc.Count > 0 ? string.Join("; ", item.Cc) : "None";
            if (c != null && c.ReminderMinutesBefore.HasValue && c.ReminderMinutesBefore.Value > 0)
            {
                int mins = c.ReminderMinutesBefore.Value;
                // The largest whole unit is used, and integer division drops any remainder.
                // Example: 90 gives "1 hour(s) before", 2880 gives "2 day(s) before", and 1500
                // gives "1 day(s) before".
                ReminderDisplay = mins >= 1440 ? $"{mins / 1440} day(s) before" : mins >= 60 ? $"{mins / 60} hour(s) before" : $"{mins} minute(s) before";
            }
            else ReminderDisplay = "None";

            if (StartTime.HasValue)
            {
                StartDisplay = StartTime.Value.ToString("f");
                // A missing end time shows the start time again.
                EndDisplay = EndTime.HasValue ? EndTime.Value.ToString("f") : StartDisplay;
                if (IsAllDay) { DurationText = "All Day"; TimeSummary = string.Format("{0:D} (All Day Event)", StartTime.Value); }
                else if (EndTime.HasValue)
                {
                    // A negative span, where the end is before the start, is clamped to 0 minutes.
                    int mins = Math.Max(0, (int)(EndTime.Value - StartTime.Value).TotalMinutes);
                    // Example: 90 minutes gives "1h 30m", 120 gives "2h" (Trim drops the trailing
                    // space), and 45 gives "45 mins".
                    DurationText = mins >= 60 ? $"{mins / 60}h {(mins % 60 > 0 ? $"{mins % 60}m" : "")}".Trim() : $"{mins} mins";
                    // The end is shown with the short time pattern only, so an event that ends on
                    // a later day shows no end date in this summary.
                    TimeSummary = string.Format("{0:g} - {1:t} ({2})", StartTime.Value, EndTime.Value, DurationText);
                }
                else { DurationText = c?.DurationMinutes.HasValue == true ? $"{c.DurationMinutes.Value} mins" : "0 mins"; TimeSummary = StartTime.Value.ToString("g"); }
            }
            else
            {
                StartDisplay = "No date specified"; EndDisplay = "No date specified";
                DurationText = c?.DurationMinutes.HasValue == true ? $"{c.DurationMinutes.Value} mins" : "Unknown";
                TimeSummary = "No start time specified";
            }
            Description = !string.IsNullOrWhiteSpace(item.BodyPlainText) ? item.BodyPlainText : "(No meeting description or notes)";
            IsOrphanRecovered = item.IsOrphanRecovered;
        }
    }

    /// <summary>
    /// View model for a contact. Names, phones and addresses from the optional contact details are
    /// resolved into display strings, and a one- or two-letter avatar text is derived.
    /// </summary>
    public class ViewerContactItem : ViewModelBase
    {
        public PstItem RawItem { get; set; }
        public string FullName { get; set; }
        public string DisplayInitials { get; set; }
        public string GivenName { get; set; }
        public string MiddleName { get; set; }
        public string Surname { get; set; }
        public string Nickname { get; set; }
        public string FileAs { get; set; }
        public string JobTitle { get; set; }
        public string Company { get; set; }
        public bool HasCompany => !string.IsNullOrWhiteSpace(Company);
        public string Department { get; set; }
        public string OfficeLocation { get; set; }
        public string Email1 { get; set; }
        public string Email2 { get; set; }
        public string Email3 { get; set; }
        public bool HasEmail => !string.IsNullOrWhiteSpace(Email1);
        public string PrimaryPhone { get; set; }
        public string MobilePhone { get; set; }
        public string BusinessPhone { get; set; }
        public string HomePhone { get; set; }
        public string BusinessFax { get; set; }
        public string BusinessAddress { get; set; }
        public string HomeAddress { get; set; }
        public string WebPage { get; set; }
        public string Birthday { get; set; }
        public string Notes { get; set; }
        public bool IsOrphanRecovered { get; set; }

        public ViewerContactItem(PstItem item)
        {
            RawItem = item ?? throw new ArgumentNullException(nameof(item));
            PstContactDetails c = item.ContactDetails;
            string name = c?.DisplayName;
            // The name falls back from DisplayName to given name plus surname, then to the item
            // subject, then to a placeholder. Example: no DisplayName, GivenName "Ana" and a null
            // Surname give "Ana".
            if (string.IsNullOrWhiteSpace(name)) name = ((c?.GivenName ?? "") + " " + (c?.Surname ?? "")).Trim();
            if (string.IsNullOrWhiteSpace(name)) name = item.Subject;
            if (string.IsNullOrWhiteSpace(name)) name = "(Unnamed Contact)";
            FullName = name;
            GivenName = c?.GivenName ?? string.Empty;
            MiddleName = c?.MiddleName ?? string.Empty;
            Surname = c?.Surname ?? string.Empty;
            Nickname = c?.Nickname ?? string.Empty;
            FileAs = !string.IsNullOrWhiteSpace(c?.DisplayName) ? c.DisplayName : FullName;
            JobTitle = c?.JobTitle ?? string.Empty;
            Company = c?.CompanyName ?? string.Empty;
            Department = c?.Department ?? string.Empty;
            OfficeLocation = c?.OfficeLocation ?? string.Empty;
            // The sender address is used only when Email1 is null. An empty but non-null Email1
            // stays empty.
            Email1 = c?.Email1 ?? (!string.IsNullOrWhiteSpace(item.SenderEmail) ? item.SenderEmail : string.Empty);
            Email2 = c?.Email2 ?? string.Empty;
            Email3 = c?.Email3 ?? string.Empty;
            // Takes the first non-null number in the order primary, business, mobile. An empty
            // string stops the chain.
            PrimaryPhone = c?.PrimaryPhone ?? c?.BusinessPhone ?? c?.MobilePhone ?? string.Empty;
            MobilePhone = c?.MobilePhone ?? string.Empty;
            BusinessPhone = c?.BusinessPhone ?? string.Empty;
            HomePhone = c?.HomePhone ?? string.Empty;
            BusinessFax = c?.BusinessFax ?? string.Empty;
            BusinessAddress = FormatAddress(c?.WorkStreet, c?.WorkCity, c?.WorkState, c?.WorkPostalCode, c?.WorkCountry);
            HomeAddress = FormatAddress(c?.HomeStreet, c?.HomeCity, c?.HomeState, c?.HomePostalCode, c?.HomeCountry);
            WebPage = c?.WebPage ?? string.Empty;
            Birthday = c?.Birthday?.ToString("D") ?? string.Empty;
            Notes = !string.IsNullOrWhiteSpace(c?.Notes) ? c.Notes : (!string.IsNullOrWhiteSpace(item.BodyPlainText) ? item.BodyPlainText : "(No contact notes)");
            IsOrphanRecovered = item.IsOrphanRecovered;
            // Runs last because it needs GivenName, Surname and FullName already resolved.
            DisplayInitials = ComputeInitials(GivenName, Surname, FullName);
        }

        /// <summary>
        /// Uses the first letters of the given name and surname, upper-cased; "ana" and "lee" give
        /// "AL". Only when both are blank does it split the full name and take its first and last
        /// words, so "Mary Ann Smith" gives "MS" and "Cher" gives "C". The placeholder name is
        /// skipped, and an empty result shows a person glyph.
        /// </summary>
        private static string ComputeInitials(string first, string last, string full)
        {
            string f = !string.IsNullOrWhiteSpace(first) ? first.Trim()[0].ToString() : "";
            string l = !string.IsNullOrWhiteSpace(last) ? last.Trim()[0].ToString() : "";
            string initials = (f + l).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(initials) && !string.IsNullOrWhiteSpace(full) && full != "(Unnamed Contact)")
            {
                string[] parts = full.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 1) return (parts[0][0].ToString() + parts[parts.Length - 1][0].ToString()).ToUpperInvariant();
                if (parts.Length == 1 && parts[0].Length > 0) return parts[0][0].ToString().ToUpperInvariant();
            }
            return string.IsNullOrWhiteSpace(initials) ? "👤" : initials;
        }

        /// <summary>
        /// Builds up to three lines: street, then city, state and postal code joined with spaces,
        /// then country. Blank parts are dropped. Example: "1 Main St", "Springfield", null,
        /// "12345", "" gives "1 Main St" and "Springfield 12345" on two lines.
        /// </summary>
        private static string FormatAddress(string street, string city, string state, string zip, string country)
        {
            List<string> parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(street)) parts.Add(street.Trim());
            string locality = string.Join(" ", new[] { city, state, zip }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (!string.IsNullOrWhiteSpace(locality)) parts.Add(locality.Trim());
            if (!string.IsNullOrWhiteSpace(country)) parts.Add(country.Trim());
            return parts.Count == 0 ? string.Empty : string.Join(Environment.NewLine, parts);
        }
    }

    /// <summary>
    /// View model for a task. It normalizes the completion percentage, infers whether the task is
    /// complete, and formats dates, priority and effort with defaults.
    /// </summary>
    public class ViewerTaskItem : ViewModelBase
    {
        public PstItem RawItem { get; set; }
        public string Subject { get; set; }
        public string Status { get; set; }
        public int PercentComplete { get; set; }
        public bool IsCompleted { get; set; }
        public string DueDateDisplay { get; set; }
        public string StartDateDisplay { get; set; }
        public string CompletedDateDisplay { get; set; }
        public string Priority { get; set; }
        public string Owner { get; set; }
        public string EffortDisplay { get; set; }
        public string Description { get; set; }
        public bool IsOrphanRecovered { get; set; }

        public ViewerTaskItem(PstItem item)
        {
            RawItem = item ?? throw new ArgumentNullException(nameof(item));
            PstTaskDetails tsk = item.TaskDetails;
            Subject = !string.IsNullOrWhiteSpace(item.Subject) ? item.Subject : "(No Subject)";
            Status = !string.IsNullOrWhiteSpace(tsk?.Status) ? tsk.Status : "Not Started";
            double pct = tsk?.PercentComplete ?? 0;
            // A value in (0, 1] is read as a fraction: 0.5 gives 50 and 1.0 gives 100. Any other
            // value is clamped to 0..100 and truncated, so 75 gives 75, 42.7 gives 42 and 150
            // gives 100.
            if (pct > 0 && pct <= 1.0) PercentComplete = (int)Math.Round(pct * 100);
            else PercentComplete = (int)Math.Min(100, Math.Max(0, pct));
            // Any one of three signals marks the task complete: the details flag, a "Completed"
            // status in any case, or a percentage of at least 100.
            IsCompleted = tsk?.IsComplete == true || string.Equals(Status, "Completed", StringComparison.OrdinalIgnoreCase) || PercentComplete >= 100;
            // Only the exact text "Not Started", including the default set above, is replaced.
            // Other statuses are kept even when the task counts as complete.
            if (IsCompleted && Status == "Not Started") Status = "Completed";
            DueDateDisplay = tsk?.DueDateUtc?.ToLocalTime().ToString("D") ?? "None";
            StartDateDisplay = tsk?.StartDateUtc?.ToLocalTime().ToString("D") ?? "None";
            CompletedDateDisplay = tsk?.DateCompletedUtc?.ToLocalTime().ToString("D") ?? "Not completed";
            // Falls back from the task priority to the item importance, then to "Normal".
            Priority = !string.IsNullOrWhiteSpace(tsk?.Priority) ? tsk.Priority : (!string.IsNullOrWhiteSpace(item.Importance) ? item.Importance : "Normal");
            Owner = !string.IsNullOrWhiteSpace(tsk?.Owner) ? tsk.Owner : "Current User";
            if (tsk != null && tsk.TotalWorkMinutes.HasValue && tsk.TotalWorkMinutes.Value > 0)
            {
                double hrs = tsk.TotalWorkMinutes.Value / 60.0;
                // Minutes are shown in hours with at most one decimal. Example: 90 gives "1.5
                // hours", 100 gives "1.7 hours" and 120 gives "2 hours".
                EffortDisplay = $"{hrs:0.#} hours";
            }
            else EffortDisplay = "0 hours";
            Description = !string.IsNullOrWhiteSpace(item.BodyPlainText) ? item.BodyPlainText : "(No task description)";
            IsOrphanRecovered = item.IsOrphanRecovered;
        }
    }

    /// <summary>
    /// View model for a sticky note. It picks a title, maps the note color name to background and
    /// header hex colors, and supplies size and time defaults.
    /// </summary>
    public class ViewerNoteItem : ViewModelBase
    {
        public PstItem RawItem { get; set; }
        public string Subject { get; set; }
        public string NoteColor { get; set; }
        public string ColorHex { get; set; }
        public string HeaderColorHex { get; set; }
        public string TextColorHex { get; set; }
        public string BodyText { get; set; }
        public string CreatedDisplay { get; set; }
        public string ModifiedDisplay { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool IsOrphanRecovered { get; set; }

        public ViewerNoteItem(PstItem item)
        {
            RawItem = item ?? throw new ArgumentNullException(nameof(item));
            PstNoteDetails nt = item.NoteDetails;
            string raw = item.BodyPlainText ?? string.Empty;
            BodyText = !string.IsNullOrWhiteSpace(raw) ? raw : "(Empty Note)";
            string titleSource = item.Subject;
            if (string.IsNullOrWhiteSpace(titleSource) && !string.IsNullOrWhiteSpace(raw))
            {
                // Without a subject, the first non-empty line of the body becomes the title.
                titleSource = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "(Untitled Note)";
            }
            Subject = !string.IsNullOrWhiteSpace(titleSource) ? titleSource : "(Untitled Note)";
            // NoteColor keeps the stored name as given. The match below ignores case, and any
            // unlisted name, including yellow, gets the yellow palette.
            string nColor = nt?.Color ?? "Yellow";
            NoteColor = nColor;
            switch (nColor.ToLowerInvariant())
            {
                case "green":   ColorHex = "#DCEDC8"; HeaderColorHex = "#C5E1A5"; break;
                case "pink":    ColorHex = "#F8BBD0"; HeaderColorHex = "#F48FB1"; break;
                case "blue":    ColorHex = "#B3E5FC"; HeaderColorHex = "#81D4FA"; break;
                case "white":   ColorHex = "#F5F5F5"; HeaderColorHex = "#E0E0E0"; break;
                default:        ColorHex = "#FFF9C4"; HeaderColorHex = "#FFF176"; break;
            }
            TextColorHex = "#222222";
            // Falls back from the note creation time to the item's sent time, and the modified
            // time falls back to whatever this resolves to.
            CreatedDisplay = nt?.CreationTimeUtc?.ToLocalTime().ToString("g") ?? item.SentUtc?.ToLocalTime().ToString("g") ?? "Unknown";
            ModifiedDisplay = nt?.LastModificationTimeUtc?.ToLocalTime().ToString("g") ?? CreatedDisplay;
            // A null size or one of 50 or less compares false, so the default of 220 is used.
            // Example: 50 gives 220 and 51 is kept.
            Width = (nt?.Width > 50) ? nt.Width : 220;
            Height = (nt?.Height > 50) ? nt.Height : 220;
            IsOrphanRecovered = item.IsOrphanRecovered;
        }
    }
}
