/*
 * Base class for the editor of one step. Derived setters write through SetStepValue, which changes
 * the underlying step only when the value differs and then calls NotifyStepChanged. That method
 * raises change notifications for the property and for Summary, then fires Changed. Code that
 * changes step data without SetStepValue must call NotifyStepChanged itself so that listeners
 * still see the change.
 */
using System.Runtime.CompilerServices;

using CommunityToolkit.Mvvm.ComponentModel;

using RenameFine.Core.Steps;

namespace RenameFine.App.ViewModels;

/// <summary>
/// 名前の変更手順 1 つぶんの ViewModel。
/// 中身は派生クラスが別々に持ち、ここにはパネルで共通して使うものだけを置く。
/// </summary>
public abstract class StepViewModel : ObservableObject
{
	#region パブリック イベント

	/// <summary>
	/// 手順の内容が変わった時に起きる。
	/// </summary>
	public event EventHandler? Changed;

	#endregion

	#region 公開プロパティ

	/// <summary>編集している手順の実体</summary>
	public abstract RenameStep Step { get; }
	public abstract string DisplayName { get; }
	/// <summary>閉じている時の 1 行</summary>
	public abstract string Summary { get; }

	/// <summary>
	/// 手順を使うかどうか。
	/// </summary>
	public bool IsEnabled
	{
		get => this.Step.IsEnabled;
		// The enabled flag lives on the step itself, so toggling it takes the same notify path as
		// any other edit.
		set => this.SetStepValue(this.Step.IsEnabled, value, changed => this.Step.IsEnabled = changed);
	}
	#endregion

	#region 構築

	protected StepViewModel()
	{
	}
	#endregion

	#region パブリック メソッド (モデル)

	/// <summary>
	/// 値が違っていれば実体へ反映し、<see cref="NotifyStepChanged"/> で変更を知らせる。
	/// 値が変わった時は真を返す。
	/// </summary>
	protected bool SetStepValue<T>(T current, T value, Action<T> apply, [CallerMemberName] string? propertyName = null)
	{
		// An equal value returns false with no notification and no Changed event, so assigning the
		// same value again does not trigger anything downstream.
		if (EqualityComparer<T>.Default.Equals(current, value))
			return false;

		apply(value);
		this.NotifyStepChanged(propertyName);
		return true;
	}

	/// <summary>値を変えたが <see cref="SetStepValue{T}"/> を使っていない場所から、変わったことを知らせる。</summary>
	protected void NotifyStepChanged([CallerMemberName] string? propertyName = null)
	{
		// Through CallerMemberName the name defaults to the calling setter, for example Source
		// when called from that property.
		this.OnPropertyChanged(propertyName);
		this.OnPropertyChanged(nameof(this.Summary));
		this.Changed?.Invoke(this, EventArgs.Empty);
	}
	#endregion
}
