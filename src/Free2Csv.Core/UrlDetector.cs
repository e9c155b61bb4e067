using System.Text.RegularExpressions;

namespace Free2Csv.Core;

/// <summary>A non-overlapping character range containing an absolute UI activation URI.</summary>
public sealed record UrlSpan(int StartIndex, int Length, Uri Uri);

/// <summary>Detects explicit HTTP and www-prefixed domain URLs for read-only activation.</summary>
public static partial class UrlDetector
{
    private static readonly char[] SentencePunctuation = ['.', ',', ';', ':', '!', '?'];

    public static IReadOnlyList<UrlSpan> Detect(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return Array.Empty<UrlSpan>();

        List<UrlSpan> spans = [];
        foreach (Match match in HttpUrlRegex().Matches(text))
        {
            string value = TrimTrailingPunctuation(match.Value);
            string candidate = value.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                ? "https://" + value
                : value;
            if (value.Length > 0 && Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                spans.Add(new UrlSpan(match.Index, value.Length, uri));
        }

        return spans.AsReadOnly();
    }

    private static string TrimTrailingPunctuation(string candidate)
    {
        candidate = candidate.TrimEnd(SentencePunctuation);
        while (candidate.Length > 0)
        {
            char closing = candidate[^1];
            char opening = closing switch
            {
                ')' => '(',
                ']' => '[',
                '}' => '{',
                _ => '\0'
            };
            // A closing bracket is dropped only while it outnumbers its opener, then sentence
            // punctuation is trimmed again: "x.org/a_(b))." loses the dot and one parenthesis,
            // keeping "x.org/a_(b)".
            if (opening == '\0' || candidate.Count(character => character == closing) <= candidate.Count(character => character == opening))
                break;
            candidate = candidate[..^1].TrimEnd(SentencePunctuation);
        }

        return candidate;
    }

    [GeneratedRegex(@"\b(?:https?://|www\.)[^\s<>""']+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HttpUrlRegex();
}
