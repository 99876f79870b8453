/*
 * Holds the settings for one conversion export as public mutable fields with no logic. Field
 * initializers set the defaults: folder hierarchy kept, deleted items excluded, subject-plus-date
 * naming with auto-increment, PST contacts and calendar exported in Unicode format.
 */
using System;

namespace TgzToPstConvertor
{
    public sealed class ConvertExportOptions
    {
        public bool MaintainFolderHierarchy = true;

        public bool UseDateRange;
        /// <summary>
        /// Both bounds stay DateTime.MinValue until assigned.
        /// </summary>
        public DateTime DateFromUtc;
        public DateTime DateToUtc;
        public bool ExcludeDeletedItems = true;
        /// <summary>
        /// Text filters start empty rather than null.
        /// </summary>
        public string FilterTo = string.Empty;
        public string FilterFrom = string.Empty;
        public string FilterSubject = string.Empty;
        public bool RemoveDuplicateEmails;
        public int NamingPrimaryFieldIndex;
        /// <summary>
        /// Naming flags are independent booleans, so two start true together.
        /// </summary>
        public bool NamingSubjectPlusDate = true;
        public bool NamingDatePlusSubject;
        public bool NamingKeepSourceFileName;
        public bool NamingAutoIncrement = true;
        public bool SaveAttachmentsSeparately;
        public bool CreateExportReportCsv;
        public bool HtmlIncludeHeaders;
        public bool HtmlStyledLayout;
        public bool PstIncludeAttachments;
        public bool PstExportContacts = true;
        public bool PstExportCalendar = true;
        public bool PstSplitPst;
        /// <summary>
        /// Defaults to 2048 even while PstSplitPst is false.
        /// </summary>
        public int PstSplitChunkSizeMb = 2048;
        public bool PstUseUnicodeFormat = true;
        public bool VcfSingleFileOutput;
        /// <summary>
        /// Index fields default to zero.
        /// </summary>
        public int VcfVersionIndex;
        public bool IcsSingleFileOutput;
        public int IcsNamingModeIndex;
    }
}
