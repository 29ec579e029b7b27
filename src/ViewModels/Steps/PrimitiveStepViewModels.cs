/*
 * Wraps each rename step model in a view model that the editing screen binds to. Most setters
 * write straight into the wrapped step through SetStepValue, so the step object is the only place
 * settings are stored. Summary rebuilds a one-line label from the step's current values.
 * SequenceStepViewModel is the exception: it keeps shape, word and digits in its own fields and
 * regenerates the wrapped TemplateStep's Template whenever one of them or Style changes. TryWrap
 * reverses this by searching for a combination that rebuilds an existing template exactly.
 */
using System.Globalization;
using RenameFine.Core.Naming;
using RenameFine.Core.Steps;

namespace RenameFine.App.ViewModels.Steps;

/// <summary>
/// 指定した位置から決まった文字数を削除する行。
/// </summary>
public sealed class DeleteTextStepViewModel : StepViewModel
{
    private readonly DeleteTextStep _step;

    public DeleteTextStepViewModel() : this(new DeleteTextStep())
    {
    }

    public DeleteTextStepViewModel(DeleteTextStep step) => _step = step;

    public override RenameStep Step => _step;

    public override string DisplayName => "文字削除";

    /// <summary>
    /// The label appears only for a positive Length; zero or negative falls to the placeholder. For
    /// example, Offset 2 and Length 3 give the position label followed by "から 2 文字目の 3 文字".
    /// </summary>
    public override string Summary => _step.Length > 0
        ? $"{ChoiceOptions.LabelOf(ChoiceOptions.Positions, _step.Position)}から " +
          $"{_step.Offset.ToString(CultureInfo.CurrentCulture)} 文字目の " +
          $"{_step.Length.ToString(CultureInfo.CurrentCulture)} 文字"
        : "削除する文字数が未指定";

    public TextPosition Position
    {
        get => _step.Position;
        // Each setter hands SetStepValue the current value, the new value and a lambda that stores
        // into _step, so no copy of the value is kept in the view model.
        set => SetStepValue(_step.Position, value, changed => _step.Position = changed);
    }

    public int Offset
    {
        get => _step.Offset;
        set => SetStepValue(_step.Offset, value, changed => _step.Offset = changed);
    }

    public int Length
    {
        get => _step.Length;
        set => SetStepValue(_step.Length, value, changed => _step.Length = changed);
    }

    public NameTarget Target
    {
        get => _step.Target;
        set => SetStepValue(_step.Target, value, changed => _step.Target = changed);
    }

    public IReadOnlyList<EnumOption<TextPosition>> PositionOptions => ChoiceOptions.Positions;

    public IReadOnlyList<EnumOption<NameTarget>> TargetOptions => ChoiceOptions.Targets;
}

/// <summary>
/// 拡張子を変更、付加、削除する行。
/// </summary>
public sealed class ExtensionStepViewModel : StepViewModel
{
    private readonly ExtensionStep _step;

    public ExtensionStepViewModel() : this(new ExtensionStep())
    {
    }

    public ExtensionStepViewModel(ExtensionStep step) => _step = step;

    public override RenameStep Step => _step;

    public override string DisplayName => "拡張子";

    /// <summary>
    /// The default arm covers every mode other than Append and Remove. Remove is the only text that
    /// leaves out Text.
    /// </summary>
    public override string Summary => _step.Mode switch
    {
        ExtensionMode.Append => $"「{_step.Text}」を後ろに付加",
        ExtensionMode.Remove => "拡張子を削除",
        _ => $"「{_step.Text}」に変更",
    };

    public ExtensionMode Mode
    {
        get => _step.Mode;
        set => SetStepValue(_step.Mode, value, changed => _step.Mode = changed);
    }

    public string Text
    {
        get => _step.Text;
        // A null from the binding is stored as an empty string, so Text never becomes null through
        // this setter.
        set => SetStepValue(_step.Text, value ?? string.Empty, changed => _step.Text = changed);
    }

    public IReadOnlyList<EnumOption<ExtensionMode>> ModeOptions => ChoiceOptions.ExtensionModes;
}

/// <summary>
/// 文字を挿入する行の土台。
/// 
/// 挿入する位置、何文字目か、名前のどこを対象にするかを扱う。
/// </summary>
public abstract class InsertStepViewModel : StepViewModel
{
    /// <summary>
    /// The step is kept as InsertTextStep so derived classes can reach its Text through InsertStep.
    /// </summary>
    protected InsertStepViewModel(InsertTextStep step) => InsertStep = step;

    protected InsertTextStep InsertStep { get; }

    public override RenameStep Step => InsertStep;

    public TextPosition Position
    {
        get => InsertStep.Position;
        set
        {
            // The equality check is done here rather than in SetStepValue because this setter also
            // calls the OnPositionChanged hook.
            if (InsertStep.Position == value)
            {
                return;
            }

            InsertStep.Position = value;
            // The hook runs before NotifyStepChanged, so any extra changes a derived class makes
            // are already in place when listeners are notified.
            OnPositionChanged();
            NotifyStepChanged();
        }
    }

    public int Offset
    {
        get => InsertStep.Offset;
        set => SetStepValue(
            InsertStep.Offset,
            value,
            changed => InsertStep.Offset = changed);
    }

    public NameTarget Target
    {
        get => InsertStep.Target;
        set => SetStepValue(
            InsertStep.Target,
            value,
            changed => InsertStep.Target = changed);
    }

    public IReadOnlyList<EnumOption<TextPosition>> PositionOptions => ChoiceOptions.Positions;

    public IReadOnlyList<EnumOption<NameTarget>> TargetOptions => ChoiceOptions.Targets;

    /// <summary>挿入位置が変わったときに派生クラスが追加の処理をするための口。</summary>
    protected virtual void OnPositionChanged()
    {
    }
}

/// <summary>
/// 決まった文字を挿入する行。
/// 
/// 画面に出す名前は呼び出し側が決める。
/// </summary>
public sealed class InsertTextStepViewModel : InsertStepViewModel
{
    public InsertTextStepViewModel(string displayName, string text)
        : this(displayName, new InsertTextStep { Text = text })
    {
    }

    /// <summary>
    /// The display name is fixed at construction, so the same class can appear in the list under
    /// different names.
    /// </summary>
    public InsertTextStepViewModel(string displayName, InsertTextStep step) : base(step) => DisplayName = displayName;

    public override string DisplayName { get; }

    /// <summary>
    /// Only an empty Text counts as unset; Position and Offset are shown as they are.
    /// </summary>
    public override string Summary => InsertStep.Text.Length == 0
        ? "挿入する文字が未指定"
        : $"「{InsertStep.Text}」を" +
          $"{ChoiceOptions.LabelOf(ChoiceOptions.Positions, InsertStep.Position)}から " +
          $"{InsertStep.Offset.ToString(CultureInfo.CurrentCulture)} 文字目に";

    public string Text
    {
        get => InsertStep.Text;
        set => SetStepValue(
            InsertStep.Text,
            value ?? string.Empty,
            changed => InsertStep.Text = changed);
    }
}

/// <summary>
/// 文字を置き換える行。
/// </summary>
public sealed class ReplaceStepViewModel : StepViewModel
{
    private readonly ReplaceStep _step;

    public ReplaceStepViewModel() : this(new ReplaceStep())
    {
    }

    public ReplaceStepViewModel(ReplaceStep step) => _step = step;

    public override RenameStep Step => _step;

    public override string DisplayName => "置換";

    /// <summary>
    /// Only Find is checked, so an empty ReplaceWith still produces the arrow summary with an empty
    /// right side.
    /// </summary>
    public override string Summary => _step.Find.Length == 0
        ? "検索する文字が未指定"
        : $"「{_step.Find}」→「{_step.ReplaceWith}」";

    public string Find
    {
        get => _step.Find;
        set => SetStepValue(_step.Find, value ?? string.Empty, changed => _step.Find = changed);
    }

    public string ReplaceWith
    {
        get => _step.ReplaceWith;
        set => SetStepValue(_step.ReplaceWith, value ?? string.Empty, changed => _step.ReplaceWith = changed);
    }

    public bool UseRegex
    {
        get => _step.UseRegex;
        set => SetStepValue(_step.UseRegex, value, changed => _step.UseRegex = changed);
    }

    public bool CaseSensitive
    {
        get => _step.CaseSensitive;
        set => SetStepValue(_step.CaseSensitive, value, changed => _step.CaseSensitive = changed);
    }

    public bool ReplaceAll
    {
        get => _step.ReplaceAll;
        set => SetStepValue(_step.ReplaceAll, value, changed => _step.ReplaceAll = changed);
    }

    public NameTarget Target
    {
        get => _step.Target;
        set => SetStepValue(_step.Target, value, changed => _step.Target = changed);
    }

    public IReadOnlyList<EnumOption<NameTarget>> TargetOptions => ChoiceOptions.Targets;

    public IReadOnlyList<EnumOption<string>> PatternOptions => ChoiceOptions.RegexPatterns;
}

/// <summary>
/// 連番を振る行。
/// 
/// 名前と番号の並べ方、添える言葉、桁数から手本を組み立て、
/// 内部では手本を使う工程として動かす。
/// </summary>
public sealed class SequenceStepViewModel : StepViewModel
{
    /// <summary>
    /// The template is derived from the private fields below plus _step.Style. The fields exist
    /// only in this view model and are not stored in the step.
    /// </summary>
    private readonly TemplateStep _step;
    private SequenceShape _shape;
    private string _word = string.Empty;
    private int _digits = AppConstants.SequenceStep.DefaultDigits;

    /// <summary>
    /// A new row starts as name-then-number with an empty word and the default digit count.
    /// </summary>
    public SequenceStepViewModel() : this(new TemplateStep(), SequenceShape.NameThenNumber, string.Empty, AppConstants.SequenceStep.DefaultDigits)
    {
    }

    private SequenceStepViewModel(TemplateStep step, SequenceShape shape, string word, int digits)
    {
        _step = step;
        _shape = shape;
        _word = word;
        _digits = digits;
        // The constructor always overwrites the template. For a step coming from TryWrap this
        // rebuilds the same string, because TryWrap only passes combinations that already matched
        // exactly.
        step.Template = BuildTemplate();
    }

    /// <summary>
    /// 渡された工程の手本が、この行で組み立てられる形のどれかと一致するなら、
    /// その形を復元して包む。どれとも一致しなければ null を返す。
    /// </summary>
    public static SequenceStepViewModel? TryWrap(TemplateStep step)
    {
        ArgumentNullException.ThrowIfNull(step);
        // Every shape is tried with every digit count from MinDigits to MaxDigits, and the first
        // combination that rebuilds the template exactly wins.
        foreach (var shape in Enum.GetValues<SequenceShape>())
        {
            for (var digits = MinDigits; digits <= MaxDigits; digits++)
            {
                // Only WordThenNumber carries a word. It is read back from the template once for
                // each candidate digit count, because the suffix to strip depends on that count.
                var word = shape == SequenceShape.WordThenNumber
                    ? WordIn(step.Template, step.Style, digits)
                    : string.Empty;
                // An empty word is skipped because BuildTemplate would turn it into NumberOnly,
                // and that case is covered by the NumberOnly iteration.
                if (shape == SequenceShape.WordThenNumber && word.Length == 0)
                {
                    continue;
                }

                // Requiring an exact rebuild guarantees the round trip. A template edited into any
                // other form yields null.
                if (BuildTemplate(shape, word, step.Style, digits) != step.Template)
                {
                    continue;
                }

                // When Style is not Sorted, BuildNumber ignores digits, so the first digit count
                // tried (MinDigits) already matches. Keeping the default instead stops that
                // arbitrary value from becoming the stored Digits.
                var keep = step.Style == SequenceStyle.Sorted ? digits : AppConstants.SequenceStep.DefaultDigits;
                return new SequenceStepViewModel(step, shape, word, keep);
            }
        }

        return null;
    }

    /// <summary>
    /// 手本が「言葉_番号」の形なら、番号の前にある言葉を返す。そうでなければ空文字を返す。
    /// </summary>
    private static string WordIn(string template, SequenceStyle style, int digits)
    {
        // The suffix is the separator plus the number variable for these settings. If it is
        // missing, the template cannot be of the word form.
        var number = AppConstants.PartSeparator + BuildNumber(style, digits);
        if (!template.EndsWith(number, StringComparison.Ordinal))
        {
            return string.Empty;
        }

        // Only the final suffix is removed, so a word that itself contains the separator stays
        // intact before it is unescaped.
        return NameTemplate.Unescape(template[..^number.Length]);
    }

    public override RenameStep Step => _step;

    public override string DisplayName => "連番";

    /// <summary>
    /// The summary shows the generated template string unchanged.
    /// </summary>
    public override string Summary => _step.Template;

    public SequenceShape Shape
    {
        get => _shape;
        set => SetShapeValue(ref _shape, value);
    }

    public string Word
    {
        get => _word;
        set => SetShapeValue(ref _word, value ?? string.Empty);
    }

    public int Digits
    {
        get => _digits;
        // The value is clamped before comparison, so out-of-range input stores the nearest bound.
        set => SetShapeValue(ref _digits, Math.Clamp(value, MinDigits, MaxDigits));
    }

    public int Start
    {
        get => _step.Start;
        set => SetStepValue(_step.Start, value, changed => _step.Start = changed);
    }

    public int Increment
    {
        get => _step.Increment;
        set => SetStepValue(_step.Increment, value, changed => _step.Increment = changed);
    }

    public SequenceStyle Style
    {
        get => _step.Style;
        set
        {
            if (_step.Style == value)
            {
                return;
            }

            _step.Style = value;
            // Style also rebuilds the template, because the number variable carries a padding
            // format only in the Sorted style.
            _step.Template = BuildTemplate();
            // UsesDigits depends only on Style, so it is raised here and not in SetShapeValue.
            OnPropertyChanged(nameof(UsesDigits));
            NotifyStepChanged();
        }
    }

    public bool UsesWord => _shape == SequenceShape.WordThenNumber;

    public bool UsesDigits => _step.Style == SequenceStyle.Sorted;

    public IReadOnlyList<EnumOption<SequenceShape>> ShapeOptions => ChoiceOptions.SequenceShapes;

    public IReadOnlyList<EnumOption<SequenceStyle>> StyleOptions => ChoiceOptions.SequenceStyles;

    public static int MinDigits => AppConstants.SequenceStep.MinDigits;

    public static int MaxDigits => AppConstants.SequenceStep.MaxDigits;

    private void SetShapeValue<T>(ref T field, T value,
        [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        // After any of shape, word or digits changes, the template is regenerated before listeners
        // are notified, so they see the step already updated.
        _step.Template = BuildTemplate();
        // UsesWord is raised for every field change, although only Shape can change its value.
        OnPropertyChanged(nameof(UsesWord));
        NotifyStepChanged(propertyName);
    }

    private string BuildTemplate() => BuildTemplate(_shape, _word, _step.Style, _digits);

    private static string BuildTemplate(SequenceShape shape, string word, SequenceStyle style, int digits)
    {
        var number = BuildNumber(style, digits);

        // 言葉を添える形なのに言葉が空のときは、番号だけの形として組み立てる。
        if (shape == SequenceShape.WordThenNumber && word.Length == 0)
        {
            shape = SequenceShape.NumberOnly;
        }

        // The default arm is NameThenNumber: the name variable, the separator, then the number.
        return shape switch
        {
            SequenceShape.NumberThenName => $"{number}{AppConstants.PartSeparator}{NameVariable}",
            SequenceShape.NumberOnly => number,
            SequenceShape.WordThenNumber => $"{NameTemplate.Escape(word)}{AppConstants.PartSeparator}{number}",
            _ => $"{NameVariable}{AppConstants.PartSeparator}{number}",
        };
    }

    /// <summary>
    /// 番号を表す変数。桁をそろえる方式のときだけ桁数の書式を付ける。
    /// </summary>
    private static string BuildNumber(SequenceStyle style, int digits) =>
        NameTemplate.Variable("n", style == SequenceStyle.Sorted ? NameTemplate.PaddingFormat(digits) : string.Empty);

    /// <summary>
    /// The name variable has an empty format, so it is inserted unchanged.
    /// </summary>
    private static string NameVariable => NameTemplate.Variable("name", string.Empty);
}

/// <summary>
/// 手本を直接編集する行。
///
/// 画面に出す名前と最初の手本は呼び出し側が決める。
/// </summary>
public sealed class TemplateStepViewModel : StepViewModel
{
    private readonly TemplateStep _step;

    public TemplateStepViewModel(string displayName, string template)
        : this(displayName, new TemplateStep { Template = template })
    {
    }

    public TemplateStepViewModel(string displayName, TemplateStep step)
    {
        DisplayName = displayName;
        _step = step;
    }

    public override RenameStep Step => _step;

    public override string DisplayName { get; }

    /// <summary>
    /// Unlike the sequence row, this row exposes the template text and ResetPerFolder directly,
    /// with no derived fields.
    /// </summary>
    public override string Summary => _step.Template;

    public string Template
    {
        get => _step.Template;
        // Null from the binding becomes an empty template.
        set => SetStepValue(_step.Template, value ?? string.Empty, changed => _step.Template = changed);
    }

    public int Start
    {
        get => _step.Start;
        set => SetStepValue(_step.Start, value, changed => _step.Start = changed);
    }

    public int Increment
    {
        get => _step.Increment;
        set => SetStepValue(_step.Increment, value, changed => _step.Increment = changed);
    }

    public SequenceStyle Style
    {
        get => _step.Style;
        set => SetStepValue(_step.Style, value, changed => _step.Style = changed);
    }

    public bool ResetPerFolder
    {
        get => _step.ResetPerFolder;
        set => SetStepValue(_step.ResetPerFolder, value, changed => _step.ResetPerFolder = changed);
    }

    public IReadOnlyList<EnumOption<SequenceStyle>> StyleOptions => ChoiceOptions.SequenceStyles;

    public IReadOnlyList<EnumOption<string>> VariableOptions => ChoiceOptions.TemplateVariables;
}

/// <summary>
/// 全角にするか半角にするかの行。
/// </summary>
public sealed class WidthStepViewModel : StepViewModel
{
    private readonly WidthStep _step;

    public WidthStepViewModel() : this(new WidthStep())
    {
    }

    public WidthStepViewModel(WidthStep step) => _step = step;

    public override RenameStep Step => _step;

    public override string DisplayName => "全角半角";

    public override string Summary
    {
        get
        {
            // Only categories not set to None contribute. For example, a width on Katakana alone
            // gives a single part, "カタカナを" followed by that width's label.
            var parts = new List<string>();
            parts.AddRange(Describe("カタカナ", _step.Katakana));
            parts.AddRange(Describe("英字", _step.Latin));
            parts.AddRange(Describe("数字", _step.Digit));
            parts.AddRange(Describe("記号とスペース", _step.Symbol));
            // Parts are joined with " / ". When every category is None, the placeholder is shown.
            return parts.Count == 0 ? "変更する種類が未選択" : string.Join(" / ", parts);
        }
    }

    public CharWidth Katakana
    {
        get => _step.Katakana;
        set => SetStepValue(_step.Katakana, value, changed => _step.Katakana = changed);
    }

    public CharWidth Latin
    {
        get => _step.Latin;
        set => SetStepValue(_step.Latin, value, changed => _step.Latin = changed);
    }

    public CharWidth Digit
    {
        get => _step.Digit;
        set => SetStepValue(_step.Digit, value, changed => _step.Digit = changed);
    }

    public CharWidth Symbol
    {
        get => _step.Symbol;
        set => SetStepValue(_step.Symbol, value, changed => _step.Symbol = changed);
    }

    public NameTarget Target
    {
        get => _step.Target;
        set => SetStepValue(_step.Target, value, changed => _step.Target = changed);
    }

    public IReadOnlyList<EnumOption<CharWidth>> WidthOptions => ChoiceOptions.CharWidths;

    public IReadOnlyList<EnumOption<NameTarget>> TargetOptions => ChoiceOptions.Targets;

    private static IEnumerable<string> Describe(string category, CharWidth width)
    {
        // Describe yields zero or one item, so AddRange adds nothing for a category left at None.
        if (width == CharWidth.None)
        {
            yield break;
        }

        yield return $"{category}を{ChoiceOptions.LabelOf(ChoiceOptions.CharWidths, width)}";
    }
}
