/*
 * Turns dates and byte counts into fixed, culture-independent text for the sort columns, so the
 * output does not change with the user's locale.
 */
using System.Globalization;

namespace RenameFine.Core.Naming;

/// <summary>並べ替えの欄に出す値の文字列。</summary>
public static class ValueFormatter
{
    private static readonly string[] SizeUnits = ["KB", "MB", "GB", "TB"];

    /// <summary>"2012/09/17 22:00" の形。</summary>
    public static string DateTime(System.DateTime value) =>
        value.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>1024 未満はバイト、それ以上は "1.5 MB" のように小数 1 桁まで。</summary>
    public static string Size(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes.ToString(CultureInfo.InvariantCulture)} B";
        }

        // The value is divided by 1024 until it drops below 1024 or reaches TB, the last unit. For
        // example, 1572864 bytes divides twice to 1.5 and prints "1.5 MB", and anything larger
        // than TB stays in TB. Because bytes is at least 1024 here, the loop runs at least once
        // and unit is never left at -1.
        double value = bytes;
        var unit = -1;
        while (value >= 1024 && unit < SizeUnits.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return $"{value.ToString("0.#", CultureInfo.InvariantCulture)} {SizeUnits[unit]}";
    }
}
