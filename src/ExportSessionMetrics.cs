/*
 * Holds one export run's counters as plain public fields that the export loop increments directly,
 * plus two sums derived from them and a clock started when the object is built. In the HTML
 * export, Program sets TotalFoldersSelected and updates MailItemsSeen, MailExported and the four
 * MailFailed counters, then passes the object to ExportLog.EndSession.
 */
using System;

namespace TgzToPstConvertor
{
    /// <summary>
    /// Counters of one export session, written by <see cref="ExportLog.EndSession"/>. Counters with
    /// no work in a run stay 0.
    /// </summary>
    public class ExportSessionMetrics
    {
        /// <summary>
        /// Taken by the field initializer, so ElapsedUtc measures from when the metrics object is
        /// constructed, not from when the log session begins.
        /// </summary>
        private readonly DateTime _startedUtc = DateTime.UtcNow;

        public int TotalFoldersSelected;
        public int MailItemsSeen;
        public int MailExported;
        public int MailSkippedDateRange;
        public int MailSkippedFieldFilters;
        public int MailSkippedDuplicate;
        public int MailFailedIo;
        public int MailFailedUnauthorized;
        public int MailFailedMemory;
        public int MailFailedOther;
        public int ContactsExported;
        public int CalendarExported;
        public int CalendarSkippedDateFilter;
        public int CalendarSkippedDuplicate;
        public int CalendarInvalidDateParts;
        public int AttachmentsSaved;
        public int AttachmentFailures;
        public int ContactsMissingEmail;
        public int PathsShortenedForLength;

        public int MailSkippedFiltersAndDuplicateTotal
        {
            get { return MailSkippedDateRange + MailSkippedFieldFilters + MailSkippedDuplicate; }
        }

        public int MailFailedTotal
        {
            // For example, one IO failure and two other failures give 3; Program marks a session
            // successful only when this is 0.
            get { return MailFailedIo + MailFailedUnauthorized + MailFailedMemory + MailFailedOther; }
        }

        public TimeSpan ElapsedUtc()
        {
            return DateTime.UtcNow - _startedUtc;
        }
    }
}
