/*
 * Runs a command-line export of a folder tree of .eml files to one HTML file per mail, or prints
 * or clears the session logs. Main checks the arguments and then calls ExportHtml. ExportHtml
 * fills the static options and folder list, opens an ExportLog session, loads and saves each mail,
 * and counts every result in an ExportSessionMetrics. It then closes the session with a summary
 * line. A failing mail is logged and counted, and the run goes on to the next mail.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Aspose.Email;

namespace TgzToPstConvertor
{
    internal static class Program
    {
        public static ConvertExportOptions ExportOptions;
        /// <summary>One <see cref="FolderInfoClass"/> per folder of the export that holds .eml files.</summary>
        public static ArrayList arrSelectedFolders = new ArrayList();
        public static string MBoxType;
        /// <summary>Demo mode: this build has no activation, so it stays on and caps each folder.</summary>
        public static bool isDemo = true;
        private const int DemoCapPerFolder = 25;

        [STAThread]
        internal static int Main(string[] args)
        {
            // --show-log and --clear-logs work only as the sole argument; given with paths, they
            // count as unknown flags and lead to the usage error below.
            if (args.Length == 1 && args[0] == "--show-log")
            {
                Console.Write(ExportLog.GetCombinedViewForUI());
                return 0;
            }
            if (args.Length == 1 && args[0] == "--clear-logs")
            {
                ExportLog.PromptAndClearAllSessionLogFiles(null);
                return 0;
            }

            // Any argument starting with -- is a flag and the rest are paths: IN OUT --styled
            // passes the check, while IN OUT --foo or a third path returns 1.
            string[] paths = args.Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToArray();
            if (paths.Length != 2 || args.Except(paths).Any(a => a != "--headers" && a != "--styled"))
            {
                Console.Error.WriteLine("Usage: TgzToPstConvertor.exe IN OUT [--headers] [--styled] | --show-log | --clear-logs");
                return 1;
            }
            // Only the input is checked here; the output folders are created for each mail inside
            // the export loop.
            if (!Directory.Exists(paths[0]))
            {
                Console.Error.WriteLine("Input folder not found: " + paths[0]);
                return 1;
            }
            ExportHtml(paths[0], paths[1], args.Contains("--headers"), args.Contains("--styled"));
            return 0;
        }

        /// <summary>Exports every .eml under <paramref name="input"/> to OUT/&lt;folder&gt;/&lt;name&gt;.html in one log session.</summary>
        private static void ExportHtml(string input, string output, bool includeHeaders, bool styledLayout)
        {
            // Stored in the static field before the session begins; the save call below reads the
            // two HTML flags back from it.
            ExportOptions = new ConvertExportOptions
            {
                HtmlIncludeHeaders = includeHeaders,
                HtmlStyledLayout = styledLayout,
                NamingKeepSourceFileName = true,
                NamingAutoIncrement = false,
                ExcludeDeletedItems = false
            };
            string root = Path.GetFullPath(input);
            char sep = Path.DirectorySeparatorChar;
            arrSelectedFolders.Clear();
            // The root itself is included, so mails lying directly under IN form a folder with the
            // empty name; folders without .eml files are dropped, and the ordinal sort fixes the
            // order of the export.
            foreach (string dir in new[] { root }.Concat(Directory.GetDirectories(root, "*", SearchOption.AllDirectories))
                .Where(d => Directory.EnumerateFiles(d, "*.eml").Any()).OrderBy(d => d, StringComparer.Ordinal))
            {
                // Names are relative to the root: for root C:\in and folder C:\in\Inbox\Sub, the
                // name is Inbox\Sub and the parent is Inbox; a top-level folder has an empty
                // parent.
                string name = dir.Substring(root.Length).TrimStart(sep);
                arrSelectedFolders.Add(new FolderInfoClass
                {
                    FolderName = name,
                    Parent = name.IndexOf(sep) >= 0 ? name.Substring(0, name.LastIndexOf(sep)) : string.Empty
                });
            }

            // Counts only folders that hold mail, because empty folders were filtered out above.
            var metrics = new ExportSessionMetrics { TotalFoldersSelected = arrSelectedFolders.Count };
            ExportLog.BeginSession("html", output, input);
            foreach (FolderInfoClass folder in arrSelectedFolders)
            {
                // The ordinal sort decides which files the demo cap keeps: of m00 to m25, it keeps
                // m00 to m24.
                string[] files = Directory.GetFiles(Path.Combine(root, folder.FolderName), "*.eml")
                    .OrderBy(f => f, StringComparer.Ordinal).ToArray();
                // isDemo starts true, so by default every folder with more than 25 mails is cut
                // down; with 26 files the warning reads 25 of 26 mails, 1 left out.
                if (isDemo && files.Length > DemoCapPerFolder)
                {
                    ExportLog.Warn("Demo mode: folder '" + folder.FolderName + "' exports " + DemoCapPerFolder + " of " +
                                   files.Length + " mails; " + (files.Length - DemoCapPerFolder) + " left out.");
                    files = files.Take(DemoCapPerFolder).ToArray();
                }
                foreach (string file in files)
                {
                    metrics.MailItemsSeen++;
                    try
                    {
                        // The output keeps the folder path and base name, so Inbox/a.eml becomes
                        // OUT/Inbox/a.html. The source path is passed on so the saver can read the
                        // raw file again when the loaded body is a MIME dump.
                        string outFile = Path.Combine(output, folder.FolderName, Path.GetFileNameWithoutExtension(file) + ".html");
                        Directory.CreateDirectory(Path.GetDirectoryName(outFile));
                        MailHtmlFileExport.Save(MailMessage.Load(file), outFile, ExportOptions.HtmlIncludeHeaders,
                            ExportOptions.HtmlStyledLayout, file);
                        metrics.MailExported++;
                    }
                    catch (Exception ex)
                    {
                        // Each failure is counted by kind and logged; the next mail goes on.
                        if (ex is IOException) metrics.MailFailedIo++;
                        else if (ex is UnauthorizedAccessException) metrics.MailFailedUnauthorized++;
                        else if (ex is OutOfMemoryException) metrics.MailFailedMemory++;
                        else metrics.MailFailedOther++;
                        ExportLog.Error(file, ex);
                    }
                }
            }

            string summary = metrics.MailExported + " of " + metrics.MailItemsSeen + " mails exported to HTML";
            // Success depends only on failures, so mails cut by the demo cap do not change the
            // status; one failed mail makes it FAILED OR PARTIAL.
            ExportLog.EndSession(metrics.MailFailedTotal == 0, summary, metrics);
            Console.WriteLine(summary + ", " + metrics.MailFailedTotal + " failed. Log: " + ExportLog.CurrentSessionFilePath);
        }
    }
}
