/*
 * Writes a MailMessage to a UTF-8 HTML file in one of three layouts: the body alone, the body
 * under a plain header block, or a styled page with injected CSS and a header card. GetBodyHtml
 * first settles the body text. It reads the message's own body properties, falls back to MIME
 * extraction from the source .eml file or the raw text, decodes quoted-printable content, and
 * wraps anything that is not HTML in an encoded pre block. Save then either splices headers and
 * styles into an existing HTML document or builds a new document shell around the body. Every
 * splice is a case-insensitive string search for head and body tags rather than an HTML parse, and
 * all members are static with no shared state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Aspose.Email;

namespace TgzToPstConvertor
{
    internal static class MailHtmlFileExport
    {
        /// <summary>
        /// A null message returns before any file is opened, so no file is created. Otherwise the
        /// target file is always overwritten, never appended to.
        /// </summary>
        public static void Save(MailMessage mailMessage, string fileName, bool includeHeaders, bool styledLayout, string sourceEmlPath)
        {
            if (mailMessage == null)
                return;

            string bodyHtml = GetBodyHtml(mailMessage, sourceEmlPath);
            string content;

            // With both flags off, the body is written exactly as GetBodyHtml returned it. That
            // can be a bare fragment or a pre block with no html or head element.
            if (!styledLayout && !includeHeaders)
                content = bodyHtml ?? string.Empty;
            else
            {
                string header;

                if (!styledLayout && includeHeaders)
                {
                    header = BuildHeaderHtmlPlain(mailMessage);
                    content = MergeBodyWithHeaders(bodyHtml, header);
                }
                else
                {
                    // The one style element built here feeds both branches below, so a full
                    // document and a freshly built shell get the same stylesheet.
                    string css = "<style type=\"text/css\">" + GetStyledCss() + "</style>";
                    header = includeHeaders ? BuildHeaderHtmlStyled(mailMessage) : null;
                    // Only a leading DOCTYPE or html tag counts as a full document. A body that
                    // starts with a div goes to the else branch and gets a new shell, even if it
                    // contains its own body tag.
                    bool isHtmlDoc = LooksLikeFullHtmlDocument(bodyHtml);

                    if (isHtmlDoc)
                    {
                        // The order matters: the style goes into head first, then the body's inner
                        // content is wrapped in page-wrap, and only then is the header placed
                        // right after the page-wrap tag that the wrap step just created. If
                        // wrapping finds no body pair, the header insert falls back to placing it
                        // just after the body open tag.
                        content = InsertStyleBeforeCloseHead(bodyHtml, css);
                        content = WrapBodyInnerInStyledPageWrap(content);
                        if (!string.IsNullOrEmpty(header))
                            content = InsertAfterStyledPageWrapOpen(content, header);
                    }
                    else
                    {
                        // The new shell nests the header card and a mail-body div inside
                        // page-wrap, so the page-wrap, header card and mail-body rules in
                        // GetStyledCss all apply.
                        content = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"/>" + css + "</head><body><div class=\"page-wrap\">";

                        if (!string.IsNullOrEmpty(header))
                            content += header;

                        content += "<div class=\"mail-body\">" + (bodyHtml ?? string.Empty) + "</div></div></body></html>";
                    }
                }
            }

            // Encoding.UTF8 makes StreamWriter emit a byte order mark ahead of the HTML.
            using (StreamWriter sw = new StreamWriter(fileName, false, Encoding.UTF8))
            {
                sw.Write(content ?? string.Empty);
            }
        }

        /// <summary>
        /// An empty header leaves the body untouched. A full document gets the header spliced in
        /// after its body open tag. A fragment is placed in a minimal document after the header,
        /// inside a mail-body div that carries no styles in this layout.
        /// </summary>
        private static string MergeBodyWithHeaders(string body, string headerHtml)
        {
            if (string.IsNullOrEmpty(headerHtml))
                return body ?? string.Empty;

            if (LooksLikeFullHtmlDocument(body))
                return InsertAfterBodyOpen(body, headerHtml);

            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"/></head><body>" +
                headerHtml + "<div class=\"mail-body\">" + (body ?? string.Empty) + "</div></body></html>";
        }

        /// <summary>
        /// The class names here match the markup built elsewhere in this class: page-wrap from Save
        /// and WrapBodyInnerInStyledPageWrap, the card and hdr-row classes from
        /// BuildHeaderHtmlStyled, and mail-body from the shell. The plain header block uses inline
        /// styles and does not depend on this sheet.
        /// </summary>
        private static string GetStyledCss()
        {
            return
                "html{height:100%;}" +
                "body{margin:0;min-height:100%;padding:28px 16px;background:#d8dbe0;box-sizing:border-box;font-family:Segoe UI,Roboto,Arial,sans-serif;color:#202124;}" +
                ".page-wrap{max-width:1000px;width:100%;margin:0 auto;background:#fff;border-radius:10px;box-shadow:0 4px 24px rgba(0,0,0,.1);padding:28px 32px 36px;box-sizing:border-box;}" +
                ".email-header-card{background:#f8f9fa;border-radius:8px;padding:16px 20px;margin:0 0 20px;border:1px solid #e8eaed;}" +
                ".email-header-card h1{margin:0 0 12px;font-size:1.1rem;font-weight:600;color:#1a73e8;}" +
                ".hdr-row{display:flex;gap:10px;padding:6px 0;border-bottom:1px solid #e8eaed;font-size:13px;line-height:1.45;}" +
                ".hdr-row:last-child{border-bottom:none;}" +
                ".hdr-lbl{flex:0 0 88px;color:#5f6368;font-weight:600;}" +
                ".hdr-val{flex:1;word-break:break-word;}" +
                ".mail-body{background:transparent;padding:4px 0 0;min-height:80px;font-size:14px;line-height:1.55;}" +
                ".mail-body table{max-width:100%;}" +
                "pre{white-space:pre-wrap;word-wrap:break-word;font-family:Consolas,Segoe UI,sans-serif;font-size:13px;}";
        }

        /// <summary>
        /// Wraps everything between the first body open tag and the last closing body tag. For
        /// "&lt;html&gt;&lt;body x&gt;hi&lt;/body&gt;&lt;/html&gt;", the open tag ends at index 13
        /// and the close starts at 16, so inner is "hi" and the result is "&lt;html&gt;&lt;body
        /// x&gt;&lt;div class="page-wrap"&gt;hi&lt;/div&gt;&lt;/body&gt;&lt;/html&gt;". Any missing
        /// tag, or a close before the open tag ends, returns the input unchanged.
        /// </summary>
        private static string WrapBodyInnerInStyledPageWrap(string html)
        {
            if (string.IsNullOrEmpty(html))
                return html;

            int openBody = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
            if (openBody < 0)
                return html;

            int openBodyEnd = html.IndexOf('>', openBody);
            if (openBodyEnd < 0)
                return html;

            int closeBody = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            if (closeBody < 0 || closeBody <= openBodyEnd)
                return html;

            string inner = html.Substring(openBodyEnd + 1, closeBody - openBodyEnd - 1);

            return html.Substring(0, openBodyEnd + 1)
                + "<div class=\"page-wrap\">"
                + inner
                + "</div>"
                + html.Substring(closeBody);
        }

        /// <summary>
        /// Inserts after the first page-wrap opening tag found. When none exists, it places the
        /// text just after the body open tag instead.
        /// </summary>
        private static string InsertAfterStyledPageWrapOpen(string html, string insertion)
        {
            if (string.IsNullOrEmpty(insertion))
                return html;

            int marker = html.IndexOf("<div class=\"page-wrap\">", StringComparison.OrdinalIgnoreCase);
            if (marker < 0)
                return InsertAfterBodyOpen(html, insertion);

            int insertPos = marker + "<div class=\"page-wrap\">".Length;
            return html.Substring(0, insertPos) + insertion + html.Substring(insertPos);
        }

        /// <summary>
        /// Tries HtmlBody, then HtmlBodyText, then Body, moving on whenever a value is blank. An
        /// exception from any getter stops the chain and keeps whatever was read before it. The
        /// result is never null.
        /// </summary>
        private static string ReadBodyFromMailMessage(MailMessage mailMessage)
        {
            string raw = string.Empty;
            try
            {
                raw = mailMessage.HtmlBody;
                if (string.IsNullOrWhiteSpace(raw))
                    raw = mailMessage.HtmlBodyText;
                if (string.IsNullOrWhiteSpace(raw))
                    raw = mailMessage.Body;
            }
            catch
            {
            }

            return raw ?? string.Empty;
        }

        /// <summary>
        /// Strings under 64 characters never count as a MIME dump. Any single strong marker is
        /// enough, but the weaker transfer-encoding marker counts only together with a text content
        /// type and a "--" boundary-like sequence.
        /// </summary>
        private static bool LooksLikeRawMimeDump(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length < 64)
                return false;
            if (s.IndexOf("MIME-Version:", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (s.IndexOf("Content-Type: multipart/", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (s.IndexOf("Content-Transfer-Encoding:", StringComparison.OrdinalIgnoreCase) >= 0
                && s.IndexOf("Content-Type: text/", StringComparison.OrdinalIgnoreCase) >= 0
                && s.IndexOf("--", StringComparison.Ordinal) >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// DOCTYPE and html are checked only at the start of the text after trimming. The tag regex
        /// can match anywhere, so a single br tag inside mostly plain text makes the whole string
        /// count as HTML.
        /// </summary>
        private static bool LooksLikeHtmlPayload(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return false;
            string t = s.TrimStart();
            if (t.Length >= 9 && string.Compare(t, 0, "<!DOCTYPE", 0, 9, StringComparison.OrdinalIgnoreCase) == 0)
                return true;
            if (t.Length >= 5 && string.Compare(t, 0, "<html", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
                return true;
            // A tag name counts only when whitespace, "/" or ">" follows it, so plain text that
            // quotes an address such as "<paul@example.com>" is not taken for HTML.
            return Regex.IsMatch(t, @"<(div|p|br|table|body|span|head)[\s/>]", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The pipeline runs from message body, to optional MIME extraction, to quoted-printable
        /// repair, to the HTML-or-plain decision. flaggedUnambiguousHtml follows whichever source
        /// last replaced bodyText, so an extractor's isHtml answer overrides the sniffed one.
        /// </summary>
        private static string GetBodyHtml(MailMessage mailMessage, string sourceEmlPath)
        {
            string bodyText = ReadBodyFromMailMessage(mailMessage);
            bool flaggedUnambiguousHtml = LooksLikeHtmlPayload(bodyText);

            bool preferMime =
                LooksLikeRawMimeDump(bodyText)
                || (string.IsNullOrWhiteSpace(bodyText) && !string.IsNullOrEmpty(sourceEmlPath));

            // MIME extraction runs for a body that looks like a raw dump, or for a blank body when
            // a source path is given. The .eml file is tried first. Raw-text parsing is attempted
            // only when the text itself looks like MIME, and a failed or blank extraction keeps
            // the original text.
            if (preferMime)
            {
                string extracted;
                bool extractedIsHtml;
                if (!string.IsNullOrEmpty(sourceEmlPath)
                    && File.Exists(sourceEmlPath)
                    && EmlMimeBodyExtractor.TryGetPreferredBody(sourceEmlPath, out extracted, out extractedIsHtml, null)
                    && !string.IsNullOrWhiteSpace(extracted))
                {
                    bodyText = extracted;
                    flaggedUnambiguousHtml = extractedIsHtml;
                }
                else if (LooksLikeRawMimeDump(bodyText)
                    && EmlMimeBodyExtractor.TryGetPreferredBodyFromRawText(bodyText, out extracted, out extractedIsHtml, null)
                    && !string.IsNullOrWhiteSpace(extracted))
                {
                    bodyText = extracted;
                    flaggedUnambiguousHtml = extractedIsHtml;
                }
            }

            // Quoted-printable HTML is decoded using a charset sniffed from the same text, and the
            // HTML flag is recomputed from the decoded result.
            if (!string.IsNullOrEmpty(bodyText) && EmlMimeBodyExtractor.LooksLikeQuotedPrintableEncodedHtml(bodyText))
            {
                bodyText = EmlMimeBodyExtractor.DecodeQuotedPrintableForPreview(
                    bodyText, EmlMimeBodyExtractor.TrySniffCharsetFromRawMime(bodyText));
                flaggedUnambiguousHtml = LooksLikeHtmlPayload(bodyText);
            }

            // A second pass catches non-HTML text that still contains common quoted-printable
            // escape sequences. Text already recognised as HTML is left alone.
            if (!string.IsNullOrEmpty(bodyText)
                && (bodyText.IndexOf("=92", StringComparison.Ordinal) >= 0
                    || bodyText.IndexOf("=20", StringComparison.Ordinal) >= 0
                    || bodyText.IndexOf("=E2", StringComparison.Ordinal) >= 0)
                && !LooksLikeHtmlPayload(bodyText))
            {
                string dec = EmlMimeBodyExtractor.DecodeQuotedPrintableForPreview(
                    bodyText, EmlMimeBodyExtractor.TrySniffCharsetFromRawMime(bodyText));
                // Decoding replaces each three-character escape with shorter output, so a result
                // more than 4 characters longer than the input is rejected and the undecoded text
                // kept.
                if (!string.IsNullOrEmpty(dec) && dec.Length <= bodyText.Length + 4)
                {
                    bodyText = dec;
                    flaggedUnambiguousHtml = LooksLikeHtmlPayload(bodyText);
                }
            }

            if (string.IsNullOrEmpty(bodyText))
            {
                return string.Empty;
            }

            // Text counts as HTML if either the carried flag or a fresh sniff says so. Otherwise
            // it is HTML-encoded inside a pre element, so angle brackets and ampersands display
            // literally.
            if (!flaggedUnambiguousHtml && !LooksLikeHtmlPayload(bodyText))
            {
                return "<pre style=\"white-space:pre-wrap;font-family:Segoe UI,Arial,sans-serif;font-size:14px;\">"
                    + WebUtility.HtmlEncode(bodyText)
                    + "</pre>";
            }

            return bodyText;
        }

        /// <summary>
        /// Blank values produce no row at all. Both the label and the trimmed value are
        /// HTML-encoded.
        /// </summary>
        private static void AppendHeaderRowPlain(StringBuilder sb, string label, string val)
        {
            if (string.IsNullOrWhiteSpace(val))
                return;
            sb.Append("<div><strong>").Append(WebUtility.HtmlEncode(label)).Append("</strong> ")
                .Append(WebUtility.HtmlEncode(val.Trim())).Append("</div>");
        }

        private static void AppendHeaderRowStyled(StringBuilder sb, string label, string val)
        {
            if (string.IsNullOrWhiteSpace(val))
                return;
            sb.Append("<div class=\"hdr-row\"><span class=\"hdr-lbl\">").Append(WebUtility.HtmlEncode(label))
                .Append("</span><span class=\"hdr-val\">").Append(WebUtility.HtmlEncode(val.Trim())).Append("</span></div>");
        }

        /// <summary>
        /// Each field sits in its own try, so a getter or ToString that throws drops only that row.
        /// The Date row uses a fixed invariant-culture format, which never yields a blank string,
        /// so it appears unless formatting throws.
        /// </summary>
        private static string BuildHeaderHtmlPlain(MailMessage m)
        {
            StringBuilder header = new StringBuilder();
            header.Append("<div class=\"email-headers\" style=\"font-family:Segoe UI,Arial,sans-serif;font-size:12px;border-bottom:1px solid #ccc;padding-bottom:8px;margin-bottom:12px;\">");

            try { AppendHeaderRowPlain(header, "Subject:", m.Subject); } catch { }
            try { AppendHeaderRowPlain(header, "From:", m.From != null ? m.From.ToString() : null); } catch { }
            try { AppendHeaderRowPlain(header, "To:", m.To != null && m.To.Count > 0 ? m.To.ToString() : null); } catch { }
            try { AppendHeaderRowPlain(header, "CC:", m.CC != null && m.CC.Count > 0 ? m.CC.ToString() : null); } catch { }
            try { AppendHeaderRowPlain(header, "BCC:", m.Bcc != null && m.Bcc.Count > 0 ? m.Bcc.ToString() : null); } catch { }
            try { AppendHeaderRowPlain(header, "Date:", m.Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)); } catch { }

            header.Append("</div>");
            return header.ToString();
        }

        /// <summary>
        /// The Subject row is built inline with the same markup AppendHeaderRowStyled produces. The
        /// card heading is the fixed word "Message", whatever the message contains.
        /// </summary>
        private static string BuildHeaderHtmlStyled(MailMessage m)
        {
            StringBuilder header = new StringBuilder();
            header.Append("<div class=\"email-header-card\"><h1>Message</h1><div class=\"hdr-list\">");

            string sub = null;
            try { sub = m.Subject; } catch { }
            if (!string.IsNullOrWhiteSpace(sub))
                header.Append("<div class=\"hdr-row\"><span class=\"hdr-lbl\">Subject</span><span class=\"hdr-val\">")
                    .Append(WebUtility.HtmlEncode(sub.Trim())).Append("</span></div>");

            try { AppendHeaderRowStyled(header, "From", m.From != null ? m.From.ToString() : null); } catch { }
            try { AppendHeaderRowStyled(header, "To", m.To != null && m.To.Count > 0 ? m.To.ToString() : null); } catch { }
            try { AppendHeaderRowStyled(header, "CC", m.CC != null && m.CC.Count > 0 ? m.CC.ToString() : null); } catch { }
            try { AppendHeaderRowStyled(header, "BCC", m.Bcc != null && m.Bcc.Count > 0 ? m.Bcc.ToString() : null); } catch { }
            try { AppendHeaderRowStyled(header, "Date", m.Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)); } catch { }

            header.Append("</div></div>");
            return header.ToString();
        }

        /// <summary>
        /// Leading whitespace is ignored. A fragment that contains head or body tags but starts
        /// with neither prefix is not treated as a full document.
        /// </summary>
        private static bool LooksLikeFullHtmlDocument(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                return false;
            string t = html.TrimStart();
            return t.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith("<html", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// With no body tag, or no closing '&gt;' after it, the insertion is prepended to the whole
        /// string. Empty html returns only the insertion.
        /// </summary>
        private static string InsertAfterBodyOpen(string html, string insertion)
        {
            if (string.IsNullOrEmpty(html))
                return insertion;
            int i = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
            if (i < 0)
                return insertion + html;
            int close = html.IndexOf('>', i);
            if (close < 0)
                return insertion + html;
            return html.Substring(0, close + 1) + insertion + html.Substring(close + 1);
        }

        /// <summary>
        /// Tries three spots in turn: just before the closing head tag, just after the head open
        /// tag's '&gt;', and otherwise a new head element prepended to the entire string. In Save
        /// that last case places the head ahead of the DOCTYPE or html tag.
        /// </summary>
        private static string InsertStyleBeforeCloseHead(string html, string styleTag)
        {
            if (string.IsNullOrEmpty(html))
                return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"/>" + styleTag + "</head><body></body></html>";

            int closeHead = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
            if (closeHead >= 0)
                return html.Substring(0, closeHead) + styleTag + html.Substring(closeHead);

            int openHead = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
            if (openHead >= 0)
            {
                int tagEnd = html.IndexOf('>', openHead);
                if (tagEnd >= 0)
                    return html.Substring(0, tagEnd + 1) + styleTag + html.Substring(tagEnd + 1);
            }

            return "<head><meta charset=\"utf-8\"/>" + styleTag + "</head>" + html;
        }
    }
}
