/*
 * Matches backup paths against glob patterns by translating each glob into an anchored regular
 * expression, which is compiled once and cached per pattern and case mode. Backslashes in paths
 * and patterns become forward slashes before matching. IsExcluded tests a whole relative path and
 * also lets slash-free patterns match any single path segment. ShouldPruneDirectory tests one
 * directory name against only the slash-free patterns.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace CybeVo.Core.Matching;

public static class GlobMatcher
{
    private static readonly ConcurrentDictionary<string, Regex> Cache = new();

    public static bool IsMatch(string glob, string text, bool ignoreCase = true)
    {
        if (glob is null)
        {
            throw new ArgumentNullException(nameof(glob));
        }

        if (text is null)
        {
            throw new ArgumentNullException(nameof(text));
        }

        var normalized = Normalize(text);
        // The i: or s: prefix keeps the case-insensitive and case-sensitive compilations of the
        // same glob apart in the shared cache.
        var key = (ignoreCase ? "i:" : "s:") + glob;
        var regex = Cache.GetOrAdd(key, _ => Compile(glob, ignoreCase));
        return regex.IsMatch(normalized);
    }

    public static bool IsExcluded(string relativePath, IReadOnlyList<string> patterns, bool ignoreCase = true)
    {
        if (patterns is null || patterns.Count == 0)
        {
            return false;
        }

        // Leading and trailing slashes are dropped from both path and pattern, so /bin/ and bin
        // behave alike, and an empty path is never excluded.
        var trimmed = Normalize(relativePath).Trim('/');
        if (trimmed.Length == 0)
        {
            return false;
        }

        string[]? segments = null;
        foreach (var raw in patterns)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var pattern = Normalize(raw).Trim().Trim('/');
            if (pattern.Length == 0)
            {
                continue;
            }

            if (IsMatch(pattern, trimmed, ignoreCase))
            {
                return true;
            }

            // A pattern containing a slash must match the whole path. One without a slash is also
            // tried against each segment, so bin excludes src/bin/app.dll, and the split is done
            // once per call and reused across patterns.
            if (pattern.Contains('/'))
            {
                continue;
            }

            segments ??= trimmed.Split('/', StringSplitOptions.None);
            foreach (var segment in segments)
            {
                if (IsMatch(pattern, segment, ignoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public static bool ShouldPruneDirectory(string? directoryName, IReadOnlyList<string> patterns, bool ignoreCase = true)
    {
        if (patterns is null || patterns.Count == 0 || string.IsNullOrEmpty(directoryName))
        {
            return false;
        }

        foreach (var raw in patterns)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var pattern = Normalize(raw).Trim().Trim('/');
            if (pattern.Length == 0 || pattern.Contains('/'))
            {
                continue;
            }

            if (IsMatch(pattern, directoryName, ignoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string Normalize(string s) => s.Replace('\\', '/');

    private static Regex Compile(string glob, bool ignoreCase)
    {
        var pattern = Normalize(glob);
        var sb = new StringBuilder("^");

        for (var i = 0; i < pattern.Length; i++)
        {
            var c = pattern[i];

            switch (c)
            {
                case '*':
                    if (i + 1 < pattern.Length && pattern[i + 1] == '*')
                    {
                        i++;
                        if (i + 1 < pattern.Length && pattern[i + 1] == '/')
                        {
                            i++;
                            sb.Append("(?:.*/)?");
                        }
                        else
                        {
                            sb.Append(".*");
                        }
                    }
                    else
                    {
                        sb.Append("[^/]*");
                    }

                    break;

                case '?':
                    sb.Append("[^/]");
                    break;

                default:
                    // Everything except letters, digits, slash, underscore and hyphen is escaped,
                    // so dots and brackets in a glob are taken literally.
                    if (!char.IsLetterOrDigit(c) && c != '/' && c != '_' && c != '-')
                    {
                        sb.Append('\\');
                    }

                    sb.Append(c);
                    break;
            }
        }

        sb.Append('$');

        var options = RegexOptions.Singleline | RegexOptions.CultureInvariant;
        if (ignoreCase)
        {
            options |= RegexOptions.IgnoreCase;
        }

        return new Regex(sb.ToString(), options);
    }
}
