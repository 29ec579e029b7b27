/*
 * Holds the naming rules shared across renaming: how paths and names compare, the length limit for
 * one name, and the check that rejects forbidden or control characters in a name. Because the
 * comparer ignores case, names that differ only in case count as the same.
 */
namespace RenameFine.Core;

/// <summary>名前の変更全体で使う決まりごと。</summary>
public static class RenameConstants
{
    public static class PathRules
    {
        /// <summary>パスと名前の比べ方。Windows と同じく大文字と小文字を区別しない。</summary>
        public static StringComparer NameComparer { get; } = StringComparer.OrdinalIgnoreCase;

        /// <summary>1 つの名前に使える文字数の上限。</summary>
        public const int MaxNameLength = 255;

        /// <summary>名前に使えない文字 (制御文字は別に調べる)。</summary>
        private static readonly char[] InvalidNameChars = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

        /// <summary>名前に使えない文字か制御文字が入っているか。</summary>
        internal static bool HasInvalidChars(string name) =>
            name.Any(c => char.IsControl(c) || InvalidNameChars.Contains(c));
    }
}
