using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TgzToPstConvertor
{
    /// <summary>
    /// The project's own MIME fallback, used when the mail library hands back a raw MIME dump or
    /// no body at all: takes the text/html part, else the text/plain part, and decodes its
    /// transfer encoding with its charset.
    /// </summary>
    internal static class EmlMimeBodyExtractor
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        public static bool TryGetPreferredBody(string emlPath, out string body, out bool isHtml, Encoding fallbackEncoding)
        {
            // Latin-1 keeps one char per byte, so an 8bit part is decoded with its own charset later.
            return TryGetPreferredBodyFromRawText(Latin1.GetString(File.ReadAllBytes(emlPath)), out body, out isHtml, fallbackEncoding);
        }

        public static bool TryGetPreferredBodyFromRawText(string rawMime, out string body, out bool isHtml, Encoding fallbackEncoding)
        {
            body = null;
            isHtml = false;
            if (string.IsNullOrEmpty(rawMime))
                return false;

            string[] lines = rawMime.Replace("\r\n", "\n").Split('\n');
            // Parts are found by their own header lines, so a dump that starts mid-message works
            // as well as a whole one; the html part wins over the plain one.
            foreach (string type in new[] { "html", "plain" })
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    if (!Regex.IsMatch(lines[i], @"^Content-Type:\s*text/" + type + @"\b", RegexOptions.IgnoreCase))
                        continue;
                    int start = i;
                    while (start > 0 && lines[start - 1].Length > 0 && !lines[start - 1].StartsWith("--", StringComparison.Ordinal))
                        start--;
                    int end = i;
                    while (end < lines.Length && lines[end].Length > 0)
                        end++;
                    string headers = string.Join("\n", lines, start, end - start);
                    if (Regex.IsMatch(headers, @"^Content-Disposition:\s*attachment", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                        continue;

                    // The boundary line just above the part's headers also ends the part.
                    string boundary = start > 0 && lines[start - 1].StartsWith("--", StringComparison.Ordinal)
                        ? lines[start - 1].TrimEnd() : null;
                    var partLines = new List<string>();
                    for (int j = end + 1; j < lines.Length; j++)
                    {
                        string l = lines[j].TrimEnd();
                        if (boundary != null && (l == boundary || l == boundary + "--"))
                            break;
                        partLines.Add(lines[j]);
                    }

                    string decoded;
                    try { decoded = DecodePart(string.Join("\n", partLines.ToArray()), headers, fallbackEncoding); }
                    catch (FormatException) { continue; }
                    if (string.IsNullOrWhiteSpace(decoded))
                        continue;
                    body = decoded;
                    isHtml = type == "html";
                    return true;
                }
            }
            return false;
        }

        private static string DecodePart(string text, string headers, Encoding fallbackEncoding)
        {
            Encoding enc = GetEncoding(FirstGroup(headers, @"charset\s*=\s*""?([^"";\s]+)"), fallbackEncoding);
            string transfer = (FirstGroup(headers, @"Content-Transfer-Encoding:\s*([\w-]+)") ?? "").ToLowerInvariant();
            if (transfer == "base64")
                return enc.GetString(Convert.FromBase64String(Regex.Replace(text, @"\s", "")));
            if (transfer == "quoted-printable")
                return DecodeQuotedPrintable(text, enc);
            // 7bit / 8bit: text read from a file holds one char per byte; text with wider chars
            // was decoded already and is kept as it is.
            foreach (char c in text)
                if (c > '\u00ff')
                    return text;
            return enc.GetString(Latin1.GetBytes(text));
        }

        public static bool LooksLikeQuotedPrintableEncodedHtml(string text)
        {
            if (string.IsNullOrEmpty(text)
                || !Regex.IsMatch(text, @"</?[a-z][a-z0-9]*[\s>/]|<!doctype", RegexOptions.IgnoreCase))
                return false;
            return text.IndexOf("=3D", StringComparison.Ordinal) >= 0 || Regex.IsMatch(text, @"=\r?\n");
        }

        public static string TrySniffCharsetFromRawMime(string text)
        {
            // In quoted-printable text the '=' after charset is written "=3D".
            return string.IsNullOrEmpty(text) ? null : FirstGroup(text, @"charset\s*=\s*(?:3D)?[""']?([\w.:-]+)");
        }

        public static string DecodeQuotedPrintableForPreview(string text, string charset)
        {
            return string.IsNullOrEmpty(text) ? text : DecodeQuotedPrintable(text, GetEncoding(charset, null));
        }

        private static string DecodeQuotedPrintable(string text, Encoding enc)
        {
            // Soft line breaks are dropped; each =XX is one byte, and the text between escapes is
            // turned back into bytes with the same charset before the whole is decoded.
            text = Regex.Replace(text, @"=[ \t]*\r?\n", "");
            var bytes = new List<byte>();
            int run = 0;
            for (int i = 0; i <= text.Length; i++)
            {
                bool escape = i + 2 < text.Length && text[i] == '=' && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]);
                if (i < text.Length && !escape)
                    continue;
                bytes.AddRange(enc.GetBytes(text.Substring(run, i - run)));
                if (escape)
                {
                    bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                    i += 2;
                }
                run = i + 1;
            }
            return enc.GetString(bytes.ToArray());
        }

        private static Encoding GetEncoding(string charset, Encoding fallbackEncoding)
        {
            if (!string.IsNullOrEmpty(charset))
                try { return Encoding.GetEncoding(charset); } catch { }
            return fallbackEncoding ?? Encoding.UTF8;
        }

        private static string FirstGroup(string text, string pattern)
        {
            Match m = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}
