/*
 * Lists the choices the screen offers. Each value is paired with its Japanese label in an
 * EnumOption record, whose ToString returns the label so combo boxes display it. The lists are
 * static, built once, and shown in the order written. LabelOf finds a value's label and falls back
 * to the value's own text when the list lacks it, or to an empty string when the value is null.
 * DateFormats labels each format with a sample date rendered through DateStepViewModel.PatternOf,
 * so the label always matches the pattern that is used.
 */
using System.Collections.Generic;

using RenameFine.App.ViewModels.Steps;
using RenameFine.Core.Steps;

namespace RenameFine.App.ViewModels;

/// <summary>選択肢 1 つ。コンボボックスには <see cref="Label"/> が出る。</summary>
public sealed record EnumOption<T>(T Value, string Label)
{
	/// <summary>
	/// Returning Label means a control that shows the item without a display path still shows the
	/// readable label.
	/// </summary>
	public override string ToString() => this.Label;
}

/// <summary>手順の種類 (<see cref="StepFactory.Kinds"/>)。</summary>
public enum StepKind
{
	Replace,
	Sequence,
	NewName,
	DateTime,
	Insert,
	Delete,
	Case,
	Width,
	Extension,
}

/// <summary>一覧の並び順。</summary>
public enum RowSortKey
{
	Name,
	LastWrite,
	Taken,
	Creation,
	Size,
	Extension,
	/// <summary>
	/// The sort test shows that Manual leaves the rows in their given order, even when descending
	/// is set.
	/// </summary>
	Manual,
}

/// <summary>名前を変える対象。</summary>
public enum RenameTargetKind
{
	Files,
	Directories,
}

/// <summary>連番の並べ方。</summary>
public enum SequenceShape
{
	NameThenNumber,
	NumberThenName,
	NumberOnly,
	WordThenNumber,
}

/// <summary>日時の手順が使う日時。</summary>
public enum DateSource
{
	LastWrite,
	Taken,
	Creation,
}

/// <summary>日時の手順の形式。</summary>
public enum DateFormat
{
	Compact,
	Hyphenated,
	Japanese,
	WithTime,
}

/// <summary>画面で選ぶ項目の一覧。</summary>
public static class ChoiceOptions
{
	#region 公開プロパティ

	public static IReadOnlyList<EnumOption<RowSortKey>> SortKeys { get; } =
	[
		new(RowSortKey.Name, "名前"),
		new(RowSortKey.LastWrite, "更新日時"),
		new(RowSortKey.Taken, "撮影日時"),
		new(RowSortKey.Creation, "作成日時"),
		new(RowSortKey.Size, "サイズ"),
		new(RowSortKey.Extension, "拡張子"),
		new(RowSortKey.Manual, "手動"),
	];

	/// <summary>
	/// Stem is labelled just "name"; for folders it covers the whole name.
	/// </summary>
	public static IReadOnlyList<EnumOption<NameTarget>> Targets { get; } =
	[
		new(NameTarget.Stem, "名前"),
		new(NameTarget.Extension, "拡張子"),
		new(NameTarget.Whole, "名前と拡張子"),
	];

	public static IReadOnlyList<EnumOption<TextPosition>> Positions { get; } =
	[
		new(TextPosition.Before, "先頭"),
		new(TextPosition.After, "末尾"),
	];

	/// <summary>
	/// Uses the same TextPosition values as Positions, with labels that place a date before or
	/// after the name.
	/// </summary>
	public static IReadOnlyList<EnumOption<TextPosition>> DatePlaces { get; } =
	[
		new(TextPosition.Before, "名前の前"),
		new(TextPosition.After, "名前の後ろ"),
	];

	public static IReadOnlyList<EnumOption<DateSource>> DateSources { get; } =
	[
		new(DateSource.LastWrite, "更新日時"),
		new(DateSource.Taken, "撮影日時"),
		new(DateSource.Creation, "作成日時"),
	];

	/// <summary>決まった日時で見本を出す (詰めた形式なら "20120917")。</summary>
	public static IReadOnlyList<EnumOption<DateFormat>> DateFormats { get; } =
		[.. Enum.GetValues<DateFormat>().Select(format => new EnumOption<DateFormat>(format,
			AppConstants.DateStep.SampleTime.ToString(DateStepViewModel.PatternOf(format), System.Globalization.CultureInfo.InvariantCulture)))];

	public static IReadOnlyList<EnumOption<CaseMode>> CaseModes { get; } =
	[
		new(CaseMode.Lower, "小文字"),
		new(CaseMode.Upper, "大文字"),
		new(CaseMode.Title, "単語の先頭だけ大文字"),
	];

	/// <summary>
	/// None leaves that kind of character unchanged.
	/// </summary>
	public static IReadOnlyList<EnumOption<CharWidth>> CharWidths { get; } =
	[
		new(CharWidth.None, "そのまま"),
		new(CharWidth.Full, "全角"),
		new(CharWidth.Half, "半角"),
	];

	public static IReadOnlyList<EnumOption<ExtensionMode>> ExtensionModes { get; } =
	[
		new(ExtensionMode.Change, "変更"),
		new(ExtensionMode.Append, "付加"),
		new(ExtensionMode.Remove, "削除"),
	];

	/// <summary>
	/// Each label spells out the parts and their order, with an underscore between the name or word
	/// and the number.
	/// </summary>
	public static IReadOnlyList<EnumOption<SequenceShape>> SequenceShapes { get; } =
	[
		new(SequenceShape.NameThenNumber, "名前_番号"),
		new(SequenceShape.NumberThenName, "番号_名前"),
		new(SequenceShape.NumberOnly, "番号だけ"),
		new(SequenceShape.WordThenNumber, "言葉_番号"),
	];

	/// <summary>
	/// Sorted pads the number to the digits of the format, so "{n:000}" gives "001"; Plain gives
	/// "1".
	/// </summary>
	public static IReadOnlyList<EnumOption<SequenceStyle>> SequenceStyles { get; } =
	[
		new(SequenceStyle.Sorted, "桁をそろえる"),
		new(SequenceStyle.Plain, "桁をそろえない"),
	];

	/// <summary>置換の「検索」に入れるよく使う正規表現。</summary>
	public static IReadOnlyList<EnumOption<string>> RegexPatterns { get; } =
	[
		new(AppConstants.RegexPatterns.Parentheses, "かっことその中身"),
		new(AppConstants.RegexPatterns.Brackets, "角かっことその中身"),
		new(AppConstants.RegexPatterns.LeadingNumber, "先頭の番号"),
		new(AppConstants.RegexPatterns.TrailingNumber, "末尾の番号"),
		new(AppConstants.RegexPatterns.Digits, "数字"),
		new(AppConstants.RegexPatterns.Spaces, "空白"),
		new(AppConstants.RegexPatterns.OuterSpaces, "前後の空白"),
		new(AppConstants.RegexPatterns.Date, "日付"),
	];

	/// <summary>テンプレートに入れる変数。</summary>
	public static IReadOnlyList<EnumOption<string>> TemplateVariables { get; } =
	[
		new("{name}", "元の名前 {name}"),
		new("{n}", "番号 {n}"),
		new("{n:000}", "3 桁の番号 {n:000}"),
		new("{mdate:yyyyMMdd}", "更新日 {mdate:yyyyMMdd}"),
		new("{date:yyyyMMdd}", "作成日 {date:yyyyMMdd}"),
		new("{exif:yyyyMMdd}", "撮影日 {exif:yyyyMMdd}"),
	];

	#endregion

	#region 静的メソッド

	/// <summary>値の表示名。一覧になければ値そのものの文字列。</summary>
	public static string LabelOf<T>(IReadOnlyList<EnumOption<T>> options, T value)
		=> options.FirstOrDefault(option => EqualityComparer<T>.Default.Equals(option.Value, value))?.Label
			?? value?.ToString()
			?? string.Empty;

	#endregion
}
