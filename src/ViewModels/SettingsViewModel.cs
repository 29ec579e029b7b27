/*
 * Copies three values from the given settings into observable fields for editing. ToSettings
 * starts from the original record, replaces those three values with a with-expression and passes
 * the result through Clamped. Every other setting therefore carries over unchanged, and the
 * instance that was passed in is never modified.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using RenameFine.App.Services;

namespace RenameFine.App.ViewModels;

/// <summary>
/// 環境設定の内容。渡された設定には触らず、
/// <see cref="ToSettings"/> で新しい設定を作って返す。
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
	#region field

	private readonly RenameSettings _original;

	#endregion

	#region コンストラクター

	public SettingsViewModel(RenameSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings);

		// The original is kept only as the base record for the with-expression in ToSettings.
		this._original = settings;

		this._showThumbnails = settings.ShowThumbnails;
		this._thumbnailPixelSize = settings.ThumbnailPixelSize;
		this._maxItems = settings.MaxItems;
	}

	/// <summary>
	/// 既定の設定で作る。
	/// </summary>
	public SettingsViewModel()
		: this(new RenameSettings())
	{
	}

	#endregion

	#region プロパティ

	[ObservableProperty]
	private bool _showThumbnails;
	[ObservableProperty]
	private int _thumbnailPixelSize;
	[ObservableProperty]
	private int _maxItems;

	/// <summary>
	/// The choice lists come from shared constants, so the dialog offers the same sizes and limits
	/// as the rest of the app.
	/// </summary>
	public IReadOnlyList<int> ThumbnailSizeChoices => AppConstants.Thumbnails.PixelSizeChoices;
	public IReadOnlyList<int> MaxItemsChoices => AppConstants.Loading.MaxItemsChoices;

	#endregion

	#region パブリック メソッド

	/// <summary>元の値へ ViewModel が触らない項目を足し戻し、上限内へ収めた結果を返す。</summary>
	public RenameSettings ToSettings()
		=> (this._original with
		{
			ShowThumbnails = this.ShowThumbnails,
			ThumbnailPixelSize = this.ThumbnailPixelSize,
			MaxItems = this.MaxItems,
		}).Clamped();

	#endregion
}
