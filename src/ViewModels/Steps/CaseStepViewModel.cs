/*
 * Edits a CaseStep. Mode and Target pass straight through to the step, while ExceptWords appears
 * as a single string joined with the word separator. Setting that string parses it back into the
 * step's list.
 */
using System.Collections.Generic;

using RenameFine.Core.Steps;

namespace RenameFine.App.ViewModels.Steps;

/// <summary>大小文字の変更手順を表示および入力するための ViewModel</summary>
public sealed class CaseStepViewModel : StepViewModel
{
	#region field

	private readonly CaseStep _step;

	#endregion

	#region 構築

	public CaseStepViewModel()
		: this(new CaseStep())
	{
	}

	public CaseStepViewModel(CaseStep step)
	{
		this._step = step;
	}
	#endregion

	#region 公開プロパティ

	public override RenameStep Step => this._step;
	public override string DisplayName => "大小文字";
	public override string Summary
		=> ChoiceOptions.LabelOf(ChoiceOptions.CaseModes, this._step.Mode);

	/// <summary>変換方法</summary>
	public CaseMode Mode
	{
		get => this._step.Mode;
		set => this.SetStepValue(this._step.Mode, value, changed => this._step.Mode = changed);
	}

	/// <summary>変換しない語の一覧 (, 区切り)</summary>
	public string ExceptWords
	{
		get => string.Join(AppConstants.Input.WordSeparator, this._step.ExceptWords);
		// The comparison uses the joined text, and null becomes empty, which clears the list.
		// Entries are trimmed and empty ones dropped, so reading the property back after a set can
		// differ from what was typed.
		set => this.SetStepValue(this.ExceptWords, value ?? string.Empty, this.Replace);
	}
	/// <summary>変換する部分</summary>
	public NameTarget Target
	{
		get => this._step.Target;
		set => this.SetStepValue(this._step.Target, value, changed => this._step.Target = changed);
	}
	public IReadOnlyList<EnumOption<CaseMode>> ModeOptions => ChoiceOptions.CaseModes;
	public IReadOnlyList<EnumOption<NameTarget>> TargetOptions => ChoiceOptions.Targets;

	#endregion

	#region Private メソッド

	/// <summary>一覧の中身を作り直す (空の項目は捨てる)</summary>
	private void Replace(string text)
	{
		// The list is cleared before refilling, so the set replaces the words entirely instead of
		// adding to them.
		this._step.ExceptWords.Clear();
		foreach (var word in text.Split(AppConstants.Input.WordSeparator,
			StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			this._step.ExceptWords.Add(word);
		}
	}
	#endregion
}
