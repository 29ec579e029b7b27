/*
 * Holds the user settings, snaps size values to their allowed choices, and reads and writes them
 * as JSON at one file path. Load and Save both pass through Clamped, so sizes outside the choices
 * are neither returned nor written.
 */
namespace RenameFine.App.Services;

using RenameFine.Core;
using RenameFine.Core.Engine;

/// <summary>サムネイル?????????????????????????</summary>
public sealed record RenameSettings
{
    public int ThumbnailPixelSize { get; init; } = AppConstants.Thumbnails.DefaultPixelSize;

    public bool ShowThumbnails { get; init; } = AppConstants.Thumbnails.DefaultVisible;

    public int MaxItems { get; init; } = AppConstants.Loading.DefaultMaxItems;

    public WindowPlacement? Window { get; init; }

    /// <summary>サムネイルを揃える＝選べる設定値</summary>
    /// <remarks>起動中に変えられる範囲を明示し、読み込みと保存のどちらでも同じ値域に揃える。</remarks>
    public RenameSettings Clamped()
    {
        // Window is run through Usable only when it is present. A null window stays null.
        return this with { ThumbnailPixelSize = Nearest(ThumbnailPixelSize, AppConstants.Thumbnails.PixelSizeChoices), MaxItems = Nearest(MaxItems, AppConstants.Loading.MaxItemsChoices), Window = Window?.Usable() };
    }

    /// <summary>値に近い候補?????????????????????????</summary>
    private static int Nearest(int value, IReadOnlyList<int> choices)
    {
        // Choices must hold at least one value. Because of the strict less-than, ties keep the
        // earlier choice: with 16, 32, 64 and the value 48, both 32 and 64 are 16 away, and 32
        // wins.
        int nearest = choices[0];
        foreach (int choice in choices)
        {
            if (Math.Abs(choice - value) < Math.Abs(nearest - value))
            {
                nearest = choice;
            }
        }

        return nearest;
    }
}

/// <summary>設定を保存</summary>
public sealed class SettingsStore
{
    private readonly string _filePath;

    public SettingsStore()
        : this(RenamePaths.SettingsFilePath)
    {
    }

    /// <exception cref="ArgumentException">filePath が空 / 空白</exception>
    public SettingsStore(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        _filePath = filePath;
    }

    /// <summary>設定を?????????????????????</summary>
    /// <remarks>保存先が壊?????????????</remarks>
    public RenameSettings Load()
    {
        // When TryRead gives null, the defaults are used, and they are clamped like stored values.
        return (JsonFile.TryRead<RenameSettings>(_filePath) ?? new RenameSettings()).Clamped();
    }

    /// <summary>設定を保存</summary>
    /// <exception cref="ArgumentNullException">settings が null</exception>
    public void Save(RenameSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The stored values are clamped. Clamped copies the record with `with`, so the caller's
        // settings are not changed.
        JsonFile.Write(_filePath, settings.Clamped());
    }
}
