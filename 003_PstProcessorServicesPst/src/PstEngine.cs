/*
 * Opens a PST file read-only and turns its messages into PstItem objects that callers receive
 * lazily as they iterate. Open builds a NodeDatabase and a named-property lookup over one
 * FileStream. EnumerateAllItems walks folders down from the root folder node, reading each
 * folder's contents-table subnodes and its direct message children, then sweeps any message node
 * not yet seen. For each message, ReadMessage opens a property context, fills the core fields,
 * recipients and attachments from its subnodes, classifies the item and adds details for its type.
 * A shared set of visited message NIDs stops a message being read again by a later path, and
 * per-item failures go to an optional callback instead of ending the enumeration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PstProcessor.Core.Models;
using PstProcessor.Services.Pst.Ndb;
using PstProcessor.Services.Pst.Ltp;
using static PstProcessor.Services.Pst.Ltp.PropertyTags;

namespace PstProcessor.Services.Pst
{
    /// <summary>
    /// High-level engine that walks a PST file: resolves folders from the Node Database (root folder →
    /// child folder nodes), reads messages via the LTP property/table contexts, and surfaces
    /// them as <see cref="PstItem"/> instances.
    /// </summary>
    internal class PstEngine : IDisposable
    {
        /// <summary>
        /// The single file handle the NodeDatabase reads through; this engine owns it and releases
        /// it only in Dispose.
        /// </summary>
        private readonly FileStream _stream;
        private readonly NodeDatabase _ndb;
        private readonly PstEncodingType _encoding;
        /// <summary>
        /// Built once per file and passed to DetectItemType and PopulateSpecializedDetails, so
        /// every message resolves named properties against the same mapping.
        /// </summary>
        private readonly NamedPropertyLookup _namedProps;

        public NodeDatabase Database { get { return _ndb; } }
        public PstEncodingType Encoding { get { return _encoding; } }
        public NamedPropertyLookup NamedProperties { get { return _namedProps; } }

        /// <summary>
        /// The lookup is created here, inside Open's try block, so a failure while building it
        /// still disposes the stream before the exception reaches the caller.
        /// </summary>
        private PstEngine(FileStream stream, NodeDatabase ndb, PstEncodingType encoding)
        {
            _stream = stream;
            _ndb = ndb;
            _encoding = encoding;
            _namedProps = NamedPropertyLookup.Create(ndb);
        }

        /// <summary>
        /// FileShare.Read lets other readers open the same file while this engine holds it, but
        /// blocks writers. Load must succeed before an engine exists. On any exception the stream
        /// is disposed and the exception is rethrown, so a caller never receives a half-built
        /// engine or a leaked handle.
        /// </summary>
        public static PstEngine Open(string filePath, PstEncodingType encoding)
        {
            var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                var ndb = new NodeDatabase(stream);
                ndb.Load(encoding);
                return new PstEngine(stream, ndb, encoding);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Shorthands that fix the encoding argument passed to NodeDatabase.Load; otherwise
        /// identical to Open.
        /// </summary>
        public static PstEngine OpenUnicode(string filePath) { return Open(filePath, PstEncodingType.Unicode); }

        public static PstEngine OpenAnsi(string filePath) { return Open(filePath, PstEncodingType.Ansi); }

        /// <summary>
        /// Enumerates every message in the PST: first walks the folder hierarchy (root folder → child
        /// folder nodes) for folder-level context, then falls back to scanning all message nodes directly so
        /// recovered/orphaned items aren't missed.
        /// 
        /// <paramref name="onItemError"/> reports per-item failures (one bad message never aborts the rest).
        /// </summary>
        public IEnumerable<PstItem> EnumerateAllItems(Action<string, Exception> onItemError = null)
        {
            // This is an iterator, so nothing is read until the caller enumerates, and every read
            // goes through this engine's open stream. The set is shared by the folder walk and the
            // sweep below, so a message reached through a folder is not returned again as an
            // orphan.
            var visitedMessages = new HashSet<uint>();

            // If the root folder node is absent, the walk is skipped and every message surfaces
            // from the sweep under the recovered-items path.
            if (_ndb.TryGetNode(PstConstants.PstRootFolderId, out var rootNode))
            {
                // The root's NID is seeded first so that a child entry pointing back at the root
                // cannot restart the walk.
                var visitedFolders = new HashSet<uint> { rootNode.Nid };
                foreach (var item in WalkFolder(rootNode, "", visitedFolders, visitedMessages, onItemError))
                    yield return item;
            }

            // Secondary sweep: any remaining message nodes that the folder walk never reached.
            foreach (var node in _ndb.AllNodes)
            {
                // Masking with 0x1F keeps only the low five type bits of a NID; for example 0x24 &
                // 0x1F = 0x04. Only normal-message nodes that no folder path reached pass this
                // filter.
                if ((node.Nid & 0x1Fu) != PstConstants.NidTypeNormalMessage || visitedMessages.Contains(node.Nid))
                    continue;

                // C# does not allow yield return inside a try that has a catch, so the item is
                // built inside the try and yielded afterwards; a throw leaves it null and nothing
                // is yielded for that node.
                PstItem item = null;
                try
                {
                    // IsOrphanRecovered is set only on this path, never for items found through
                    // folders.
                    item = ReadMessage(node, "[Recovered Orphaned Items]", onItemError);
                    if (item != null)
                        item.IsOrphanRecovered = true;
                }
                catch (Exception ex)
                {
                    if (onItemError != null) onItemError($"orphaned message NID 0x{node.Nid:X}", ex);
                }

                if (item != null)
                {
                    // Unlike the folder paths, a message here is marked only after it has been
                    // read successfully.
                    visitedMessages.Add(node.Nid);
                    yield return item;
                }
            }
        }

        private IEnumerable<PstItem> WalkFolder(NbtEntry folderNode, string folderPath, HashSet<uint> visitedFolders, HashSet<uint> visitedMessages, Action<string, Exception> onItemError)
        {
            // Starts as the parent's path, so a folder with no readable name, or whose name read
            // throws, files its items under the parent's path. Paths join with "/": a root named R
            // with child Inbox gives "R/Inbox".
            string displayFolderPath = folderPath;
            try
            {
                var displayName = TryReadDisplayName(folderNode);
                if (!string.IsNullOrEmpty(displayName))
                    displayFolderPath = string.IsNullOrEmpty(folderPath) ? displayName : folderPath + "/" + displayName;
            }
            catch (Exception ex)
            {
                if (onItemError != null) onItemError($"folder NID 0x{folderNode.Nid:X}", ex);
            }

            // Preferred path: folder message contents come from the Contents Table (NID type 0x0E) subnode.
            if (folderNode.BidSub != 0)
            {
                // Contents-table items are yielded before child nodes, so a message listed in both
                // is claimed here first and skipped below.
                var subnodes = _ndb.GetSubnodeTree(folderNode.BidSub);
                foreach (var sub in subnodes.Values)
                {
                    // Only subnodes of NID type 0x0E are read as contents tables; all other
                    // subnodes of the folder are ignored.
                    if ((sub.Nid & 0x1Fu) != 0x0Eu)
                        continue;

                    foreach (var item in ReadItemsFromContentsTable(sub, displayFolderPath, visitedMessages, onItemError))
                        yield return item;
                }
            }

            // Recurse into child folder nodes.
            foreach (var child in _ndb.GetChildNodes(folderNode.Nid))
            {
                // Children of any type other than folder or message are ignored.
                var nidType = child.Nid & 0x1Fu;

                if (nidType == PstConstants.NidTypeNormalFolder)
                {
                    // HashSet.Add returns false for a folder already seen, which stops cycles and
                    // double visits through another parent.
                    if (!visitedFolders.Add(child.Nid)) continue;
                    foreach (var item in WalkFolder(child, displayFolderPath, visitedFolders, visitedMessages, onItemError))
                        yield return item;
                }
                else if (nidType == PstConstants.NidTypeNormalMessage)
                {
                    // A regular message hanging off the folder.
                    if (!visitedMessages.Add(child.Nid)) continue;
                    // The NID was claimed before this read, so a message that fails here is
                    // reported once and is not retried by the orphan sweep.
                    PstItem item = null;
                    try { item = ReadMessage(child, displayFolderPath, onItemError); }
                    catch (Exception ex)
                    {
                        if (onItemError != null) onItemError($"message NID 0x{child.Nid:X} in {displayFolderPath}", ex);
                    }
                    if (item != null) yield return item;
                }
            }
        }

        private IEnumerable<PstItem> ReadItemsFromContentsTable(SubnodeEntry contentsTableSubnode, string folderPath, HashSet<uint> visitedMessages, Action<string, Exception> onItemError)
        {
            // Construction is wrapped so that a corrupt table reports once and yields no items,
            // while the walk continues with the folder's children.
            TableContext table = null;
            try
            {
                var heap = new HeapOnNode(_ndb.ReadBlockBytes(contentsTableSubnode.BidData));
                // Values too large for the heap live in the table's own subnodes. The reader
                // fetches the subnode tree again on each call and returns null for a NID it does
                // not list; it stays null when the table has no subnodes.
                Func<uint, byte[]> subnodeReader = null;
                if (contentsTableSubnode.BidSub != 0)
                    subnodeReader = nid =>
                    {
                        if (!_ndb.GetSubnodeTree(contentsTableSubnode.BidSub).TryGetValue(nid, out var s))
                            return null;
                        return _ndb.ReadBlockBytes(s.BidData);
                    };
                table = new TableContext(heap, subnodeReader);
            }
            catch (Exception ex)
            {
                if (onItemError != null) onItemError($"contents table NID 0x{contentsTableSubnode.Nid:X}", ex);
                yield break;
            }

            if (table == null || table.Rows.Count == 0) yield break;

            foreach (var row in table.Rows)
            {
                // The row's 32-bit value in column 0x674A is used as the message NID; rows without
                // it or with zero are skipped.
                var nid = row.GetUInt32(0x674A);
                if (!nid.HasValue || nid.Value == 0) continue;
                // The NID is claimed before the node lookup, so a NID missing from the node
                // database is skipped without a report and stays marked as visited.
                if (!visitedMessages.Add(nid.Value)) continue;
                if (!_ndb.TryGetNode(nid.Value, out var node)) continue;

                PstItem item = null;
                try { item = ReadMessage(node, folderPath, onItemError); }
                catch (Exception ex)
                {
                    if (onItemError != null) onItemError($"message NID 0x{nid.Value:X} in {folderPath}", ex);
                }
                if (item != null) yield return item;
            }
        }

        /// <summary>
        /// Returns null when no property context can be built; an exception from GetString reaches
        /// the caller, which is WalkFolder's catch.
        /// </summary>
        private string TryReadDisplayName(NbtEntry node)
        {
            var pc = OpenPropertyContext(node.BidData, node.BidSub);
            return pc == null ? null : pc.GetString(PidTagDisplayName);
        }

        /// <summary>Converts one Message node (NID type 0x04) into a <see cref="PstItem"/>.</summary>
        private PstItem ReadMessage(NbtEntry node, string folderPath, Action<string, Exception> onItemError)
        {
            // A message whose property context cannot be opened yields null, which every caller
            // skips without reporting an error.
            var pc = OpenPropertyContext(node.BidData, node.BidSub);
            if (pc == null) return null;

            // Sent-representing values win over sender values. For the address, SMTP forms are
            // tried before the plain email-address properties, in the order listed.
            var senderName = pc.GetString(PidTagSentRepresentingName) ?? pc.GetString(PidTagSenderName);
            var senderEmail = pc.GetString(PidTagSentRepresentingSmtpAddress) ?? pc.GetString(PidTagSenderSmtpAddress) ?? pc.GetString(PidTagSentRepresentingEmailAddress) ?? pc.GetString(PidTagSenderEmailAddress);
            var fromFormatted = FormatAddress(senderName, senderEmail);

            // EntryId is the NID as eight uppercase hex digits, e.g. 0x200024 gives "00200024".
            // SentUtc falls back to creation time, and ReceivedUtc falls back to last modification
            // and then to creation time.
            var item = new PstItem
            {
                EntryId = node.Nid.ToString("X8"),
                FolderPath = folderPath,
                Subject = pc.GetString(PidTagSubject) ?? "(No Subject)",
                From = fromFormatted,
                SenderEmail = senderEmail,
                MessageId = pc.GetString(PidTagInternetMessageId),
                SentUtc = pc.GetSystemTime(PidTagClientSubmitTime) ?? pc.GetSystemTime(PidTagCreationTime),
                ReceivedUtc = pc.GetSystemTime(PidTagMessageDeliveryTime) ?? pc.GetSystemTime(PidTagLastModificationTime) ?? pc.GetSystemTime(PidTagCreationTime),
                BodyPlainText = pc.GetString(PidTagBody),
                BodyHtml = pc.GetHtmlBody(PidTagBodyHtml),
            };

            // Importance stays null when the property is absent. 0 maps to Low, 2 to High, and any
            // other stored value to Normal.
            var importance = pc.GetInt32(PidTagImportance);
            if (importance.HasValue)
                item.Importance = importance.Value == 0 ? "Low" : importance.Value == 2 ? "High" : "Normal";

            // Becomes true only when recipient tables produced at least one To, Cc or Bcc entry;
            // it decides whether the display-string fallback below runs.
            var hasRecipientTable = false;
            if (node.BidSub != 0)
            {
                var subnodes = _ndb.GetSubnodeTree(node.BidSub);

                foreach (var sub in subnodes.Values)
                {
                    // Only subnodes of NID type 0x12 are read as recipient tables; each failing
                    // table is reported and the rest still run.
                    if ((sub.Nid & 0x1Fu) != 0x12u)
                        continue;
                    try
                    {
                        ReadRecipientsFromTable(sub, item);
                        // The lists only grow, so once any table has added a recipient the flag
                        // stays true, and a later table that throws before this line does not
                        // reset it.
                        hasRecipientTable = item.To.Count > 0 || item.Cc.Count > 0 || item.Bcc.Count > 0;
                    }
                    catch (Exception ex)
                    {
                        if (onItemError != null) onItemError($"recipient table on message 0x{node.Nid:X}", ex);
                    }
                }
            }

            // The display strings are used only when the tables yielded nothing, so the two
            // sources are never mixed and addresses are not doubled.
            if (!hasRecipientTable)
            {
                // Fallback when no recipients came from a Recipient Table: use the display strings.
                var displayTo = pc.GetString(PidTagDisplayTo);
                // Each display string is split on semicolons and commas, and every non-empty piece
                // becomes one recipient.
                if (!string.IsNullOrEmpty(displayTo)) foreach (var r in SplitAddressList(displayTo)) item.To.Add(r);
                var displayCc = pc.GetString(PidTagDisplayCc);
                if (!string.IsNullOrEmpty(displayCc)) foreach (var r in SplitAddressList(displayCc)) item.Cc.Add(r);
                var displayBcc = pc.GetString(PidTagDisplayBcc);
                if (!string.IsNullOrEmpty(displayBcc)) foreach (var r in SplitAddressList(displayBcc)) item.Bcc.Add(r);
            }

            // A second pass over the same subnodes picks out type 0x05 attachments; a failing
            // attachment is reported and skipped without losing the message.
            if (node.BidSub != 0)
            {
                var subnodes = _ndb.GetSubnodeTree(node.BidSub);

                foreach (var sub in subnodes.Values)
                {
                    if ((sub.Nid & 0x1Fu) != 0x05u)
                        continue;
                    try
                    {
                        var attachment = ReadAttachment(sub, onItemError);
                        if (attachment != null) item.Attachments.Add(attachment);
                    }
                    catch (Exception ex)
                    {
                        if (onItemError != null) onItemError($"attachment NID 0x{sub.Nid:X} on message NID 0x{node.Nid:X}", ex);
                    }
                }
            }

            // Classification runs after all other fields are set, because the detail builders
            // below read Subject, Importance, BodyPlainText and SentUtc from the item.
            var msgClass = pc.GetString(PidTagMessageClass);
            item.MessageClass = msgClass;
            item.ItemType = DetectItemType(msgClass, folderPath, pc, _namedProps);
            
            PopulateSpecializedDetails(item, pc, _namedProps, fromFormatted, senderEmail);

            return item;
        }

        /// <summary>
        /// Decides in three stages, stopping at the first match: message-class prefixes, then
        /// folder-path keywords, then the presence of type-typical properties; Email is the default
        /// when none match.
        /// </summary>
        private static PstItemType DetectItemType(string msgClass, string folderPath, PropertyContext pc, NamedPropertyLookup namedProps)
        {
            if (!string.IsNullOrWhiteSpace(msgClass))
            {
                var mc = msgClass.Trim();
                // Prefix tests ignore case; the meeting test matches "Schedule.Meeting" anywhere
                // in the class, so meeting requests and responses count as calendar items.
                if (mc.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase) ||
                    mc.IndexOf("Schedule.Meeting", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    mc.StartsWith("IPM.OLE.CLASS.{00061055", StringComparison.OrdinalIgnoreCase))
                    return PstItemType.Calendar;

                if (mc.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase) ||
                    mc.StartsWith("IPM.DistList", StringComparison.OrdinalIgnoreCase) ||
                    mc.StartsWith("IPM.ContactGroup", StringComparison.OrdinalIgnoreCase))
                    return PstItemType.Contact;

                if (mc.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase))
                    return PstItemType.Task;

                if (mc.StartsWith("IPM.Activity", StringComparison.OrdinalIgnoreCase))
                    return PstItemType.Journal;

                if (mc.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase))
                    return PstItemType.Note;
            }

            // Keywords in English and German are matched as substrings of the lowercased path, in
            // a fixed order, so "calendar/tasks" is classed as Calendar because that test comes
            // first.
            if (!string.IsNullOrWhiteSpace(folderPath))
            {
                var fp = folderPath.ToLowerInvariant();
                if (fp.Contains("calendar") || fp.Contains("kalender")) return PstItemType.Calendar;
                if (fp.Contains("contact") || fp.Contains("kontakt") || fp.Contains("address book")) return PstItemType.Contact;
                if (fp.Contains("task") || fp.Contains("aufgab")) return PstItemType.Task;
                if (fp.Contains("journal")) return PstItemType.Journal;
                if (fp.Contains("note") || fp.Contains("notiz")) return PstItemType.Note;
            }

            // Fallback: structural Named Properties Check
            if (pc.ResolvePropId(namedProps, DispidApptStartWhole, 0) != 0 ||
                pc.ResolvePropId(namedProps, DispidLocation, 0) != 0)
                return PstItemType.Calendar;

            // As in the calendar check above, a nonzero ResolvePropId result counts as the named
            // property being present. Contacts also match on the plain given-name, surname or
            // company tags.
            if (pc.HasProperty(PidTagGivenName) || 
                pc.HasProperty(PidTagSurname) || 
                pc.HasProperty(PidTagCompanyName) ||
                pc.ResolvePropId(namedProps, DispidEmail1Addr, 0) != 0)
                return PstItemType.Contact;

            if (pc.ResolvePropId(namedProps, DispidTaskDueDate, 0) != 0 ||
                pc.ResolvePropId(namedProps, DispidTaskStatus, 0) != 0)
                return PstItemType.Task;

            if (pc.ResolvePropId(namedProps, DispidLogType, 0) != 0 ||
                pc.ResolvePropId(namedProps, DispidLogDuration, 0) != 0)
                return PstItemType.Journal;

            if (pc.ResolvePropId(namedProps, DispidNoteColor, 0) != 0)
                return PstItemType.Note;

            return PstItemType.Email;
        }

        /// <summary>
        /// Fills exactly one details object chosen by ItemType; Email items, and any type without a
        /// case here, get none.
        /// </summary>
        private static void PopulateSpecializedDetails(PstItem item, PropertyContext pc, NamedPropertyLookup namedProps, string fromFormatted, string fromEmail)
        {
            switch (item.ItemType)
            {
                case PstItemType.Calendar:
                    // Each lookup passes a named property plus a plain tag (0 where there is
                    // none). Start falls back to creation time when neither gives a value.
                    var startHead = pc.GetSystemTime(namedProps, DispidApptStartWhole, PidTagStartDate);
                    var startTime = startHead ?? pc.GetSystemTime(PidTagCreationTime);
                    var endHead = pc.GetSystemTime(namedProps, DispidApptEndWhole, PidTagEndDate);
                    // End falls back to last modification time, then to one hour after start; a
                    // 09:00 start with neither value gives a 10:00 end.
                    var endTime = endHead ?? pc.GetSystemTime(PidTagLastModificationTime) ?? (startTime.HasValue ? startTime.Value.AddHours(1) : null);
                    
                    var duration = pc.GetInt32(namedProps, DispidApptDuration, 0);
                    // A stored duration wins. Otherwise whole minutes are derived and truncated,
                    // e.g. 09:00 to 10:30 gives 90; an end before the start leaves it null.
                    if (!duration.HasValue && startTime.HasValue && endTime.HasValue && endTime.Value >= startTime.Value)
                    {
                        duration = (int)(endTime.Value - startTime.Value).TotalMinutes;
                    }

                    var loc = pc.GetString(namedProps, DispidLocation, PidTagLocation);
                    // With no stored all-day flag, a subtype of 1 means all-day; a missing subtype
                    // compares unequal to 1, so the result is false rather than null.
                    var allDay = pc.GetBoolean(namedProps, DispidApptAllDay, 0)
                              ?? (pc.GetInt32(namedProps, DispidApptSubType, 0) == 1);
                    var recurring = pc.GetBoolean(namedProps, DispidApptRecur, 0) ?? false;
                    var apptType = pc.GetInt32(namedProps, DispidApptStateFlags, 0);
                    var responseStatusRaw = pc.GetInt32(namedProps, DispidResponseStatus, 0);
                    var reminderMinutes = pc.GetInt32(namedProps, DispidReminderDelta, 0);

                    // A null or unlisted state value maps to Normal, just as a missing response
                    // status maps to None below.
                    string meetingStatus = apptType switch
                    {
                        1 => "Meeting",
                        2 => "Received",
                        4 => "Canceled",
                        _ => "Normal"
                    };

                    string responseStatus = responseStatusRaw switch
                    {
                        1 => "Organized",
                        2 => "Tentative",
                        3 => "Accepted",
                        4 => "Declined",
                        _ => "None"
                    };

                    item.CalendarDetails = new PstCalendarDetails
                    {
                        StartTimeUtc = startTime,
                        EndTimeUtc = endTime,
                        DurationMinutes = duration,
                        Location = loc,
                        IsAllDay = allDay,
                        IsRecurring = recurring,
                        Organizer = !string.IsNullOrEmpty(fromFormatted) ? fromFormatted : fromEmail,
                        MeetingStatus = meetingStatus,
                        ResponseStatus = responseStatus,
                        ReminderMinutesBefore = reminderMinutes
                    };
                    break;

                case PstItemType.Contact:
                    // The first address tries the named property with its plain tag, then the SMTP
                    // address tag; the second and third addresses have no fallback.
                    var mail1 = pc.GetString(namedProps, DispidEmail1Addr, PidTagEmailAddress) ?? pc.GetString(PidTagSmtpAddress);
                    var mail2 = pc.GetString(namedProps, DispidEmail2Addr, 0);
                    var mail3 = pc.GetString(namedProps, DispidEmail3Addr, 0);

                    // DisplayName falls back to the message subject, and Notes reuses the
                    // plain-text body already read into the item.
                    item.ContactDetails = new PstContactDetails
                    {
                        DisplayName = pc.GetString(PidTagDisplayName) ?? item.Subject,
                        GivenName = pc.GetString(PidTagGivenName),
                        MiddleName = pc.GetString(PidTagMiddleName),
                        Surname = pc.GetString(PidTagSurname),
                        Title = pc.GetString(PidTagDisplayNamePrefix),
                        Suffix = pc.GetString(PidTagGeneration),
                        Nickname = pc.GetString(PidTagNickname),
                        CompanyName = pc.GetString(PidTagCompanyName),
                        JobTitle = pc.GetString(PidTagTitle),
                        Department = pc.GetString(PidTagDepartmentName),
                        OfficeLocation = pc.GetString(PidTagOfficeLocation),
                        Profession = pc.GetString(PidTagProfession),
                        PrimaryPhone = pc.GetString(PidTagPrimaryTelephoneNumber),
                        BusinessPhone = pc.GetString(PidTagBusinessTelephoneNumber),
                        BusinessPhone2 = pc.GetString(PidTagBusiness2TelephoneNumber),
                        HomePhone = pc.GetString(PidTagHomeTelephoneNumber),
                        HomePhone2 = pc.GetString(PidTagHome2TelephoneNumber),
                        MobilePhone = pc.GetString(PidTagMobileTelephoneNumber),
                        BusinessFax = pc.GetString(PidTagBusinessFaxNumber),
                        HomeFax = pc.GetString(PidTagHomeFaxNumber),
                        OtherPhone = pc.GetString(PidTagOtherTelephoneNumber),
                        Email1 = mail1,
                        Email2 = mail2,
                        Email3 = mail3,
                        WorkStreet = pc.GetString(PidTagWorkAddressStreet),
                        WorkCity = pc.GetString(PidTagWorkAddressCity),
                        WorkState = pc.GetString(PidTagWorkAddressState),
                        WorkPostalCode = pc.GetString(PidTagWorkAddressPostalCode),
                        WorkCountry = pc.GetString(PidTagWorkAddressCountry),
                        HomeStreet = pc.GetString(PidTagHomeAddressStreet),
                        HomeCity = pc.GetString(PidTagHomeAddressCity),
                        HomeState = pc.GetString(PidTagHomeAddressStateOrProvince),
                        HomePostalCode = pc.GetString(PidTagHomeAddressPostalCode),
                        HomeCountry = pc.GetString(PidTagHomeAddressCountry),
                        PostalAddress = pc.GetString(PidTagPostalAddress),
                        WebPage = pc.GetString(PidTagPersonalHomePage) ?? pc.GetString(PidTagBusinessHomePage),
                        Birthday = pc.GetSystemTime(PidTagBirthday),
                        Anniversary = pc.GetSystemTime(PidTagWeddingAnniversary),
                        Notes = item.BodyPlainText
                    };
                    break;

                case PstItemType.Task:
                    // Task start falls back to creation time when no start date is stored.
                    var tStart = pc.GetSystemTime(namedProps, DispidTaskStartDate, PidTagStartDate) 
                              ?? pc.GetSystemTime(PidTagCreationTime);
                              
                    // Due date falls back to end date, then last modification, then seven days
                    // after start; a start on the 1st with nothing else stored gives the 8th.
                    var tDue = pc.GetSystemTime(namedProps, DispidTaskDueDate, PidTagEndDate)
                            ?? pc.GetSystemTime(PidTagLastModificationTime)
                            ?? (tStart.HasValue ? tStart.Value.AddDays(7) : null);
                            
                    var tDate = pc.GetSystemTime(namedProps, DispidTaskDateCompleted, 0);
                    var tStatusRaw = pc.GetInt32(namedProps, DispidTaskStatus, 0); // 0=NotStarted, 1=InProgress, 2=Completed, 3=Waiting, 4=Deferred
                    
                    string tStatus = tStatusRaw switch
                    {
                        1 => "In Progress",
                        2 => "Completed",
                        3 => "Waiting",
                        4 => "Deferred",
                        _ => "Not Started"
                    };

                    // A missing percentage becomes 0. A missing completion flag is derived from a
                    // status of 2.
                    var tPercent = pc.GetDouble(namedProps, DispidTaskPercentComplete, 0) ?? 0d;
                    var tComplete = pc.GetBoolean(namedProps, DispidTaskComplete, 0) ?? (tStatusRaw == 2);

                    // Priority copies the item's Importance string and uses Normal when no
                    // importance property was stored.
                    item.TaskDetails = new PstTaskDetails
                    {
                        StartDateUtc = tStart,
                        DueDateUtc = tDue,
                        DateCompletedUtc = tDate,
                        Status = tStatus,
                        PercentComplete = tPercent,
                        IsComplete = tComplete,
                        Priority = item.Importance ?? "Normal",
                        TotalWorkMinutes = pc.GetInt32(namedProps, DispidTaskEstimatedEffort, 0),
                        ActualWorkMinutes = pc.GetInt32(namedProps, DispidTaskActualEffort, 0),
                        Owner = pc.GetString(namedProps, DispidTaskOwner, PidTagOwnerName)
                    };
                    break;

                case PstItemType.Journal:
                    // Activity type defaults to "Phone call" when no log type is stored. Start and
                    // end fall back to creation and last-modification times.
                    var logCls = pc.GetString(namedProps, DispidLogType, 0) ?? "Phone call";
                    var jStart = pc.GetSystemTime(namedProps, DispidLogStart, PidTagStartDate)
                              ?? pc.GetSystemTime(PidTagCreationTime);
                    var jEnd = pc.GetSystemTime(namedProps, DispidLogEnd, PidTagEndDate)
                            ?? pc.GetSystemTime(PidTagLastModificationTime);
                    
                    // Same rule as for appointments: a stored duration wins, otherwise truncated
                    // minutes from a non-negative start-to-end span.
                    var jDur = pc.GetInt32(namedProps, DispidLogDuration, 0);
                    if (!jDur.HasValue && jStart.HasValue && jEnd.HasValue && jEnd.Value >= jStart.Value)
                    {
                        jDur = (int)(jEnd.Value - jStart.Value).TotalMinutes;
                    }

                    item.JournalDetails = new PstJournalDetails
                    {
                        ActivityType = logCls,
                        StartTimeUtc = jStart,
                        EndTimeUtc = jEnd,
                        DurationMinutes = jDur,
                        DocumentName = pc.GetString(namedProps, DispidLogDocName, 0),
                        Company = pc.GetString(PidTagCompanyName)
                    };
                    break;

                case PstItemType.Note:
                    // Values 0 to 4 map to named colors; a missing or unlisted value falls to
                    // Yellow.
                    var colorInt = pc.GetInt32(namedProps, DispidNoteColor, 0);
                    string noteColor = colorInt switch
                    {
                        0 => "Blue",
                        1 => "Green",
                        2 => "Pink",
                        3 => "Yellow",
                        4 => "White",
                        _ => "Yellow"
                    };

                    // A missing width or height defaults to 200 by 160. Creation time falls back
                    // to the item's SentUtc, which may itself be null.
                    item.NoteDetails = new PstNoteDetails
                    {
                        Color = noteColor,
                        Width = pc.GetInt32(namedProps, DispidNoteWidth, 0) ?? 200,
                        Height = pc.GetInt32(namedProps, DispidNoteHeight, 0) ?? 160,
                        CreationTimeUtc = pc.GetSystemTime(PidTagCreationTime) ?? item.SentUtc,
                        LastModificationTimeUtc = pc.GetSystemTime(PidTagLastModificationTime)
                    };
                    break;
            }
        }

        /// <summary>
        /// Adds one formatted address per table row to the item's lists. Exceptions are not caught
        /// here; ReadMessage reports them per table.
        /// </summary>
        private void ReadRecipientsFromTable(SubnodeEntry recipientSubnode, PstItem item)
        {
            // The table is built the same way as a contents table: a heap over the data block,
            // plus a subnode reader only when subnodes exist.
            var heap = new HeapOnNode(_ndb.ReadBlockBytes(recipientSubnode.BidData));
            Func<uint, byte[]> subnodeReader = null;
            if (recipientSubnode.BidSub != 0)
                subnodeReader = nid =>
                {
                    if (!_ndb.GetSubnodeTree(recipientSubnode.BidSub).TryGetValue(nid, out var s)) return null;
                    return _ndb.ReadBlockBytes(s.BidData);
                };

            var table = new TableContext(heap, subnodeReader);
            foreach (var row in table.Rows)
            {
                // Type 2 goes to Cc and 3 to Bcc; 1, a missing type or any other value goes to To.
                var type = row.GetInt32(PidTagRecipientType);
                var name = row.GetString(PidTagDisplayName);
                var email = row.GetString(PidTagSmtpAddress) ?? row.GetString(PidTagEmailAddress);
                var formatted = FormatAddress(name, email);
                // Rows with neither a usable name nor an email address are dropped.
                if (string.IsNullOrEmpty(formatted)) continue;

                if (type == 2)
                    item.Cc.Add(formatted);
                else if (type == 3)
                    item.Bcc.Add(formatted);
                else
                    item.To.Add(formatted);
            }
        }

        /// <summary>
        /// Returns null when the attachment's property context cannot be built; ReadMessage then
        /// adds nothing.
        /// </summary>
        private PstAttachment ReadAttachment(SubnodeEntry attachmentSubnode, Action<string, Exception> onItemError)
        {
            var pc = OpenPropertyContext(attachmentSubnode.BidData, attachmentSubnode.BidSub);
            if (pc == null) return null;

            // An attach method of 5 marks an embedded message, which changes the default file
            // name, content type and content handling below.
            var methodValue = pc.GetInt32(PidTagAttachMethod);
            var isEmbedded = methodValue.HasValue && methodValue.Value == 5;
            var fileName = pc.GetString(PidTagAttachLongFilename) ?? pc.GetString(PidTagAttachFilename);
            // The long file name wins over the short one; when both are empty a fixed default name
            // stands in.
            if (string.IsNullOrEmpty(fileName))
                fileName = isEmbedded ? "embedded_message.msg" : "attachment.bin";

            var contentType = pc.GetString(PidTagAttachMimeTag);
            if (isEmbedded && string.IsNullOrEmpty(contentType))
                contentType = "message/rfc822";

            var contentId = pc.GetString(PidTagAttachContentId);
            // SizeInBytes is the stored size property, or 0 when it is absent; it is not computed
            // from the content bytes.
            var size = pc.GetInt32(PidTagAttachSize) ?? 0;

            // Content is read here, while the engine's file is open, so the opener still works
            // after the reader is disposed; each call returns a new stream over those bytes.
            Func<Stream> opener;
            if (isEmbedded)
            {
                // For embedded messages a failed read is swallowed; the opener then returns a
                // short placeholder text instead of content.
                byte[] internalBytes = null;
                try { internalBytes = pc.GetBinary(PidTagAttachDataBinary); }
                catch { }
                opener = () => 
                {
                    if (internalBytes != null && internalBytes.Length > 0)
                        return new MemoryStream(internalBytes);
                    return new MemoryStream(System.Text.Encoding.UTF8.GetBytes("(Embedded Message Attached)"));
                };
            }
            else
            {
                // For ordinary attachments a read failure is not caught here and propagates to
                // ReadMessage, which reports and skips this attachment. Missing data opens as an
                // empty stream.
                var bytes = pc.GetBinary(PidTagAttachDataBinary);
                opener = () => new MemoryStream(bytes ?? new byte[0]);
            }

            return new PstAttachment
            {
                FileName = fileName,
                ContentType = contentType,
                ContentId = contentId,
                SizeInBytes = size,
                IsEmbeddedMessage = isEmbedded,
                OpenContent = opener,
            };
        }

        /// <summary>
        /// Builds a <see cref="PropertyContext"/> from a node's BID_DATA block plus (optionally) its
        /// subnode tree, wiring in a subnode reader for values stored in subnodes.
        /// </summary>
        private PropertyContext OpenPropertyContext(ulong bidData, ulong bidSub)
        {
            // Any failure in reading the block, parsing the heap or building the context collapses
            // to null, so callers treat unreadable nodes as absent rather than failing.
            if (bidData == 0) return null;

            byte[] data;
            try { data = _ndb.ReadBlockBytes(bidData); }
            catch { return null; }
            if (data == null || data.Length == 0) return null;

            HeapOnNode heap;
            try { heap = new HeapOnNode(data); }
            catch { return null; }

            Func<uint, byte[]> subnodeReader = null;
            if (bidSub != 0)
                subnodeReader = nid => _ndb.GetSubnodeTree(bidSub).TryGetValue(nid, out var s) ? _ndb.ReadBlockBytes(s.BidData) : new byte[0];

            try { return new PropertyContext(heap, subnodeReader); }
            catch { return null; }
        }

        /// <summary>
        /// Builds "Name &lt;email&gt;" when both parts are present. With only one present, that
        /// part is returned trimmed; with neither, null. A name equal to the email, ignoring case,
        /// returns the email alone.
        /// </summary>
        private static string FormatAddress(string name, string email)
        {
            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(email)) return null;
            if (string.IsNullOrWhiteSpace(email)) return name.Trim();
            // The equality test compares the untrimmed name with the untrimmed email, so
            // surrounding spaces make them count as different.
            if (string.IsNullOrWhiteSpace(name) || name.Equals(email, StringComparison.OrdinalIgnoreCase)) return email.Trim();
            return name.Trim() + " <" + email.Trim() + ">";
        }

        private static IEnumerable<string> SplitAddressList(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) yield break;

            // "A; B,C" yields "A", "B" and "C". Any comma inside a display name also splits it
            // into separate entries.
            var parts = raw.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            
            foreach (var p in parts)
            {
                var trimmed = p.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                    yield return trimmed;
            }
        }

        /// <summary>
        /// Closes the file handle; iteration still in progress and later reads through the node
        /// database use this stream, so enumeration should finish first.
        /// </summary>
        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}
