/*
 * Wraps one rename plan entry as a list row, builds the cell values from it, and loads a thumbnail
 * only when it is needed. The first read of Thumbnail starts a single asynchronous load through
 * the loader. ResetThumbnail advances a version counter so that a load finishing after the row was
 * pointed at another file is dropped. ForgetThumbnail and a new Entry with a different source path
 * both retarget the row this way. Changing Entry or IsApplied raises notifications for the derived
 * properties listed on those fields.
 */
using System.Collections.Generic;
using System.Windows.Media;

using CommunityToolkit.Mvvm.ComponentModel;

using RenameFine.App.Services;
using RenameFine.Core.Model;
using RenameFine.Core.Naming;

namespace RenameFine.App.ViewModels;

/// <summary>
/// 一覧の 1 行ぶん。計画 (<see cref="RenamePlanEntry"/>) を薄く包み、
/// セルに表示する値だけをここで組み立てる。
/// </summary>
public sealed partial class RenameRowViewModel : ObservableObject
{
	#region field

	/// <summary>
	/// When this is null the row never loads a thumbnail, and Thumbnail stays null.
	/// </summary>
	private readonly ThumbnailLoader? _thumbnails;

	/// <summary>サムネイルを読み込むファイルのパス。</summary>
	private string? _thumbnailPath;

	/// <summary>
	/// Stays null until a load returns an image, and is cleared again by ResetThumbnail.
	/// </summary>
	private ImageSource? _thumbnail;

	/// <summary>サムネイルの読み込みを 1 回だけ要求したか。</summary>
	private bool _thumbnailRequested;

	/// <summary>捨てた時に進め、待っていた読み込みを無効にする。</summary>
	private int _thumbnailVersion;

	#endregion

	#region プロパティ

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(SourceName), nameof(NewName), nameof(NewNameSegments),
		nameof(StatusLabel), nameof(StatusDetail), nameof(IsError), nameof(IsChanged), nameof(IsDirectory))]
	private RenamePlanEntry _entry;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(StatusLabel), nameof(IsChanged))]
	private bool _isApplied;
	[ObservableProperty]
	private string _sortValue = string.Empty;

	#endregion

	#region コンストラクター

	public RenameRowViewModel(RenamePlanEntry entry, ThumbnailLoader? thumbnails = null, string? thumbnailPath = null)
	{
		this._entry = entry;
		this._thumbnails = thumbnails;
		// If no separate thumbnail path is given, the image is read from the entry's own source
		// path.
		this._thumbnailPath = thumbnailPath ?? entry.Item.SourcePath;
	}

	#endregion

	#region 表示プロパティ

	public string SourceName => this.Entry.Item.SourceName;
	public string NewName => this.Entry.NewName;

	/// <summary>
	/// Error rows skip the diff and show the whole new name as one segment with a false flag.
	/// </summary>
	public IReadOnlyList<NameSegment> NewNameSegments =>
		this.IsError ? new[] { new NameSegment(this.NewName, false) } : NameDiff.Split(this.SourceName, this.NewName);

	public bool IsDirectory => this.Entry.Item.IsDirectory;
	public bool IsError => this.Entry.IsError;
	/// <summary>
	/// Once applied, a row no longer counts as changed, even if its entry status is still Changed.
	/// </summary>
	public bool IsChanged => !this.IsApplied && this.Entry.Status == RenameItemStatus.Changed;
	public string StatusDetail => this.Entry.StatusDetail;

	/// <summary>
	/// Applied takes precedence over every status, Skipped shares the Unchanged label, and any
	/// status not listed falls to the settings-error label.
	/// </summary>
	public string StatusLabel => this.IsApplied ? "済" : this.Entry.Status switch
	{
		RenameItemStatus.Changed => "変更あり",
		RenameItemStatus.Unchanged => "変更なし",
		RenameItemStatus.Duplicate => "重複",
		RenameItemStatus.InvalidCharacters => "使えない文字",
		RenameItemStatus.TooLong => "長すぎ",
		RenameItemStatus.Skipped => "変更なし",
		_ => "設定エラー",
	};

	/// <summary>
	/// 初めて読まれた時に読み込みを始める。一覧が仮想化しているので、
	/// 見えている行の分だけが読まれる。
	/// </summary>
	public ImageSource? Thumbnail
	{
		get
		{
			this.RequestThumbnail();
			return this._thumbnail;
		}
	}

	#endregion

	#region パブリック メソッド

	/// <summary>移動したパスを指していれば、持っている絵を捨てて読み直させる。</summary>
	public void ForgetThumbnail(MovedPaths moved)
	{
		ArgumentNullException.ThrowIfNull(moved);

		// Only a row whose thumbnail path is covered by the moved paths is reset; other rows keep
		// their images.
		if (moved.Covers(this._thumbnailPath))
		{
			this.ResetThumbnail(this._thumbnailPath);
		}
	}

	#endregion

	#region 内部処理

	private void ResetThumbnail(string? path)
	{
		this._thumbnailPath = path;
		this._thumbnail = null;
		this._thumbnailRequested = false;
		this._thumbnailVersion++;
		// The bound view reads Thumbnail again after this notification, and the getter then starts
		// a fresh load for the new path.
		this.OnPropertyChanged(nameof(this.Thumbnail));
	}

	private async void RequestThumbnail()
	{
		if (this._thumbnailRequested || this._thumbnails is null)
			return;

		// The flag is set before the await, so reads of Thumbnail during the load do not start a
		// second one. If the load returns null, the flag stays set and nothing is retried until a
		// reset.
		this._thumbnailRequested = true;
		var version = this._thumbnailVersion;
		var image = await this._thumbnails.LoadAsync(this._thumbnailPath);

		// The version was captured before the await: if it was 0 and a reset during the load made
		// it 1, the late image is thrown away.
		if (image is null || version != this._thumbnailVersion)
			return;

		this._thumbnail = image;
		this.OnPropertyChanged(nameof(this.Thumbnail));
	}

	partial void OnEntryChanged(RenamePlanEntry? oldValue, RenamePlanEntry newValue)
	{
		// With no previous entry there is nothing to compare against, so the thumbnail is left as
		// it is.
		if (oldValue is null)
			return;

		// 同じファイルを指している間は、画像を読み直さない。
		if (string.Equals(this._thumbnailPath, newValue.Item.SourcePath, StringComparison.OrdinalIgnoreCase))
			return;

		this.ResetThumbnail(newValue.Item.SourcePath);
	}
	#endregion
}
