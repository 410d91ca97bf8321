/*
 * Models what is read out of a PST: the file's encoding, the kind of each item, the common message
 * fields with recipients and attachments, and one details class per non-email kind holding its
 * calendar, contact, task, journal or note fields.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PstProcessor.Core.Models
{
    public enum PstEncodingType
    {
        /// <summary>
        /// Unknown is the enum's default, so it is what a PstFileInfo or report holds until
        /// encoding is detected.
        /// </summary>
        Unknown,
        Ansi,
        Unicode
    }

    /// <summary>
    /// On save each type gets its own format: emails .eml, calendar items .ics events, contacts
    /// .vcf, tasks .ics to-dos, journals .jrn plus a .txt copy, notes .vnt plus a .txt.
    /// </summary>
    public enum PstItemType
    {
        Email,
        Calendar,
        Contact,
        Task,
        Journal,
        Note
    }

    /// <summary>
    /// One message read from a PST; the details object that matches ItemType is set, the others
    /// stay null.
    /// </summary>
    public class PstItem
    {
        public string EntryId { get; set; }
        public string FolderPath { get; set; }
        public string MessageClass { get; set; }
        public PstItemType ItemType { get; set; }
        public string Subject { get; set; }
        public string From { get; set; }
        public string SenderEmail { get; set; }
        /// <summary>
        /// Created empty and get-only, so readers fill them with Add; the saved .eml joins several
        /// recipients with commas on one To: line.
        /// </summary>
        public List<string> To { get; } = new List<string>();
        public List<string> Cc { get; } = new List<string>();
        public List<string> Bcc { get; } = new List<string>();
        public string MessageId { get; set; }
        public DateTime? SentUtc { get; set; }
        public DateTime? ReceivedUtc { get; set; }
        /// <summary>
        /// Both bodies default to null; the saved .eml contains the HTML body, as the save test
        /// checks.
        /// </summary>
        public string BodyPlainText { get; set; }
        public string BodyHtml { get; set; }
        public string Importance { get; set; }
        public List<PstAttachment> Attachments { get; } = new List<PstAttachment>();
        /// <summary>
        /// Set for orphan-recovered messages; with folder structure preserved they are saved under
        /// [Recovered Orphaned Items] and their .eml carries X-PST-Status:
        /// Salvaged_Orphan_Recovery.
        /// </summary>
        public bool IsOrphanRecovered { get; set; }
        public PstCalendarDetails CalendarDetails { get; set; }
        public PstContactDetails ContactDetails { get; set; }
        public PstTaskDetails TaskDetails { get; set; }
        public PstJournalDetails JournalDetails { get; set; }
        public PstNoteDetails NoteDetails { get; set; }
    }

    /// <summary>
    /// When two attachments of one item share a FileName, saving keeps both by appending a counter,
    /// e.g. same.txt and same (2).txt.
    /// </summary>
    public class PstAttachment
    {
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public string ContentId { get; set; }
        public long SizeInBytes { get; set; }
        public bool IsEmbeddedMessage { get; set; }
        /// <summary>Returns a new stream over the attachment's bytes on each call.</summary>
        public Func<Stream> OpenContent { get; set; }
    }

    /// <summary>
    /// Saved as a VEVENT, with the start written as a UTC DTSTART line and Location as LOCATION.
    /// </summary>
    public class PstCalendarDetails
    {
        public DateTime? StartTimeUtc { get; set; }
        public DateTime? EndTimeUtc { get; set; }
        public int? DurationMinutes { get; set; }
        public string Location { get; set; }
        public bool IsAllDay { get; set; }
        public bool IsRecurring { get; set; }
        public string RecurrencePattern { get; set; }
        public string Organizer { get; set; }
        public string MeetingStatus { get; set; }
        public string ResponseStatus { get; set; }
        public int? ReminderMinutesBefore { get; set; }
    }

    /// <summary>
    /// Saved as a .vcf carrying an FN line and a preferred internet EMAIL line.
    /// </summary>
    public class PstContactDetails
    {
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string MiddleName { get; set; }
        public string Surname { get; set; }
        public string Title { get; set; }
        public string Suffix { get; set; }
        public string Nickname { get; set; }
        public string CompanyName { get; set; }
        public string JobTitle { get; set; }
        public string Department { get; set; }
        public string OfficeLocation { get; set; }
        public string Profession { get; set; }
        public string PrimaryPhone { get; set; }
        public string BusinessPhone { get; set; }
        public string BusinessPhone2 { get; set; }
        public string HomePhone { get; set; }
        public string HomePhone2 { get; set; }
        public string MobilePhone { get; set; }
        public string BusinessFax { get; set; }
        public string HomeFax { get; set; }
        public string OtherPhone { get; set; }
        public string Email1 { get; set; }
        public string Email2 { get; set; }
        public string Email3 { get; set; }
        public string WorkStreet { get; set; }
        public string WorkCity { get; set; }
        public string WorkState { get; set; }
        public string WorkPostalCode { get; set; }
        public string WorkCountry { get; set; }
        public string HomeStreet { get; set; }
        public string HomeCity { get; set; }
        public string HomeState { get; set; }
        public string HomePostalCode { get; set; }
        public string HomeCountry { get; set; }
        public string PostalAddress { get; set; }
        public string WebPage { get; set; }
        public DateTime? Birthday { get; set; }
        public DateTime? Anniversary { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// Saved as a VTODO in an .ics file, with STATUS and PERCENT-COMPLETE lines.
    /// </summary>
    public class PstTaskDetails
    {
        public DateTime? StartDateUtc { get; set; }
        public DateTime? DueDateUtc { get; set; }
        public DateTime? DateCompletedUtc { get; set; }
        public string Status { get; set; }
        public double PercentComplete { get; set; }
        public bool IsComplete { get; set; }
        public string Priority { get; set; }
        public int? TotalWorkMinutes { get; set; }
        public int? ActualWorkMinutes { get; set; }
        public string Owner { get; set; }
    }

    /// <summary>
    /// Written as a plain text layout with lines such as Activity Type:, saved twice with identical
    /// .jrn and .txt contents.
    /// </summary>
    public class PstJournalDetails
    {
        public string ActivityType { get; set; }
        public DateTime? StartTimeUtc { get; set; }
        public DateTime? EndTimeUtc { get; set; }
        public int? DurationMinutes { get; set; }
        public string DocumentName { get; set; }
        public string Company { get; set; }
    }

    public class PstNoteDetails
    {
        /// <summary>
        /// Written out as the X-NOTE-COLOR line of the .vnt file.
        /// </summary>
        public string Color { get; set; }
        /// <summary>
        /// Plain ints, so an unset size reads as 0 rather than null.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }
        public DateTime? CreationTimeUtc { get; set; }
        public DateTime? LastModificationTimeUtc { get; set; }
    }
}
