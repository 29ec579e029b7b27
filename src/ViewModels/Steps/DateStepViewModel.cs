/*
 * Presents an InsertTextStep as a date insertion. The source and format choices are kept here and
 * turned into the step's text: a template variable plus a separator on the side given by the
 * position. The text is rebuilt whenever the source, format or position changes. TryWrap works the
 * other way, comparing the existing text against every source and format pair, so only text that
 * BuildText could have produced reopens as a date step.
 */
using System.Collections.Generic;

using RenameFine.Core.Naming;
using RenameFine.Core.Steps;

namespace RenameFine.App.ViewModels.Steps;

/// <summary>
/// 撮影日時や更新日時を挿入する手順。
/// 実体は文字追加の手順で、日時の決まった形の文字列なら
/// <see cref="TryWrap"/> でこの ViewModel として開く。
/// </summary>
public sealed class DateStepViewModel : InsertStepViewModel
{
	#region field

	/// <summary>
	/// These two fields exist only in this view model; the step itself stores just the built text.
	/// </summary>
	private DateSource _source;
	private DateFormat _format;
	#endregion
	#region 構築

	/// <summary>新しく作る時の既定値 (更新日時、詰めた形式)</summary>
	public DateStepViewModel()
		: this(new InsertTextStep(), DateSource.LastWrite, DateFormat.Compact)
	{
	}

	/// <summary>
	/// For a step found by TryWrap, rebuilding the text here reproduces the same text, because that
	/// step matched BuildText.
	/// </summary>
	private DateStepViewModel(InsertTextStep step, DateSource source, DateFormat format)
		: base(step)
	{
		this._source = source;
		this._format = format;

		// 選んだ内容から文字列を組み立てておく
		this.InsertStep.Text = this.BuildText();
	}

	/// <summary>
	/// 日時の決まった形の文字追加なら、この ViewModel で包む。
	/// 形が違えば null を返す。
	/// </summary>
	public static DateStepViewModel? TryWrap(InsertTextStep step)
	{
		ArgumentNullException.ThrowIfNull(step);

		// !!! offset が 0 でなければ日付専用の手順とは別物 !!!
		if (step.Offset != 0)
		{
			return null;
		}

		// Every source and format pair is tried at the step's current position, and the first
		// exact match decides the view model's choices.
		foreach (DateSource source in Enum.GetValues<DateSource>())
		{
			foreach (DateFormat format in Enum.GetValues<DateFormat>())
			{
				if (BuildText(source, format, step.Position) == step.Text)
				{
					return new DateStepViewModel(step, source, format);
				}
			}
		}

		return null;
	}
	#endregion
	#region 公開プロパティ

	public override string DisplayName => "日時";
	public override string Summary
		=> $"{ChoiceOptions.LabelOf(ChoiceOptions.DateSources, this._source)} ({WithSeparator(ChoiceOptions.LabelOf(ChoiceOptions.DateFormats, this._format), this.InsertStep.Position)}) を{ChoiceOptions.LabelOf(this.PlaceOptions, this.InsertStep.Position)}に";

	/// <summary>使用する日時</summary>
	public DateSource Source
	{
		get => this._source;
		set
		{
			if (this._source == value)
				return;

			this._source = value;
			this.InsertStep.Text = this.BuildText();
			// UsesTakenTime depends on the source, so it needs its own notification alongside the
			// step change.
			this.OnPropertyChanged(nameof(this.UsesTakenTime));
			this.NotifyStepChanged();
		}
	}

	/// <summary>撮影日時や更新日時の表示形式</summary>
	public DateFormat Format
	{
		get => this._format;
		set
		{
			if (this._format == value)
				return;

			this._format = value;
			this.InsertStep.Text = this.BuildText();
			this.NotifyStepChanged();
		}
	}

	/// <summary>撮影日時を使っているか</summary>
	public bool UsesTakenTime => this._source == DateSource.Taken;

	/// <summary>日時種類 の選択項目</summary>
	public IReadOnlyList<EnumOption<DateSource>> SourceOptions => ChoiceOptions.DateSources;
	/// <summary>形式 の選択項目</summary>
	public IReadOnlyList<EnumOption<DateFormat>> FormatOptions => ChoiceOptions.DateFormats;
	/// <summary>日時の入れる位置の選択項目</summary>
	public IReadOnlyList<EnumOption<TextPosition>> PlaceOptions => ChoiceOptions.DatePlaces;

	#endregion

	#region InsertStepViewModel のオーバーライド

	/// <summary>
	/// Which side the separator goes on depends on the position, so moving the insertion rebuilds
	/// the text.
	/// </summary>
	protected override void OnPositionChanged()
	{
		this.InsertStep.Text = this.BuildText();
	}
	#endregion

	#region Private メソッド

	/// <summary>今の選択から挿入する文字列を組み立てる</summary>
	private string BuildText()
		=> BuildText(this._source, this._format, this.InsertStep.Position);

	/// <summary>
	/// With position After the separator comes before the date variable; in every other position it
	/// comes after it.
	/// </summary>
	private static string BuildText(DateSource source, DateFormat format, TextPosition position)
		=> WithSeparator(NameTemplate.Variable(VariableNameOf(source), PatternOf(format)), position);

	/// <summary>区切りの _ があるので、TryWrap の照合や要約と共通にしている</summary>
	public static string WithSeparator(string date, TextPosition position)
		=> position == TextPosition.After ? AppConstants.PartSeparator + date : date + AppConstants.PartSeparator;

	/// <summary>
	/// Any source other than Taken or Creation, including LastWrite, maps to the last variable
	/// name.
	/// </summary>
	private static string VariableNameOf(DateSource source) => source switch
	{
		DateSource.Taken => "exif",
		DateSource.Creation => "date",
		_ => "mdate",
	};

	/// <summary>日時の表示形式</summary>
	public static string PatternOf(DateFormat format) => format switch
	{
		DateFormat.Hyphenated => AppConstants.DateStep.HyphenatedFormat,
		DateFormat.Japanese => AppConstants.DateStep.JapaneseFormat,
		DateFormat.WithTime => AppConstants.DateStep.WithTimeFormat,
		_ => AppConstants.DateStep.CompactFormat,
	};
	#endregion
}
