/*
 * Checks MailHtmlFileExport.Save by saving a MailMessage to a temp file and reading the text back.
 * The tests cover each combination of the header and styled options on a bare fragment and on a
 * full document, the encoding of plain text, the raw MIME dump fallback and quoted-printable HTML.
 */
using System.IO;
using Aspose.Email;
using Xunit;

namespace TgzToPstConvertor.Tests
{
    public class MailHtmlFileExportTests
    {
        /// <summary>
        /// A multipart dump with CRLF line ends that is put into Body to set off the MIME fallback;
        /// its only text part is plain.
        /// </summary>
        private const string Dump = "MIME-Version: 1.0\r\nContent-Type: multipart/alternative; boundary=\"b\"\r\n\r\n" +
                                    "--b\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nfrom the dump\r\n--b--\r\n";

        private static string Save(MailMessage m, bool includeHeaders, bool styledLayout, string sourceEmlPath = null)
        {
            // Save writes over an existing empty temp file, so the text read back is exactly what
            // Save produced.
            string file = Path.GetTempFileName();
            MailHtmlFileExport.Save(m, file, includeHeaders, styledLayout, sourceEmlPath);
            return File.ReadAllText(file);
        }

        private static MailMessage Html(string body)
        {
            return new MailMessage { Subject = "Hi", HtmlBody = body };
        }

        [Fact]
        public void NeitherOptionWritesTheBodyAsIs()
        {
            // With neither option, the HTML body is written unchanged, with no document built
            // around it.
            Assert.Equal("<p>x</p>", Save(Html("<p>x</p>"), false, false));
        }

        [Fact]
        public void HeaderRowsWrapAFragmentAndFollowTheBodyTagOfADocument()
        {
            // A fragment with no html tag gets a new UTF-8 document, with the header rows ahead of
            // a mail-body div. In a full document, the header block goes right after the body
            // start tag and the rest is kept.
            string fragment = Save(Html("<p>x</p>"), true, false);
            Assert.StartsWith("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/></head><body><div class=\"email-headers\"", fragment);
            Assert.Contains("<div><strong>Subject:</strong> Hi</div>", fragment);
            Assert.EndsWith("</div><div class=\"mail-body\"><p>x</p></div></body></html>", fragment);
            string document = Save(Html("<html><body class=\"b\"><p>x</p></body></html>"), true, false);
            Assert.StartsWith("<html><body class=\"b\"><div class=\"email-headers\"", document);
            Assert.EndsWith("</div><p>x</p></body></html>", document);
        }

        [Fact]
        public void StyledDocumentGetsTheStyleInItsHeadAndTheCardInsidePageWrap()
        {
            // Styled mode appends the style sheet at the end of the existing head. Right after
            // body, a page-wrap div opens that holds the header card and then the original
            // content.
            string document = Save(Html("<html><head><title>t</title></head><body><p>x</p></body></html>"), true, true);
            Assert.StartsWith("<html><head><title>t</title><style type=\"text/css\">", document);
            Assert.Contains("</style></head><body><div class=\"page-wrap\"><div class=\"email-header-card\">", document);
            Assert.EndsWith("</div></div></div><p>x</p></div></body></html>", document);
        }

        [Fact]
        public void StyledFragmentIsBuiltIntoADocument()
        {
            // Styling without headers still builds a document around a fragment, with mail-body
            // inside page-wrap and no header card.
            string document = Save(Html("<p>x</p>"), false, true);
            Assert.StartsWith("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><style type=\"text/css\">", document);
            Assert.EndsWith("</style></head><body><div class=\"page-wrap\"><div class=\"mail-body\"><p>x</p></div></div></body></html>", document);
        }

        [Fact]
        public void PlainTextIsEncodedInsidePre()
        {
            // Plain text is HTML-encoded, so & and < turn into entities, while newlines stay as
            // they are inside the pre-wrap block.
            Assert.Equal("<pre style=\"white-space:pre-wrap;font-family:Segoe UI,Arial,sans-serif;font-size:14px;\">a &amp; b\nc</pre>",
                Save(new MailMessage { Body = "a & b\nc" }, false, false));
            Assert.EndsWith(">Paul &lt;paul@example.com&gt;\nBruce &lt;bruce@example.com&gt;</pre>",
                Save(new MailMessage { Body = "Paul <paul@example.com>\nBruce <bruce@example.com>" }, false, false));
        }

        [Fact]
        public void ARawMimeDumpIsReadFromTheSourceFileElseFromItsText()
        {
            // Given a source path, the saver reads the dump again from that file and its html part
            // wins, giving bare HTML. Without a path, the dump in Body is parsed and its plain
            // part ends up in a pre.
            string eml = Path.GetTempFileName();
            File.WriteAllText(eml, Dump.Replace("text/plain", "text/html").Replace("from the dump", "<p>from the file</p>"));
            Assert.Equal("<p>from the file</p>", Save(new MailMessage { Body = Dump }, false, false, eml));
            Assert.EndsWith(">from the dump</pre>", Save(new MailMessage { Body = Dump }, false, false));
        }

        [Fact]
        public void QuotedPrintableHtmlIsDecoded()
        {
            // =3D decodes to = and =C3=A9 to the two UTF-8 bytes of é.
            Assert.Equal("<div style=\"color:red\">Caf\u00e9</div>", Save(Html("<div style=3D\"color:red\">Caf=C3=A9</div>"), false, false));
        }
    }
}
