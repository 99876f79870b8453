/*
 * Keeps one plain-text log file per export session and lets the UI list, show and delete those
 * files. BeginSession closes any writer still open, creates a new timestamped file and writes a
 * header built from the global export settings. Warn and Error then append lines, and EndSession
 * writes a summary block and closes the file. Warn, Error and EndSession share the static _writer
 * with BeginSession under the Sync lock, and they do nothing unless BeginSession has opened a
 * file. The listing, display and clear methods work on the files in LogDirectory, and clearing
 * skips the file of a session that is still open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TgzToPstConvertor
{
    /// <summary>
    /// One text file per convert session (<see cref="LogDirectory"/>), under
    /// <c>%LocalAppData%\TgzToPstConvertor\export_logs\export_yyyyMMdd_HHmmss_fff.txt</c>.
    /// Inside the file the body is <b>plain text</b>.
    /// All export logs live under one folder; <see cref="GetCombinedViewForUI"/> shows the <b>newest</b> session file.
    /// During a session only <b>WARN</b> / <b>ERROR</b> lines are written.
    /// </summary>
    public static class ExportLog
    {
        /// <summary>
        /// The methods that open, write or close _writer take this lock, so a Warn from a worker
        /// thread cannot interleave with a session being opened, summarised or cleared.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Points into the per-user local application data folder. It is resolved once when the
        /// class is first used and shared by the writing, listing, display and clearing code.
        /// </summary>
        public static readonly string LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TgzToPstConvertor", "export_logs");
        /// <summary>
        /// This is null before the first BeginSession, after EndSession, and when opening failed;
        /// Warn, Error and EndSession treat null as "no session" and return without writing.
        /// </summary>
        private static StreamWriter _writer;

        /// <summary>Full path of the current / last session file (under <see cref="LogDirectory"/>), or null.</summary>
        public static string CurrentSessionFilePath { get; private set; }

        /// <summary>
        /// Uses local time to the millisecond and prefixes every WARN and ERROR line.
        /// </summary>
        private static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"); }

        private static void CloseWriterLocked()
        {
            if (_writer == null) return;
            // Errors from flush or dispose are swallowed so closing never throws; Dispose runs
            // even when Flush throws, and _writer is always reset to null afterwards. Callers
            // must hold Sync.
            try { _writer.Flush(); } catch { }
            try { _writer.Dispose(); } catch { }
            _writer = null;
        }

        /// <summary>
        /// On any failure this only writes to debug output and returns without throwing, and every
        /// later Warn or Error call is dropped because _writer stays null.
        /// </summary>
        public static void BeginSession(string outputType, string outputPath, string inputArchive)
        {
            lock (Sync)
            {
                // Closing first means that calling BeginSession twice without EndSession ends the
                // earlier file after its last line, with no summary block, instead of holding two
                // open handles.
                CloseWriterLocked();
                // If this fails, the method returns before CurrentSessionFilePath is changed, so
                // that property still names the previous session's file.
                try { Directory.CreateDirectory(LogDirectory); }
                catch (Exception ex)
                {
                    Debug.WriteLine("ExportLog.BeginSession mkdir: " + ex);
                    return;
                }
                // Milliseconds in the name keep sessions started within the same second apart. The
                // export_ prefix and .txt suffix match the filter used by listing and clearing.
                var fileName = "export_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".txt";
                CurrentSessionFilePath = Path.Combine(LogDirectory, fileName);
                try
                {
                    // Passing false overwrites a file of the same name, and the encoding writes
                    // UTF-8 without a byte order mark. AutoFlush pushes every line to disk, so the
                    // lines already written stay on disk even if EndSession is never called.
                    _writer = new StreamWriter(CurrentSessionFilePath, false, new UTF8Encoding(false))
                    {
                        AutoFlush = true
                    };
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("ExportLog.BeginSession file: " + ex);
                    // Resets the path so it does not name a file that was never opened; _writer is
                    // already null from CloseWriterLocked.
                    CurrentSessionFilePath = null;
                    return;
                }

                _writer.WriteLine("=== SESSION START ===");
                _writer.WriteLine("Input TGZ: " + (inputArchive ?? ""));
                _writer.WriteLine("Output type: " + (outputType ?? ""));
                _writer.WriteLine("Output path: " + (outputPath ?? ""));
                // The header captures Program's global options, folder selection and mode as they
                // are at the moment BeginSession runs, not as they are when the export ends.
                WriteHumanOptionsBlock(Program.ExportOptions, outputType);
                _writer.WriteLine("Selected folders: " + Program.arrSelectedFolders.Count);
                _writer.WriteLine("MBox mode: " + (Program.MBoxType ?? ""));
                _writer.WriteLine("OS: " + Environment.OSVersion);
                _writer.WriteLine("CLR: " + Environment.Version);
                _writer.WriteLine("Demo mode: " + Program.isDemo);
                // The cap line appears only in demo mode, and the number is written with invariant
                // culture.
                if (Program.isDemo) _writer.WriteLine("Demo export cap: " +
                                                      25.ToString(CultureInfo.InvariantCulture) + " items per folder");
                _writer.WriteLine("=== START EXPORT ===");
                // After this marker only Warn, Error and EndSession add lines, because Info writes
                // nothing.
                _writer.WriteLine("--- Issues (WARN / ERROR only). Empty until something goes wrong. ---");
            }
        }

        /// <summary>Plain text human-readable lines.</summary>
        private static void WriteHumanOptionsBlock(ConvertExportOptions o, string outputType)
        {
            // This is called only from BeginSession, while Sync is held and _writer is open.
            // Options that are null produce a single placeholder line instead of the option list.
            if (o == null)
            {
                _writer.WriteLine("(Export options not set)");
                return;
            }

            _writer.WriteLine("Maintain hierarchy: " + YesNo(o.MaintainFolderHierarchy));
            // Both dates come from the UTC fields and are printed day-month-year without
            // converting to local time.
            if (o.UseDateRange)
                _writer.WriteLine("Date filter: " + o.DateFromUtc.ToString("dd-MM-yyyy") + " – " + o.DateToUtc.ToString("dd-MM-yyyy"));
            else
                _writer.WriteLine("Date filter: (off)");
            // TextOrEmpty turns both null and "" into "(empty)", so an unset filter still gets a
            // visible line.
            _writer.WriteLine("To filter: " + TextOrEmpty(o.FilterTo));
            _writer.WriteLine("From filter: " + TextOrEmpty(o.FilterFrom));
            _writer.WriteLine("Subject filter: " + TextOrEmpty(o.FilterSubject));
            _writer.WriteLine("Exclude deleted/trash: " + YesNo(o.ExcludeDeletedItems));
            _writer.WriteLine("Remove duplicates: " + YesNo(o.RemoveDuplicateEmails));
            _writer.WriteLine("Naming: " + DescribeNaming(o));
            _writer.WriteLine("Auto increment file names: " + YesNo(o.NamingAutoIncrement));
            _writer.WriteLine("Keep source file name: " + YesNo(o.NamingKeepSourceFileName));
            _writer.WriteLine("Save attachments separately: " + YesNo(o.SaveAttachmentsSeparately));
            _writer.WriteLine("CSV report: " + YesNo(o.CreateExportReportCsv));

            // Each type block is matched case-insensitively and on its own. An output type that
            // matches none of them gets only the common lines above.
            if (string.Equals(outputType, "pst", StringComparison.OrdinalIgnoreCase))
            {
                _writer.WriteLine("PST Unicode: " + YesNo(o.PstUseUnicodeFormat));
                _writer.WriteLine("PST include attachments: " + YesNo(o.PstIncludeAttachments));
                _writer.WriteLine("PST export contacts: " + YesNo(o.PstExportContacts));
                _writer.WriteLine("PST export calendar: " + YesNo(o.PstExportCalendar));
                _writer.WriteLine("Split PST: " + YesNo(o.PstSplitPst));
                // The chunk size is logged only when splitting is on, because it has no effect
                // otherwise.
                if (o.PstSplitPst) _writer.WriteLine("Split part size: " + o.PstSplitChunkSizeMb + " MB");
            }

            if (string.Equals(outputType, "vcf", StringComparison.OrdinalIgnoreCase))
            {
                _writer.WriteLine("VCF single file: " + YesNo(o.VcfSingleFileOutput));
                // Writes the raw combo index together with a legend that maps it to a vCard
                // version.
                _writer.WriteLine("VCF format index: " + o.VcfVersionIndex + " (0=2.1, 1=3.0, 2=4.0)");
            }

            if (string.Equals(outputType, "ics", StringComparison.OrdinalIgnoreCase))
            {
                _writer.WriteLine("ICS single file: " + YesNo(o.IcsSingleFileOutput));
                // Writes the raw index alone, with no legend.
                _writer.WriteLine("ICS naming mode index: " + o.IcsNamingModeIndex);
            }

            if (string.Equals(outputType, "html", StringComparison.OrdinalIgnoreCase))
            {
                _writer.WriteLine("HTML include headers (To/CC/BCC/Subject): " + YesNo(o.HtmlIncludeHeaders));
                _writer.WriteLine("HTML styled layout (CSS): " + YesNo(o.HtmlStyledLayout));
            }
        }

        private static string YesNo(bool v) { return v ? "Yes" : "No"; }

        private static string TextOrEmpty(string s)
        {
            if (string.IsNullOrEmpty(s)) return "(empty)";
            return s;
        }

        /// <summary>
        /// Keeping the source name takes priority and hides the other naming flags. A primary index
        /// outside 0–3 falls back to "To", so index 7 prints "Primary: To". Both order flags can
        /// appear together; for index 1 this gives "Primary: From; Subject + date; Date + subject".
        /// </summary>
        private static string DescribeNaming(ConvertExportOptions o)
        {
            if (o.NamingKeepSourceFileName) return "Keep source .eml name";
            string[] primaries = { "To", "From", "Subject", "Date" };
            string prim = (o.NamingPrimaryFieldIndex >= 0 && o.NamingPrimaryFieldIndex < primaries.Length)
                ? primaries[o.NamingPrimaryFieldIndex] : "To";
            var sb = new StringBuilder();
            sb.Append("Primary: ").Append(prim);
            if (o.NamingSubjectPlusDate) sb.Append("; Subject + date");
            if (o.NamingDatePlusSubject) sb.Append("; Date + subject");
            return sb.ToString();
        }

        /// <summary>No INFO lines are written to the session log.</summary>
        public static void Info(string message) { }

        /// <summary>One-line WARN written to the open session file.</summary>
        public static void Warn(string message)
        {
            // Null or empty warnings are dropped before the lock is taken. Error has no such
            // check.
            if (string.IsNullOrEmpty(message)) return;
            lock (Sync)
            {
                // When no session is open, the warning is discarded without any error.
                if (_writer == null) return;
                // Write failures are swallowed so logging can never throw into the export code. A
                // line looks like "<local timestamp> | WARN | message".
                try { _writer.WriteLine(Now() + " | WARN | " + message); } catch { }
            }
        }

        /// <summary>
        /// A null message becomes empty, so Error(null, null) still writes a bare ERROR line. When
        /// an exception is given, its ToString text (type, message and stack trace) follows on its
        /// own lines.
        /// </summary>
        public static void Error(string message, Exception ex)
        {
            lock (Sync)
            {
                if (_writer == null) return;
                try
                {
                    _writer.WriteLine(Now() + " | ERROR | " + (message ?? string.Empty));
                    if (ex != null) _writer.WriteLine(ex.ToString());
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes the summary and then closes the session. A second call does nothing because
        /// _writer is already null. success=false prints "FAILED OR PARTIAL" without telling the
        /// two cases apart.
        /// </summary>
        public static void EndSession(bool success, string summary, ExportSessionMetrics metrics)
        {
            lock (Sync)
            {
                if (_writer == null) return;
                try
                {
                    _writer.WriteLine();
                    _writer.WriteLine("=== EXPORT SUMMARY ===");
                    if (metrics != null)
                    {
                        // The elapsed time is read once, so the time line matches a single
                        // instant.
                        TimeSpan elapsed = metrics.ElapsedUtc();
                        _writer.WriteLine("Total folders (selected): " + metrics.TotalFoldersSelected);
                        _writer.WriteLine("Total mails found (processed): " + metrics.MailItemsSeen);
                        _writer.WriteLine("Exported (mails): " + metrics.MailExported);
                        _writer.WriteLine("Skipped (mails, date range): " + metrics.MailSkippedDateRange);
                        _writer.WriteLine("Skipped (mails, To/From/Subject filters): " + metrics.MailSkippedFieldFilters);
                        _writer.WriteLine("Skipped (mails, duplicate): " + metrics.MailSkippedDuplicate);
                        // The totals are printed as the metrics object reports them and are not
                        // summed from the lines above here.
                        _writer.WriteLine("Skipped (mails, filters + duplicate, total): " + metrics.MailSkippedFiltersAndDuplicateTotal);
                        _writer.WriteLine("Failed (mails, IO / file lock): " + metrics.MailFailedIo);
                        _writer.WriteLine("Failed (mails, permission): " + metrics.MailFailedUnauthorized);
                        _writer.WriteLine("Failed (mails, out of memory): " + metrics.MailFailedMemory);
                        _writer.WriteLine("Failed (mails, other): " + metrics.MailFailedOther);
                        _writer.WriteLine("Failed (mails, total): " + metrics.MailFailedTotal);
                        _writer.WriteLine("Contacts exported: " + metrics.ContactsExported);
                        _writer.WriteLine("Calendar exported: " + metrics.CalendarExported);
                        _writer.WriteLine("Calendar skipped (date filter): " + metrics.CalendarSkippedDateFilter);
                        _writer.WriteLine("Calendar skipped (duplicate): " + metrics.CalendarSkippedDuplicate);
                        _writer.WriteLine("Calendar invalid date parts (meta): " + metrics.CalendarInvalidDateParts);
                        _writer.WriteLine("Attachments saved: " + metrics.AttachmentsSaved);
                        _writer.WriteLine("Attachment failures: " + metrics.AttachmentFailures);
                        _writer.WriteLine("Contacts missing email: " + metrics.ContactsMissingEmail);
                        _writer.WriteLine("Paths shortened (length): " + metrics.PathsShortenedForLength);
                        // Hours come from the truncated TotalHours, so long runs do not wrap after
                        // a day. For example, 26 h 5 min 3 s prints "26:05:03", while minutes and
                        // seconds are the usual components.
                        _writer.WriteLine("Time taken: " + string.Format(CultureInfo.InvariantCulture,
                            "{0:00}:{1:00}:{2:00}", (int)elapsed.TotalHours, elapsed.Minutes, elapsed.Seconds));
                    }
                    else
                        _writer.WriteLine("(No metrics captured.)");
                    _writer.WriteLine("Status: " + (success ? "SUCCESS" : "FAILED OR PARTIAL"));
                    _writer.WriteLine("Note: " + (summary ?? ""));
                    _writer.WriteLine("=== END SESSION ===");
                }
                catch { }
                // The close is outside the try, so the file is closed even if writing the summary
                // threw. CurrentSessionFilePath keeps naming the finished file.
                CloseWriterLocked();
            }
        }

        /// <summary>
        /// Returns an empty list, not null, when the folder is missing or listing fails. It does
        /// not take Sync, so the list can include the file of a session that is still open.
        /// </summary>
        public static IList<string> GetExportLogFilesNewestFirst()
        {
            var list = new List<string>();
            try
            {
                if (!Directory.Exists(LogDirectory)) return list;
                // Only files matching export_*.txt are listed; any other file in the folder is
                // ignored.
                string[] files = Directory.GetFiles(LogDirectory, "export_*.txt");
                Array.Sort(files, (a, b) =>
                    File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
                list.AddRange(files);
            }
            catch { }

            return list;
        }

        /// <summary>
        /// Deletes all <c>export_*.txt</c> in <see cref="LogDirectory"/>. If an export session is open, that file is kept
        /// and the note says so.
        /// </summary>
        /// <param name="note">Non-fatal notes (e.g. locked file) or null.</param>
        /// <returns>Number of files successfully deleted.</returns>
        public static int ClearAllSessionLogFiles(out string note)
        {
            note = null;
            int deleted = 0;
            var errors = new List<string>();
            lock (Sync)
            {
                // A file is protected only while its writer is open. After EndSession, the last
                // session's file can be deleted like any other.
                string keep = (_writer != null && !string.IsNullOrEmpty(CurrentSessionFilePath))
                    ? CurrentSessionFilePath
                    : null;
                // If the folder is missing, the method returns 0 and note stays null.
                if (!Directory.Exists(LogDirectory)) return 0;
                string[] files = Directory.GetFiles(LogDirectory, "export_*.txt");
                foreach (string f in files)
                {
                    // Paths are compared case-insensitively, the way Windows compares file names.
                    if (keep != null && string.Equals(f, keep, StringComparison.OrdinalIgnoreCase))
                        continue;
                    try
                    {
                        File.Delete(f);
                        deleted++;
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is recorded with its file name and message, and the loop
                        // moves on to the remaining files.
                        errors.Add(Path.GetFileName(f) + ": " + ex.Message);
                    }
                }

                // Only one note is given: the kept-file note takes priority, so delete errors are
                // not reported when the active file was skipped.
                if (keep != null && File.Exists(keep))
                    note = "The log for the export currently in progress was not deleted: " + Path.GetFileName(keep);
                else if (errors.Count > 0)
                    note = string.Join(Environment.NewLine, errors.ToArray());
            }

            return deleted;
        }

        /// <summary>
        /// This is the UI flow: it reports a missing folder or no files, asks for confirmation,
        /// clears the files and shows the count with any note. Any exception becomes a warning box
        /// instead of propagating to the caller.
        /// </summary>
        public static void PromptAndClearAllSessionLogFiles(IWin32Window owner)
        {
            try
            {
                if (!Directory.Exists(LogDirectory))
                {
                    MessageBox.Show(owner, "No export logs folder yet. Run an export from Convert Form first.",
                        "Clear export logs", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // This count includes the file of a session that is still open, which
                // ClearAllSessionLogFiles keeps. The deleted count shown afterwards can therefore
                // be one lower.
                IList<string> all = GetExportLogFilesNewestFirst();
                if (all == null || all.Count == 0)
                {
                    MessageBox.Show(owner, "There are no export session files to delete.",
                        "Clear export logs", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                DialogResult r = MessageBox.Show(owner,
                    "Delete all export session files (" + all.Count + ") in:\n" + LogDirectory +
                    "\n\nThis cannot be undone. If an export is running, its current log file will be kept.",
                    "Clear export logs", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                // Only Yes goes ahead. Button2 is the default, so pressing Enter cancels.
                if (r != DialogResult.Yes) return;
                string extra;
                int n = ClearAllSessionLogFiles(out extra);
                string msg = n.ToString() + " file(s) deleted.";
                if (!string.IsNullOrEmpty(extra)) msg += Environment.NewLine + Environment.NewLine + extra;
                MessageBox.Show(owner, msg, "Clear export logs", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.Message, "Clear export logs", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Builds the viewer text: the folder header, then the file name, its local last-modified
        /// time, a 72-dash rule and the file contents. A missing or empty path gives the header and
        /// a placeholder line.
        /// </summary>
        public static string FormatLogFileForDisplay(string fullPath)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Export log folder (all sessions):");
            sb.AppendLine(LogDirectory);
            sb.AppendLine();
            if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath))
            {
                sb.AppendLine("(No file selected or file missing.)");
                return sb.ToString();
            }
            sb.AppendLine("Session file: " + Path.GetFileName(fullPath));
            sb.AppendLine("Last modified: " + File.GetLastWriteTime(fullPath).ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine(new string('-', 72));
            try
            {
                // A read failure is shown inline in the returned text and is not thrown.
                string text = File.ReadAllText(fullPath, Encoding.UTF8);
                // Keeps only the last 150000 characters, so the newest issues and the summary stay
                // visible. For a 200000-character file, the marker line is followed by characters
                // 50000 to the end.
                if (text.Length > 150000)
                    text = "--- (log truncated in this window; open the file for the full text) ---\r\n" +
                           text.Substring(text.Length - 150000);
                sb.Append(text);
            }
            catch (Exception ex)
            {
                sb.AppendLine("Could not read file: " + ex.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Display text for the newest session log file, or a note when there is none.
        /// </summary>
        public static string GetCombinedViewForUI()
        {
            // A missing folder and an empty folder give different notes. Any exception is returned
            // as a one-line message, so the UI always gets text.
            try
            {
                if (!Directory.Exists(LogDirectory))
                {
                    var b = new StringBuilder();
                    b.AppendLine("Export log folder (all sessions):");
                    b.AppendLine(LogDirectory);
                    b.AppendLine();
                    b.AppendLine("(Folder does not exist yet — run an export first.)");
                    return b.ToString();
                }
                IList<string> files = GetExportLogFilesNewestFirst();
                if (files.Count == 0)
                {
                    var b = new StringBuilder();
                    b.AppendLine("Export log folder (all sessions):");
                    b.AppendLine(LogDirectory);
                    b.AppendLine();
                    b.AppendLine("(No export_*.txt files yet.)");
                    return b.ToString();
                }
                // The newest file is chosen by last write time, not by the timestamp in its name.
                return FormatLogFileForDisplay(files[0]);
            }
            catch (Exception ex)
            {
                return "Could not read export logs: " + ex.Message;
            }
        }
    }
}
