/*
 * Defines the rename steps as a JSON-polymorphic hierarchy. Each subclass is written with a "kind"
 * discriminator such as "replace" or "template", so saved presets and folder memories read back as
 * the right subclass. The enums that follow give each step its choices. NameTarget selects the
 * part of the name a step works on. Every step starts enabled, and the engine tests show that
 * disabled steps are skipped.
 */
using System.Text.Json.Serialization;

namespace RenameFine.Core.Steps;

/// <summary>
/// 名前を変える手順 1 つ。画面で編集され、プリセットやフォルダの記憶として JSON に保存される。
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(ReplaceStep), "replace")]
[JsonDerivedType(typeof(TemplateStep), "template")]
[JsonDerivedType(typeof(InsertTextStep), "insert")]
[JsonDerivedType(typeof(DeleteTextStep), "delete")]
[JsonDerivedType(typeof(CaseStep), "case")]
[JsonDerivedType(typeof(WidthStep), "width")]
[JsonDerivedType(typeof(ExtensionStep), "extension")]
public abstract class RenameStep
{
    public bool IsEnabled { get; set; } = true;
}

/// <summary>文字を置き換える。</summary>
public sealed class ReplaceStep : RenameStep
{
    /// <summary>
    /// The engine tests show that an empty Find leaves the name as it was, with status Unchanged.
    /// </summary>
    public string Find { get; set; } = string.Empty;

    /// <summary>正規表現のときは $1 などでグループを使える。</summary>
    public string ReplaceWith { get; set; } = string.Empty;

    public bool UseRegex { get; set; }

    public bool CaseSensitive { get; set; }

    /// <summary>偽なら最初の 1 か所だけ。</summary>
    public bool ReplaceAll { get; set; } = true;

    /// <summary>
    /// Defaults to Stem, the first enum value, so unless this is set the step leaves the extension
    /// alone.
    /// </summary>
    public NameTarget Target { get; set; }
}

/// <summary>テンプレートから拡張子より前の名前を作る。</summary>
public sealed class TemplateStep : RenameStep
{
    public string Template { get; set; } = string.Empty;

    /// <summary>
    /// With Start 10 and Increment 5 the counter gives 10, 15, 20, 25.
    /// </summary>
    public int Start { get; set; } = 1;

    public int Increment { get; set; } = 1;

    /// <summary>
    /// Defaults to Sorted, so "{n:000}" gives "001" unless Plain is chosen, which gives "1".
    /// </summary>
    public SequenceStyle Style { get; set; }

    /// <summary>フォルダごとに番号を Start から数え直す。</summary>
    public bool ResetPerFolder { get; set; }
}

/// <summary>文字を挿入する。Text はテンプレートとして展開する。</summary>
public sealed class InsertTextStep : RenameStep
{
    public string Text { get; set; } = string.Empty;

    public TextPosition Position { get; set; }

    /// <summary>Position の端から数えた文字数。</summary>
    public int Offset { get; set; }

    public NameTarget Target { get; set; }
}

/// <summary>決まった文字数を削除する。</summary>
public sealed class DeleteTextStep : RenameStep
{
    public TextPosition Position { get; set; }

    /// <summary>
    /// Length characters are removed starting Offset characters from the chosen end, and a length
    /// that runs past the end is clamped. For example, deleting 99 characters at offset 1 from
    /// "abcde" leaves "a".
    /// </summary>
    public int Offset { get; set; }

    public int Length { get; set; }

    public NameTarget Target { get; set; }
}

/// <summary>大文字と小文字を変える。</summary>
public sealed class CaseStep : RenameStep
{
    /// <summary>
    /// Defaults to Lower, the first enum value.
    /// </summary>
    public CaseMode Mode { get; set; }

    /// <summary>変えない語 (大文字小文字を区別せずに比べる)。</summary>
    public List<string> ExceptWords { get; set; } = [];

    public NameTarget Target { get; set; }
}

/// <summary>全角と半角を変える。</summary>
public sealed class WidthStep : RenameStep
{
    /// <summary>
    /// Every width option defaults to None, which leaves that kind of character as it is.
    /// </summary>
    public CharWidth Katakana { get; set; }

    public CharWidth Latin { get; set; }

    public CharWidth Digit { get; set; }

    /// <summary>記号とスペース。</summary>
    public CharWidth Symbol { get; set; }

    public NameTarget Target { get; set; }
}

/// <summary>拡張子を変える。フォルダには効かない。</summary>
public sealed class ExtensionStep : RenameStep
{
    /// <summary>
    /// Defaults to Change, which replaces the extension. Append keeps it and adds Text after it, so
    /// "a.jpg" with "bak" becomes "a.jpg.bak".
    /// </summary>
    public ExtensionMode Mode { get; set; }

    /// <summary>先頭の . はあってもなくてもよい。</summary>
    public string Text { get; set; } = string.Empty;
}

/// <summary>
/// Before counts Offset from the start of the target part, After counts it from the end.
/// </summary>
public enum TextPosition
{
    Before,
    After,
}

/// <summary>手順が変える部分。</summary>
public enum NameTarget
{
    /// <summary>拡張子を除いた名前 (フォルダは名前全体)。</summary>
    Stem,
    Extension,
    Whole,
}

public enum CaseMode
{
    Lower,
    Upper,
    /// <summary>語の先頭だけ大文字、残りは小文字。</summary>
    Title,
}

public enum CharWidth
{
    None,
    Full,
    Half,
}

public enum ExtensionMode
{
    Change,
    Append,
    Remove,
}

/// <summary>番号の付け方。</summary>
public enum SequenceStyle
{
    /// <summary>桁をそろえる。{n:000} の書式が効く。</summary>
    Sorted,
    /// <summary>桁をそろえない。</summary>
    Plain,
}
