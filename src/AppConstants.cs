/*
 * Central compile-time settings for the app: file loading limits, thumbnail sizes, date formats,
 * column widths, error log limits, the row removal key, pane ratios, regular expression patterns
 * and sequence number digit ranges.
 */
using System.IO;
using System.Windows.Input;

namespace RenameFine.App;

public static class AppConstants
{
    public static class Loading
    {
        public const int DefaultMaxItems = 5000;
        public const int MaxCachedPhotoDates = 20_000;
        public const int TakenTimeReaders = 8;
        public const int TakenTimeProgressStep = 50;
        /// <summary>
        /// The two flags are combined with OR, so a mask test against this value matches a file
        /// that has either attribute set.
        /// </summary>
        public const FileAttributes HiddenFromFolder = FileAttributes.Hidden | FileAttributes.System;
        public static readonly int[] MaxItemsChoices = [500, 1000, 2000, 5000, 10000, 50000, 100000];
    }

    public static class Thumbnails
    {
        public const int DefaultPixelSize = 64;
        public const bool DefaultVisible = true;
        public const int MaxCachedThumbnails = 1000;
        public static readonly int[] PixelSizeChoices = [32, 48, 64, 96, 128, 192, 256];
    }

    public static class DateStep
    {
        public const string CompactFormat = "yyyyMMdd";
        public const string HyphenatedFormat = "yyyy-MM-dd";
        public const string JapaneseFormat = "yyyy年M月d日";
        public const string WithTimeFormat = "yyyyMMdd_HHmm";
        /// <summary>
        /// A fixed sample moment; formatted with CompactFormat it gives "20120917", and with
        /// WithTimeFormat it gives "20120917_2200".
        /// </summary>
        public static readonly System.DateTime SampleTime = new(2012, 9, 17, 22, 0, 0);
    }

    public static class Columns
    {
        public const double ThumbnailPadding = 12;
        public const double SortWidth = 124;
        public const double StatusWidth = 104;
        public const double ScrollBarAllowance = 28;
        public const double MinNameWidth = 160;
    }

    public static class Defaults
    {
        public const string NewNameTemplate = "{name}";
    }

    public static class ErrorLog
    {
        public const string TimestampFormat = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// 1024 * 1024 is 1,048,576 bytes.
        /// </summary>
        public const long MaxBytes = 1024 * 1024;
    }

    public static class Input
    {
        public const char WordSeparator = ',';
    }

    public static class Keys
    {
        public const Key RemoveRows = Key.Delete;
    }

    public static class Panes
    {
        /// <summary>
        /// The default of about 0.667 lies inside the 0.25 to 0.85 range set below.
        /// </summary>
        public const double DefaultListRatio = 2.0 / 3.0;
        public const double MinListRatio = 0.25;
        public const double MaxListRatio = 0.85;
    }

    public static class RegexPatterns
    {
        /// <summary>
        /// One alternative matches a group at the start of the name plus its trailing spaces, and
        /// the other matches spaces plus a group anywhere else. Both ASCII and full-width brackets
        /// are accepted, so "(draft) report" yields "(draft) ".
        /// </summary>
        public const string Parentheses = @"(?:^[(（][^)）]*[)）]\s*|\s*[(（][^)）]*[)）])";
        public const string Brackets = @"(?:^[\[［【][^\]］】]*[\]］】]\s*|\s*[\[［【][^\]］】]*[\]］】])";
        public const string LeadingNumber = @"^\d+[\s_.\-]+";
        /// <summary>
        /// Only space, underscore and hyphen may come before the final digits, so "photo_12"
        /// matches "_12".
        /// </summary>
        public const string TrailingNumber = @"[\s_\-]+\d+$";
        public const string Digits = @"\d+";
        public const string Spaces = @"\s+";
        public const string OuterSpaces = @"(?:^\s+|\s+$)";
        /// <summary>
        /// The lookbehind stops a match from starting inside a longer run of digits. Each separator
        /// is optional, so both "2012-09-17" and "20120917" match.
        /// </summary>
        public const string Date = @"(?<!\d)(?:19|20)\d{2}[-_.]?(?:0[1-9]|1[0-2])[-_.]?(?:0[1-9]|[12]\d|3[01])";
    }

    public const string PartSeparator = "_";

    public static class SequenceStep
    {
        public const int DefaultDigits = 3;
        public const int MinDigits = 1;
        /// <summary>
        /// DefaultDigits of 3 lies within this 1 to 9 range.
        /// </summary>
        public const int MaxDigits = 9;
        public const int MaxListedDigits = 4;
        public const int SampleCount = 3;
        public const int SampleStart = 1;
    }
}
