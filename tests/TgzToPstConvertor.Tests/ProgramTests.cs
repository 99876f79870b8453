/*
 * Runs Program.Main end to end on temp folders and checks the HTML files it writes and the text of
 * the session log. A collection fixture sends the log folder to a new temp folder once for these
 * tests. The collection runs without parallel tests, because the tests share ExportLog's current
 * session and, in one test, Console.Out.
 */
using System;
using System.IO;
using Xunit;

namespace TgzToPstConvertor.Tests
{
    /// <summary>Points LocalApplicationData, and so ExportLog.LogDirectory, at a new temp folder.</summary>
    public class LogFolderFixture
    {
        public LogFolderFixture()
        {
            // .NET reads XDG_DATA_HOME for LocalApplicationData only on Unix-like systems, so on
            // Windows the logs stay in the usual folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", ProgramTests.TempDir());
        }
    }

    [CollectionDefinition("ExportLog", DisableParallelization = true)]
    public class ExportLogCollection : ICollectionFixture<LogFolderFixture> { }

    [Collection("ExportLog")]
    public class ProgramTests
    {
        internal static string TempDir()
        {
            // Each call makes a new folder named by a GUID, so tests never see each other's files.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static void WriteEml(string path, string subject, string type, string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes a single-part mail with a fixed sender, recipient and date; type fills the
            // Content-Type, and utf-8 is always appended as its charset.
            File.WriteAllText(path, "From: Ann <ann@example.com>\r\nTo: bob@example.com\r\nSubject: " + subject +
                "\r\nDate: Tue, 01 Dec 2026 10:00:00 +0000\r\nContent-Type: " + type + "; charset=utf-8\r\n\r\n" + body + "\r\n");
        }

        private static string SessionLog()
        {
            // Reads the file of the session that ExportLog began most recently.
            return File.ReadAllText(ExportLog.CurrentSessionFilePath);
        }

        [Fact]
        public void ExportWritesEachMailAsHtmlAndLogsTheCounts()
        {
            string input = TempDir(), output = TempDir();
            // Two mails in two subfolders should give two selected folders; the styled header
            // layout is recognised by its span classes.
            WriteEml(Path.Combine(input, "Inbox", "a.eml"), "Html mail", "text/html", "<p>Hello <b>html</b></p>");
            WriteEml(Path.Combine(input, "Sent", "b.eml"), "Plain mail", "text/plain", "1 < 2");

            Assert.Equal(0, Program.Main(new[] { input, output, "--headers", "--styled" }));

            string a = File.ReadAllText(Path.Combine(output, "Inbox", "a.html"));
            Assert.Contains("<span class=\"hdr-lbl\">Subject</span><span class=\"hdr-val\">Html mail</span>", a);
            Assert.Contains("<span class=\"hdr-val\">Ann &lt;ann@example.com&gt;</span>", a);
            Assert.Contains("<div class=\"mail-body\"><p>Hello <b>html</b></p>", a);
            // The plain mail's < must come out encoded inside the HTML.
            Assert.Contains(">1 &lt; 2", File.ReadAllText(Path.Combine(output, "Sent", "b.html")));
            string log = SessionLog();
            Assert.Contains("HTML include headers (To/CC/BCC/Subject): Yes", log);
            Assert.Contains("Selected folders: 2", log);
            Assert.Contains("Total mails found (processed): 2", log);
            Assert.Contains("Exported (mails): 2", log);
            Assert.Contains("Status: SUCCESS", log);
        }

        [Fact]
        public void ShowLogPrintsTheNewestSessionFile()
        {
            string note, input = TempDir();
            // Clearing first leaves no older session files, so the export below writes the newest
            // one, which --show-log should print.
            ExportLog.ClearAllSessionLogFiles(out note);
            WriteEml(Path.Combine(input, "a.eml"), "One", "text/plain", "x");
            Program.Main(new[] { input, TempDir() });
            var console = new StringWriter();
            TextWriter stdout = Console.Out;
            // Console.Out is swapped to capture the printed log and put back in finally, so later
            // tests write to the real console again.
            Console.SetOut(console);
            try { Assert.Equal(0, Program.Main(new[] { "--show-log" })); }
            finally { Console.SetOut(stdout); }
            Assert.Contains("Session file: " + Path.GetFileName(ExportLog.CurrentSessionFilePath), console.ToString());
            // The summary line built by ExportHtml is expected in the printed session as its note.
            Assert.Contains("Note: 1 of 1 mails exported to HTML", console.ToString());
        }

        [Fact]
        public void ClearingLogsDeletesOldFilesAndKeepsTheOpenSession()
        {
            // The log folder may not exist yet in a fresh temp location, so it is created before
            // the old file is written.
            Directory.CreateDirectory(ExportLog.LogDirectory);
            string old = Path.Combine(ExportLog.LogDirectory, "export_old.txt"), note;
            File.WriteAllText(old, "old");
            ExportLog.BeginSession("html", "out", "in");
            // Clearing runs while a session is open; the open session's file must survive and be
            // named in the note, and the session is closed with no metrics.
            try { ExportLog.ClearAllSessionLogFiles(out note); }
            finally { ExportLog.EndSession(true, null, null); }
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(ExportLog.CurrentSessionFilePath));
            Assert.Contains(Path.GetFileName(ExportLog.CurrentSessionFilePath), note);
        }

        [Theory]
        [InlineData("only-one")]
        [InlineData("/no/such/folder", "out")]
        public void WrongArgumentsOrAMissingInputReturnOne(params string[] args)
        {
            // One path fails the count check, and two paths with a missing input fail the folder
            // check; both return 1.
            Assert.Equal(1, Program.Main(args));
        }

        [Fact]
        public void DemoModeExportsAtMost25MailsAFolderAndWarns()
        {
            string input = TempDir(), output = TempDir();
            // m00 to m25 make 26 files; the ordinal cap keeps m00 to m24, so m25.html must not
            // exist.
            for (int i = 0; i < 26; i++)
                WriteEml(Path.Combine(input, "Big", "m" + i.ToString("00") + ".eml"), "M", "text/plain", "x");
            Program.Main(new[] { input, output });
            Assert.Equal(25, Directory.GetFiles(Path.Combine(output, "Big")).Length);
            Assert.False(File.Exists(Path.Combine(output, "Big", "m25.html")));
            Assert.Contains("| WARN | Demo mode: folder 'Big' exports 25 of 26 mails; 1 left out.", SessionLog());
        }

        [Fact]
        public void AMailThatCannotBeWrittenIsCountedAndLoggedAsFailed()
        {
            string input = TempDir(), output = TempDir();
            WriteEml(Path.Combine(input, "a.eml"), "A", "text/plain", "x");
            WriteEml(Path.Combine(input, "b.eml"), "B", "text/plain", "x");
            // A folder stands where a.html would be written.
            Directory.CreateDirectory(Path.Combine(output, "a.html"));
            // Writing a.html fails because a folder stands at that path, while b still exports:
            // one export, one failure and a failed status.
            Program.Main(new[] { input, output });
            string log = SessionLog();
            Assert.Contains("| ERROR | " + Path.Combine(input, "a.eml"), log);
            Assert.Contains("Exported (mails): 1", log);
            Assert.Contains("Failed (mails, total): 1", log);
            Assert.Contains("Status: FAILED OR PARTIAL", log);
        }

        [Fact]
        public void OptionsBlockHoldsOnlyTheLinesOfItsOutputType()
        {
            // ExportOptions is set by hand because no export runs here; the test expects
            // BeginSession to match HTML whatever its case.
            Program.ExportOptions = new ConvertExportOptions();
            ExportLog.BeginSession("pst", "out", "in");
            ExportLog.EndSession(true, "done", null);
            string pst = SessionLog();
            ExportLog.BeginSession("HTML", "out", "in");
            ExportLog.EndSession(true, "done", null);
            string html = SessionLog();
            Assert.Contains("PST Unicode: Yes", pst);
            Assert.DoesNotContain("HTML styled layout", pst);
            Assert.Contains("HTML styled layout (CSS): No", html);
            Assert.DoesNotContain("PST", html);
            // With null metrics, a placeholder line stands right before the status.
            Assert.Contains("(No metrics captured.)" + Environment.NewLine + "Status: SUCCESS", html);
        }

        [Fact]
        public void DisplayOfAMissingFileSaysSo()
        {
            // Formatting a file that does not exist ends with a note instead of failing.
            Assert.EndsWith("(No file selected or file missing.)" + Environment.NewLine,
                ExportLog.FormatLogFileForDisplay(Path.Combine(ExportLog.LogDirectory, "export_none.txt")));
        }
    }
}
