/*
 * Tests URL detection in cell text: http and www links are found with their spans, trailing
 * punctuation and unbalanced closing brackets are trimmed, and other schemes are ignored.
 */
using Free2Csv.Core;

namespace Free2Csv.Core.Tests;

public sealed class UrlDetectorTests
{
    [Fact]
    public void Detect_LinksHttpAndWwwUrls()
    {
        const string text = "See http://a.example/x and www.b.example now";

        IReadOnlyList<UrlSpan> spans = UrlDetector.Detect(text);

        Assert.Collection(
            spans,
            span =>
            {
                Assert.Equal("http://a.example/x", text.Substring(span.StartIndex, span.Length));
                // A link written with its scheme keeps the URI exactly as written.
                Assert.Equal("http://a.example/x", span.Uri.AbsoluteUri);
            },
            span =>
            {
                Assert.Equal("www.b.example", text.Substring(span.StartIndex, span.Length));
                // A bare www link gets an https scheme and a trailing slash in its URI, while its
                // span still covers only the text as written.
                Assert.Equal("https://www.b.example/", span.Uri.AbsoluteUri);
            });
    }

    /// <summary>
    /// A trailing '.', ')' or '!' is dropped. In the third case, the first ')' closes the "(b"
    /// inside the URL and is kept, while the outer ')' and the '.' are cut.
    /// </summary>
    [Theory]
    [InlineData("Read https://a.example/page.", "https://a.example/page")]
    [InlineData("(see https://a.example/x)!", "https://a.example/x")]
    [InlineData("(see https://a.example/a_(b)).", "https://a.example/a_(b)")]
    public void Detect_TrimsSentencePunctuationAndUnbalancedClosingBrackets(string text, string linked)
    {
        UrlSpan span = Assert.Single(UrlDetector.Detect(text));

        Assert.Equal(linked, text.Substring(span.StartIndex, span.Length));
    }

    [Fact]
    public void Detect_DoesNotLinkOtherSchemes()
    {
        // Neither ftp nor mailto text produces any link.
        Assert.Empty(UrlDetector.Detect("ftp://files.example/a or mailto:someone@example.com"));
    }
}
