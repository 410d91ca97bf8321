/*
 * Gathers the numbers a PST reader uses to find item data in property contexts: 16-bit property
 * IDs for fixed tags, 32-bit dispids for named properties, and 16-bit property type codes. A full
 * property tag holds an ID in its high 16 bits and a type in its low 16 bits. Callers match an ID
 * here against a stored tag, then use the type code to decode the value.
 */
namespace PstProcessor.Services.Pst.Ltp {
    internal static class PropertyTags {
        // Message properties
        public const ushort PidTagMessageClass = 0x001A;
        public const ushort PidTagSubject = 0x0037;
        public const ushort PidTagSenderName = 0x0C1A;
        public const ushort PidTagSenderEmailAddress = 0x0C1F;
        public const ushort PidTagSenderSmtpAddress = 0x5D01;
        public const ushort PidTagSentRepresentingName = 0x0042;
        public const ushort PidTagSentRepresentingEmailAddress = 0x0065;
        public const ushort PidTagSentRepresentingSmtpAddress = 0x5D02;
        public const ushort PidTagDisplayTo = 0x0E04;
        public const ushort PidTagDisplayCc = 0x0E03;
        public const ushort PidTagDisplayBcc = 0x0E02;
        public const ushort PidTagClientSubmitTime = 0x0039;
        public const ushort PidTagMessageDeliveryTime = 0x0E06;
        public const ushort PidTagCreationTime = 0x3007;
        public const ushort PidTagLastModificationTime = 0x3008;
        /// <summary>
        /// A message may carry any of these three body forms or none, so each lookup can come back
        /// empty; 0x1009 holds RTF that must be decompressed before use.
        /// </summary>
        public const ushort PidTagBody = 0x1000;
        public const ushort PidTagBodyHtml = 0x1013;
        public const ushort PidTagRtfCompressed = 0x1009;
        public const ushort PidTagInternetMessageId = 0x1035;
        public const ushort PidTagConversationTopic = 0x0070;
        /// <summary>
        /// Importance, priority and sensitivity are small enumerated integers rather than strings;
        /// for importance, 0 is low, 1 normal and 2 high.
        /// </summary>
        public const ushort PidTagImportance = 0x0017;
        public const ushort PidTagPriority = 0x0026;
        public const ushort PidTagSensitivity = 0x0036;

        // Contact properties
        public const ushort PidTagDisplayName = 0x3001;
        public const ushort PidTagOwnerName = 0x0062;
        public const ushort PidTagStartDate = 0x0060;
        public const ushort PidTagEndDate = 0x0061;
        public const ushort PidTagLocation = 0x3A0D;
        public const ushort PidTagGivenName = 0x3A06;
        public const ushort PidTagSurname = 0x3A11;
        public const ushort PidTagMiddleName = 0x3A44;
        public const ushort PidTagDisplayNamePrefix = 0x3A45;
        public const ushort PidTagGeneration = 0x3A05;
        public const ushort PidTagNickname = 0x3A4F;
        public const ushort PidTagCompanyName = 0x3A16;
        public const ushort PidTagTitle = 0x3A17;
        public const ushort PidTagDepartmentName = 0x3A18;
        public const ushort PidTagOfficeLocation = 0x3A19;
        public const ushort PidTagProfession = 0x3A46;
        public const ushort PidTagManagerName = 0x3A4E;
        public const ushort PidTagAssistant = 0x3A30;
        public const ushort PidTagSpouseName = 0x3A48;
        public const ushort PidTagPrimaryTelephoneNumber = 0x3A1A;
        public const ushort PidTagBusinessTelephoneNumber = 0x3A08;
        public const ushort PidTagBusiness2TelephoneNumber = 0x3A1B;
        public const ushort PidTagHomeTelephoneNumber = 0x3A09;
        public const ushort PidTagHome2TelephoneNumber = 0x3A2F;
        public const ushort PidTagMobileTelephoneNumber = 0x3A1C;
        public const ushort PidTagBusinessFaxNumber = 0x3A24;
        public const ushort PidTagHomeFaxNumber = 0x3A25;
        public const ushort PidTagPagerTelephoneNumber = 0x3A21;
        public const ushort PidTagOtherTelephoneNumber = 0x3A1F;
        public const ushort PidTagPostalAddress = 0x3A15;
        public const ushort PidTagHomeAddressStreet = 0x3A5D;
        public const ushort PidTagHomeAddressCity = 0x3A59;
        public const ushort PidTagHomeAddressStateOrProvince = 0x3A5C;
        public const ushort PidTagHomeAddressPostalCode = 0x3A5B;
        public const ushort PidTagHomeAddressCountry = 0x3A5A;
        public const ushort PidTagWorkAddressStreet = 0x3A29;
        public const ushort PidTagWorkAddressCity = 0x3A27;
        public const ushort PidTagWorkAddressState = 0x3A28;
        public const ushort PidTagWorkAddressPostalCode = 0x3A2A;
        public const ushort PidTagWorkAddressCountry = 0x3A26;
        public const ushort PidTagPersonalHomePage = 0x3A50;
        public const ushort PidTagBusinessHomePage = 0x3A51;
        public const ushort PidTagBirthday = 0x3A42;
        public const ushort PidTagWeddingAnniversary = 0x3A41;

        // Recipient properties
        public const ushort PidTagRecipientType = 0x0C15;
        public const ushort PidTagEmailAddress = 0x3003;
        public const ushort PidTagSmtpAddress = 0x39FE;

        // Attachment properties
        public const ushort PidTagAttachLongFilename = 0x3707;
        public const ushort PidTagAttachFilename = 0x3704;
        public const ushort PidTagAttachMimeTag = 0x370E;
        /// <summary>
        /// Holds the attachment bytes when the data is stored with the attachment; the attach
        /// method value decides how this ID is read.
        /// </summary>
        public const ushort PidTagAttachDataBinary = 0x3701;
        public const ushort PidTagAttachMethod = 0x3705;
        public const ushort PidTagAttachSize = 0x0E20;
        public const ushort PidTagAttachContentId = 0x3712;

        // Folder properties
        public const ushort PidTagContentCount = 0x3602;
        public const ushort PidTagSubfolders = 0x360A;

        // NAMEID property tags
        public const ushort PidTagNameidBucketCount = 0x0001;
        public const ushort PidTagNameidStreamGuid = 0x0002;
        public const ushort PidTagNameidStreamEntry = 0x0003;
        public const ushort PidTagNameidStreamString = 0x0004;

        // Appointment (PSETID_Appointment) - dispids
        public const uint DispidApptStartWhole = 0x820D;
        public const uint DispidApptEndWhole = 0x820E;
        /// <summary>
        /// Duration is a count of minutes, kept apart from the start and end values, which are
        /// PT_SYSTIME.
        /// </summary>
        public const uint DispidApptDuration = 0x8213;
        /// <summary>
        /// This is a different property from PidTagLocation (0x3A0D); appointments keep their
        /// location in this named property.
        /// </summary>
        public const uint DispidLocation = 0x8208;
        public const uint DispidApptSubType = 0x8215;
        public const uint DispidApptAllDay = 0x8200;
        public const uint DispidApptRecur = 0x8223;
        public const uint DispidApptStateFlags = 0x8217;
        public const uint DispidResponseStatus = 0x8218;
        public const uint DispidReminderSet = 0x8503;
        /// <summary>
        /// The reminder delta is the number of minutes before the start at which the reminder
        /// fires.
        /// </summary>
        public const uint DispidReminderDelta = 0x8501;

        // Contact (PSETID_Address)
        public const uint DispidEmail1Addr = 0x8083;
        public const uint DispidEmail1OriginalDisplayName = 0x8084;
        public const uint DispidEmail2Addr = 0x8093;
        public const uint DispidEmail3Addr = 0x80A3;
        public const uint DispidFileUnder = 0x8005;

        // Task (PSETID_Task)
        public const uint DispidTaskStartDate = 0x8104;
        public const uint DispidTaskDueDate = 0x8105;
        public const uint DispidTaskDateCompleted = 0x810F;
        public const uint DispidTaskStatus = 0x8101;
        /// <summary>
        /// Percent complete is a floating-point value from 0.0 to 1.0, not 0 to 100.
        /// </summary>
        public const uint DispidTaskPercentComplete = 0x8102;
        public const uint DispidTaskComplete = 0x811C;
        public const uint DispidTaskActualEffort = 0x8110;
        public const uint DispidTaskEstimatedEffort = 0x8111;
        public const uint DispidTaskOwner = 0x811F;

        // Journal (PSETID_Log)
        public const uint DispidLogType = 0x8700;
        public const uint DispidLogStart = 0x8706;
        public const uint DispidLogEnd = 0x8708;
        public const uint DispidLogDuration = 0x8707;
        public const uint DispidLogDocName = 0x8702;

        // Note (PSETID_Note)
        public const uint DispidNoteColor = 0x8B00;
        public const uint DispidNoteWidth = 0x8B02;
        public const uint DispidNoteHeight = 0x8B03;
        // Property types
        public const ushort PT_UNSPECIFIED = 0x0000;
        public const ushort PT_SHORT = 0x0002;
        public const ushort PT_LONG = 0x0003;
        public const ushort PT_FLOAT = 0x0004;
        public const ushort PT_DOUBLE = 0x0005;
        public const ushort PT_BOOLEAN = 0x000B;
        /// <summary>
        /// PT_STRING8 is 8-bit text in a code page; PT_UNICODE is UTF-16LE.
        /// </summary>
        public const ushort PT_STRING8 = 0x001E;
        public const ushort PT_UNICODE = 0x001F;
        /// <summary>
        /// PT_SYSTIME is a 64-bit FILETIME count of 100-nanosecond intervals; PT_CLSID is a 16-byte
        /// GUID.
        /// </summary>
        public const ushort PT_SYSTIME = 0x0040;
        public const ushort PT_CLSID = 0x0048;
        public const ushort PT_BINARY = 0x0102;
        /// <summary>
        /// Multi-valued types set bit 0x1000 on the base type: 0x001E | 0x1000 = 0x101E, and 0x0102
        /// | 0x1000 = 0x1102.
        /// </summary>
        public const ushort PT_MV_STRING8 = 0x101E;
        public const ushort PT_MV_UNICODE = 0x101F;
        public const ushort PT_MV_BINARY = 0x1102;
    }
}
