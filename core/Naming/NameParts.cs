/*
 * Splits names at the extension and marks which part of a new name differs from the original.
 * NameDiff keeps the longest shared prefix and suffix as unchanged and treats everything between
 * them as one changed segment.
 */
namespace RenameFine.Core.Naming;

/// <summary>名前を拡張子より前と拡張子に分ける。</summary>
public static class NameParts
{
    /// <summary>
    /// 拡張子は最後の . から後ろ (".jpg")。フォルダ、. のない名前、先頭の . しかない名前 (".gitignore") は空。
    /// </summary>
    public static (string Stem, string Extension) Split(string name, bool isDirectory)
    {
        ArgumentNullException.ThrowIfNull(name);

        var dot = name.LastIndexOf('.');
        // dot <= 0 covers both a missing dot (-1) and a dot only at the start (0).
        if (isDirectory || dot <= 0)
        {
            return (name, string.Empty);
        }

        return (name[..dot], name[dot..]);
    }
}

/// <summary>新しい名前の一部と、元の名前から変わったかどうか。</summary>
public sealed record NameSegment(string Text, bool IsChanged);

/// <summary>新しい名前のどこが変わったかを分ける。</summary>
public static class NameDiff
{
    /// <summary>
    /// 新しい名前を順に並べた区切り。共通の先頭と末尾は変わらず、その間を変わった部分とする。
    /// </summary>
    public static IReadOnlyList<NameSegment> Split(string source, string newName)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(newName);

        if (string.Equals(source, newName, StringComparison.Ordinal))
        {
            return [new(newName, false)];
        }

        var shorter = Math.Min(source.Length, newName.Length);
        var head = 0;
        while (head < shorter && source[head] == newName[head])
        {
            head++;
        }

        var tail = 0;
        // The suffix scan stops at shorter - head, so it never overlaps the prefix. For "abc" to
        // "abXbc", head is 2 and tail is 1, giving "ab", changed "Xb", then "c".
        while (tail < shorter - head && source[^(tail + 1)] == newName[^(tail + 1)])
        {
            tail++;
        }

        var segments = new List<NameSegment>();
        if (head > 0)
        {
            segments.Add(new(newName[..head], false));
        }

        // When the new name only lost characters, nothing lies between the prefix and the suffix,
        // so no changed segment is added. For example, "abc" to "ac" gives "a" and "c".
        if (newName.Length - head - tail > 0)
        {
            segments.Add(new(newName[head..^tail], true));
        }

        if (tail > 0)
        {
            segments.Add(new(newName[^tail..], false));
        }

        return segments;
    }
}
