using Xunit;

namespace TgzToPstConvertor.Tests
{
    public class EmlMimeBodyExtractorTests
    {
        [Theory]
        // html is preferred over plain in a multipart mail
        [InlineData("Content-Type: multipart/alternative; boundary=b\n\n--b\nContent-Type: text/plain\n\nplain\n--b\n" +
                    "Content-Type: text/html\n\n<p>html</p>\n--b--\n", "<p>html</p>", true)]
        // a base64 part in a named charset
        [InlineData("Content-Type: text/plain; charset=iso-8859-1\nContent-Transfer-Encoding: base64\n\nQ2Fm6Q==\n", "Caf\u00e9", false)]
        // quoted-printable with a soft line break
        [InlineData("Content-Type: text/plain; charset=utf-8\nContent-Transfer-Encoding: quoted-printable\n\nsoft=\nbreak caf=C3=A9 =3D\n",
                    "softbreak caf\u00e9 =", false)]
        // a dump that starts mid-message
        [InlineData("end of an earlier part\n--b\nContent-Type: text/html\n\n<p>x</p>\n--b--\n", "<p>x</p>", true)]
        // no text part
        [InlineData("Content-Type: image/png\nContent-Transfer-Encoding: base64\n\niVBORw0=\n", null, false)]
        public void TakesThePreferredTextPartAndDecodesIt(string rawMime, string expectedBody, bool expectedHtml)
        {
            string body;
            bool isHtml;
            Assert.Equal(expectedBody != null, EmlMimeBodyExtractor.TryGetPreferredBodyFromRawText(rawMime, out body, out isHtml, null));
            Assert.Equal(expectedBody, body == null ? null : body.TrimEnd());
            Assert.Equal(expectedHtml, isHtml);
        }
    }
}
