/*
 * Turns the listed items and the enabled steps into a preview plan without changing anything on
 * disk. Build compiles the replace patterns once and runs every enabled step in order over each
 * name. Judge then gives each new name a status: unchanged, invalid, too long, duplicated within
 * the list, or clashing with something already on disk. A bad regex or template marks every entry
 * InvalidSettings instead of throwing. The only disk access is existence checks on target paths.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RenameFine.Core.Model;
using RenameFine.Core.Naming;
using RenameFine.Core.Steps;

namespace RenameFine.Core.Engine;

/// <summary>
/// 一覧の項目に手順を順に当て、新しい名前と状態を決める (プレビュー)。
/// ファイルには触らず、重なりを調べるために読むだけ。
/// </summary>
public sealed class RenameEngine
{
    /// <summary>日時の変数に書式がないときの形。</summary>
    private const string DefaultDateFormat = "yyyyMMdd";

    /// <summary>
    /// Matches runs of letters and digits. CaseStep changes each run separately, so separators such
    /// as spaces, dots and dashes are left untouched.
    /// </summary>
    private static readonly Regex Words = new(@"[\p{L}\p{N}]+", RegexOptions.CultureInvariant);

    /// <summary>一覧の順に 1 項目 1 件の計画を作る。チェックを外した手順は飛ばす。</summary>
    public RenamePlan Build(IReadOnlyList<RenameItem> items, IReadOnlyList<RenameStep> steps)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(steps);

        var active = steps.Where(step => step.IsEnabled).ToList();
        string[] names;
        try
        {
            // Regex construction in PatternsOf and template expansion both happen inside this try.
            // A syntax error in either one therefore becomes a settings error for every item
            // rather than an exception.
            names = NewNames(items, active, PatternsOf(active));
        }
        catch (RegexParseException exception)
        {
            return SettingsError(items, $"置換の正規表現が正しくありません。{exception.Message}");
        }
        catch (FormatException exception)
        {
            return SettingsError(items, $"テンプレートが正しくありません。{exception.Message}");
        }

        return new RenamePlan(Judge(items, names));
    }

    /// <summary>設定の誤りは全項目に出し、名前は変えない。</summary>
    private static RenamePlan SettingsError(IReadOnlyList<RenameItem> items, string detail) =>
        new([.. items.Select(item => new RenamePlanEntry(
            item, item.SourceName, item.SourcePath, RenameItemStatus.InvalidSettings, detail))]);

    /// <summary>置換の手順ごとの正規表現。検索する文字が空の手順は何もしないので作らない。</summary>
    private static Dictionary<ReplaceStep, Regex> PatternsOf(IEnumerable<RenameStep> steps)
    {
        // Keyed by object identity, so each step instance gets its own regex whatever equality the
        // step type defines.
        var patterns = new Dictionary<ReplaceStep, Regex>(ReferenceEqualityComparer.Instance);
        foreach (var step in steps.OfType<ReplaceStep>().Where(step => step.Find.Length > 0))
        {
            var options = RegexOptions.CultureInvariant | (step.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
            // Without UseRegex the search text is escaped and matched literally.
            patterns[step] = new Regex(step.UseRegex ? step.Find : Regex.Escape(step.Find), options);
        }

        return patterns;
    }

    private static string[] NewNames(
        IReadOnlyList<RenameItem> items, IReadOnlyList<RenameStep> steps, Dictionary<ReplaceStep, Regex> patterns)
    {
        // フォルダごとの何番目か。番号をフォルダごとに数え直す手順が使う。
        var seen = new Dictionary<string, int>(RenameConstants.PathRules.NameComparer);
        var names = new string[items.Count];
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            var folder = Path.GetDirectoryName(item.SourcePath) ?? string.Empty;
            // inFolder is the item's zero-based position among the earlier items that share its
            // parent folder. For items a/x, b/y, a/z it is 0, 0, 1, while index is 0, 1, 2.
            var inFolder = seen.GetValueOrDefault(folder);
            seen[folder] = inFolder + 1;

            var name = item.SourceName;
            foreach (var step in steps)
            {
                // Each step receives the previous step's output, so step order matters: a template
                // placed after a replace sees the replaced name.
                name = Apply(step, name, item, index, inFolder, patterns);
            }

            names[index] = name;
        }

        return names;
    }

    private static string Apply(
        RenameStep step, string name, RenameItem item, int index, int inFolder, Dictionary<ReplaceStep, Regex> patterns)
    {
        var isDirectory = item.IsDirectory;
        switch (step)
        {
            // A ReplaceStep with an empty Find has no pattern, fails this guard and reaches the
            // default, which leaves the name unchanged.
            case ReplaceStep replace when patterns.TryGetValue(replace, out var pattern):
                // In regex mode the replacement may use substitutions such as $1. In literal mode
                // an evaluator returns ReplaceWith as it is, so a $ in it is not interpreted. A
                // count of -1 replaces every match, and 1 replaces only the first.
                return OnPart(name, isDirectory, replace.Target, part => replace.UseRegex
                    ? pattern.Replace(part, replace.ReplaceWith, replace.ReplaceAll ? -1 : 1)
                    : pattern.Replace(part, _ => replace.ReplaceWith, replace.ReplaceAll ? -1 : 1));
            case TemplateStep template:
            {
                var (stem, extension) = NameParts.Split(name, isDirectory);
                // Example: Start 1 and Increment 2 give 7 for the fourth item (index 3). With
                // ResetPerFolder, the same item gives 3 if it is second in its folder (inFolder
                // 1).
                var counter = template.Start + template.Increment * (template.ResetPerFolder ? inFolder : index);
                // The template replaces only the stem, and the original extension is appended
                // back.
                return Expand(template.Template, item, stem, counter, template.Style) + extension;
            }

            case InsertTextStep insert:
            {
                // Variables in the inserted text see the stem before insertion, and the counter is
                // index + 1 in the Sorted style, so items are numbered from 1 in list order.
                var text = Expand(insert.Text, item, NameParts.Split(name, isDirectory).Stem, index + 1, SequenceStyle.Sorted);
                return OnPart(name, isDirectory, insert.Target, part =>
                {
                    var offset = Math.Clamp(insert.Offset, 0, part.Length);
                    // Offset counts from the start for Before and from the end otherwise, clamped
                    // to the part. Inserting into "photo" with offset 2 gives "ph" + text + "oto"
                    // for Before, or "pho" + text + "to" otherwise.
                    return part.Insert(insert.Position == TextPosition.Before ? offset : part.Length - offset, text);
                });
            }

            case DeleteTextStep delete:
                return OnPart(name, isDirectory, delete.Target, part =>
                {
                    var offset = Math.Clamp(delete.Offset, 0, part.Length);
                    // Length is clamped to what remains after the offset, so an oversized length
                    // deletes to the end. For "abcdef" with offset 1 and length 2, Before removes
                    // "bc" and the other position removes "de".
                    var length = Math.Clamp(delete.Length, 0, part.Length - offset);
                    return part.Remove(delete.Position == TextPosition.Before ? offset : part.Length - offset - length, length);
                });
            case CaseStep @case:
                // Words in ExceptWords, compared without regard to case, are kept exactly as
                // written. Title upper-cases the first character of each run and lower-cases the
                // rest.
                return OnPart(name, isDirectory, @case.Target, part => Words.Replace(part, word =>
                    @case.ExceptWords.Contains(word.Value, StringComparer.OrdinalIgnoreCase) ? word.Value : @case.Mode switch
                    {
                        CaseMode.Upper => word.Value.ToUpperInvariant(),
                        CaseMode.Title => word.Value[..1].ToUpperInvariant() + word.Value[1..].ToLowerInvariant(),
                        _ => word.Value.ToLowerInvariant(),
                    }));
            case WidthStep width:
                return OnPart(name, isDirectory, width.Target, part => WidthConverter.Convert(part, width));
            // Extension steps never apply to folders: for a directory this guard fails, and the
            // default returns the name unchanged.
            case ExtensionStep extension when !isDirectory:
            {
                // A leading dot in the configured text is ignored. For "a.txt" with text ".md",
                // Append gives "a.txt.md", Remove gives "a", and any other mode gives "a.md". With
                // empty text, Append keeps the name and the other mode drops the extension.
                var text = extension.Text.TrimStart('.');
                var stem = NameParts.Split(name, false).Stem;
                return extension.Mode switch
                {
                    ExtensionMode.Append => text.Length == 0 ? name : $"{name}.{text}",
                    ExtensionMode.Remove => stem,
                    _ => text.Length == 0 ? stem : $"{stem}.{text}",
                };
            }

            default:
                return name;
        }
    }

    /// <summary>
    /// 手順が変える部分だけを <paramref name="edit"/> に渡す。拡張子は先頭の . を除いて渡し、
    /// 拡張子のない名前では何もしない。
    /// </summary>
    private static string OnPart(string name, bool isDirectory, NameTarget target, Func<string, string> edit)
    {
        if (target == NameTarget.Whole)
        {
            return edit(name);
        }

        var (stem, extension) = NameParts.Split(name, isDirectory);
        if (target == NameTarget.Stem)
        {
            return edit(stem) + extension;
        }

        // For the extension target, edit sees the extension without its dot. If the edit returns
        // empty, the dot is dropped too, so "a.JPG" edited to empty becomes "a".
        if (extension.Length == 0)
        {
            return name;
        }

        var edited = edit(extension[1..]);
        return edited.Length == 0 ? stem : $"{stem}.{edited}";
    }

    /// <summary>
    /// A format is applied to the counter only in the Sorted style; every other style writes the
    /// plain number.
    /// </summary>
    private static string Expand(string template, RenameItem item, string stem, int counter, SequenceStyle style) =>
        NameTemplate.Expand(template, (variable, format) => variable switch
        {
            "name" => stem,
            "n" => style == SequenceStyle.Sorted && format.Length > 0
                ? counter.ToString(format, CultureInfo.InvariantCulture)
                : counter.ToString(CultureInfo.InvariantCulture),
            "date" => FormatDate(item.CreationTime, format),
            "mdate" => FormatDate(item.LastWriteTime, format),
            "exif" => FormatDate(item.TakenOrLastWriteTime, format),
            _ => null,
        });

    /// <summary>
    /// An empty format falls back to yyyyMMdd. The invariant culture keeps digits and separators
    /// the same whatever the user's locale.
    /// </summary>
    private static string FormatDate(DateTime value, string format) =>
        value.ToString(format.Length == 0 ? DefaultDateFormat : format, CultureInfo.InvariantCulture);

    /// <summary>新しい名前から状態を決める。</summary>
    private static RenamePlanEntry[] Judge(IReadOnlyList<RenameItem> items, string[] names)
    {
        var comparer = RenameConstants.PathRules.NameComparer;
        var newPaths = new string[items.Count];
        var statuses = new RenameItemStatus[items.Count];
        var details = new string?[items.Count];
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            var name = names[index];
            var folder = Path.GetDirectoryName(item.SourcePath);
            // Items with no parent folder use the bare name as their new path. An unchanged name
            // stays Unchanged even if it would fail a later check. Otherwise the empty name,
            // invalid characters and length are tested in that order.
            newPaths[index] = string.IsNullOrEmpty(folder) ? name : Path.Combine(folder, name);
            (statuses[index], details[index]) = name switch
            {
                _ when string.Equals(name, item.SourceName, StringComparison.Ordinal) => (RenameItemStatus.Unchanged, null),
                "" => (RenameItemStatus.InvalidCharacters, "名前が空になります。"),
                _ when RenameConstants.PathRules.HasInvalidChars(name) =>
                    (RenameItemStatus.InvalidCharacters, "名前に使えない文字 (\\ / : * ? \" < > | や制御文字) が入っています。"),
                _ when name.Length > RenameConstants.PathRules.MaxNameLength => (RenameItemStatus.TooLong,
                    $"名前が {RenameConstants.PathRules.MaxNameLength} 文字を超えています ({name.Length} 文字)。"),
                _ => (RenameItemStatus.Changed, null),
            };
        }

        // 一覧の中で新しい場所が重なる項目は、どれも重複とする。
        var counts = newPaths.CountBy(path => path, comparer).ToDictionary(comparer);
        // Unchanged items count as well, so renaming one item onto a name that another item keeps
        // marks both as Duplicate. The counts include the paths of items that already failed, but
        // only Changed and Unchanged items are re-marked.
        for (var index = 0; index < items.Count; index++)
        {
            if (statuses[index] is RenameItemStatus.Changed or RenameItemStatus.Unchanged && counts[newPaths[index]] > 1)
            {
                (statuses[index], details[index]) = (RenameItemStatus.Duplicate, "ほかの項目と同じ名前になります。");
            }
        }

        // この計画で名前が変わって空く場所は、既にあっても重なりにならない。
        var vacated = new HashSet<string>(
            items.Where((_, index) => statuses[index] == RenameItemStatus.Changed).Select(item => item.SourcePath), comparer);
        // Sources of Changed items count as free because the executor moves them out of the way,
        // so swapping two names is allowed. The first condition lets through a rename whose target
        // equals its own source under the comparer, since that target is the item itself.
        for (var index = 0; index < items.Count; index++)
        {
            var path = newPaths[index];
            if (statuses[index] == RenameItemStatus.Changed
                && !comparer.Equals(path, items[index].SourcePath)
                && !vacated.Contains(path)
                && (File.Exists(path) || Directory.Exists(path)))
            {
                (statuses[index], details[index]) = (RenameItemStatus.Duplicate, "同じ名前のファイルかフォルダが既にあります。");
            }
        }

        return [.. items.Select((item, index) => new RenamePlanEntry(item, names[index], newPaths[index], statuses[index], details[index]))];
    }
}
