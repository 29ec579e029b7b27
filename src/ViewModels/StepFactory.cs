/*
 * Maps between core rename steps and the view models that edit them. Kinds lists the choices
 * offered to the user, Create makes a fresh view model for a chosen kind, and Wrap picks the right
 * view model for an existing step. Some core step types serve more than one kind, so Wrap has to
 * tell those cases apart.
 */
using System.Collections.Generic;

using RenameFine.App.ViewModels.Steps;
using RenameFine.Core.Steps;

namespace RenameFine.App.ViewModels;

/// <summary>手順の ViewModel の生成と変換を行う静的クラス。</summary>
public static class StepFactory
{
	#region 公開プロパティ

	/// <summary>選べる手順の種類</summary>
	public static IReadOnlyList<EnumOption<StepKind>> Kinds { get; } =
	[
		new(StepKind.Replace, "置換"),
		new(StepKind.Sequence, "連番"),
		new(StepKind.NewName, "新しい名前"),
		new(StepKind.DateTime, "日時"),
		new(StepKind.Insert, "文字追加"),
		new(StepKind.Delete, "文字削除"),
		new(StepKind.Case, "大小文字"),
		new(StepKind.Width, "全角半角"),
		new(StepKind.Extension, "拡張子"),
	];
	#endregion

	#region 静的メソッド

	/// <summary>
	/// A template step first tries the sequence view model and falls back to the generic template
	/// editor. An insert step first tries the date view model, which accepts only offset 0 and text
	/// that exactly matches a date pattern, and otherwise gets the plain insert editor. The casts
	/// to StepViewModel? give both operands of ?? a common type. Any other step type throws
	/// ArgumentOutOfRangeException carrying the type name.
	/// </summary>
	public static StepViewModel Wrap(RenameStep step)
	{
		ArgumentNullException.ThrowIfNull(step);

		return step switch
		{
			TemplateStep template => (StepViewModel?)SequenceStepViewModel.TryWrap(template)
				?? new TemplateStepViewModel("新しい名前", template),
			InsertTextStep insert => (StepViewModel?)DateStepViewModel.TryWrap(insert) ?? new InsertTextStepViewModel("文字追加", insert),
			DeleteTextStep delete => new DeleteTextStepViewModel(delete),
			CaseStep @case => new CaseStepViewModel(@case),
			WidthStep width => new WidthStepViewModel(width),
			ExtensionStep extension => new ExtensionStepViewModel(extension),
			ReplaceStep replace => new ReplaceStepViewModel(replace),
			_ => throw new ArgumentOutOfRangeException(nameof(step), step.GetType().Name, null),
		};
	}

	/// <summary>
	/// 種類に応じた新しい手順を作る。
	/// </summary>
	public static StepViewModel Create(StepKind kind)
		=> kind switch
		{
			StepKind.Replace => new ReplaceStepViewModel(),
			StepKind.Sequence => new SequenceStepViewModel(),
			StepKind.NewName => new TemplateStepViewModel("新しい名前", AppConstants.Defaults.NewNameTemplate),
			StepKind.DateTime => new DateStepViewModel(),
			StepKind.Insert => new InsertTextStepViewModel("文字追加", string.Empty),
			StepKind.Delete => new DeleteTextStepViewModel(),
			StepKind.Case => new CaseStepViewModel(),
			StepKind.Width => new WidthStepViewModel(),
			StepKind.Extension => new ExtensionStepViewModel(),
			_ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
		};

	#endregion
}
