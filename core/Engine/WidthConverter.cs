/*
 * Converts characters between full and half width by category, as set in a WidthStep: katakana,
 * Latin letters, digits, and symbols together with spaces. Each character is checked first against
 * the half-width katakana table and then against the full-width table after splitting off voiced
 * marks. Anything else is classified by Category and shifted by FullOffset. A category set to
 * neither Full nor Half is left unchanged.
 */
using System.Text;
using RenameFine.Core.Steps;

namespace RenameFine.Core.Engine;

/// <summary>文字の種類ごとに全角と半角を変える。</summary>
internal static class WidthConverter
{
    /// <summary>U+FF61 から U+FF9F までの半角カタカナ。</summary>
    private const string HalfKatakana =
        "｡｢｣､･ｦｧｨｩｪｫｬｭｮｯｰｱｲｳｴｵｶｷｸｹｺｻｼｽｾｿﾀﾁﾂﾃﾄﾅﾆﾇﾈﾉﾊﾋﾌﾍﾎﾏﾐﾑﾒﾓﾔﾕﾖﾗﾘﾙﾚﾛﾜﾝﾞﾟ";

    /// <summary><see cref="HalfKatakana"/> と同じ並びの全角。</summary>
    private const string FullKatakana =
        "。「」、・ヲァィゥェォャュョッーアイウエオカキクケコサシスセソタチツテトナニヌネノハヒフヘホマミムメモヤユヨラリルレロワン゛゜";

    private const char HalfVoiced = '\uFF9E';
    private const char HalfSemiVoiced = '\uFF9F';
    private const char CombiningVoiced = '\u3099';
    private const char CombiningSemiVoiced = '\u309A';

    /// <summary>半角の ASCII と全角の英数記号 (U+FF01 から) の差。</summary>
    private const int FullOffset = 0xFEE0;

    public static string Convert(string text, WidthStep step)
    {
        var result = new StringBuilder(text.Length);
        for (var at = 0; at < text.Length; at++)
        {
            var c = text[at];
            // The two tables line up by position, so an index found in one picks the counterpart
            // in the other.
            var half = HalfKatakana.IndexOf(c);
            if (half >= 0)
            {
                if (step.Katakana != CharWidth.Full)
                {
                    result.Append(c);
                }
                else if (at + 1 < text.Length && WithMark(FullKatakana[half], text[at + 1]) is { } voiced)
                {
                    // ｶﾞ は 2 文字で 1 つのガになる。
                    result.Append(voiced);
                    // The mark is consumed together with the kana, so the loop skips it.
                    at++;
                }
                else
                {
                    result.Append(FullKatakana[half]);
                }

                continue;
            }

            // 分解するのは和文の記号とカナの範囲だけ (ほかの文字には対になるカナがない)。
            var decomposed = c is >= '\u3000' and <= '\u30FF'
                ? c.ToString().Normalize(NormalizationForm.FormD)
                : c.ToString();
            // A full-width voiced kana such as ガ decomposes into カ plus a combining mark, so
            // looking up the first character finds the base kana.
            var full = FullKatakana.IndexOf(decomposed[0]);
            if (full >= 0)
            {
                // When katakana is not set to Half, the original character is kept rather than its
                // decomposed form.
                result.Append(step.Katakana == CharWidth.Half ? ToHalfKatakana(full, decomposed) : c.ToString());
                continue;
            }

            // The space pair is handled separately because U+3000 and U+0020 are not FullOffset
            // apart. For example, "A" (U+0041) plus FullOffset is U+FF21.
            result.Append(Category(c, step) switch
            {
                CharWidth.Full when c == ' ' => '\u3000',
                CharWidth.Half when c == '\u3000' => ' ',
                CharWidth.Full when c is > ' ' and <= '~' => (char)(c + FullOffset),
                CharWidth.Half when c is >= '\uFF01' and <= '\uFF5E' => (char)(c - FullOffset),
                _ => c,
            });
        }

        return result.ToString();
    }

    /// <summary>英字・数字・記号とスペースのどれか。どれでもなければ None。</summary>
    private static CharWidth Category(char c, WidthStep step)
    {
        // A full-width character is first mapped to its ASCII counterpart, so both widths fall
        // into the same category.
        var ascii = c is >= '\uFF01' and <= '\uFF5E' ? (char)(c - FullOffset) : c;
        if (c is ' ' or '\u3000')
        {
            return step.Symbol;
        }

        if (ascii is < '!' or > '~')
        {
            return CharWidth.None;
        }

        return char.IsAsciiLetter(ascii) ? step.Latin : char.IsAsciiDigit(ascii) ? step.Digit : step.Symbol;
    }

    /// <summary>全角のカナに濁点か半濁点を付けた 1 文字。付けられなければ null。</summary>
    private static string? WithMark(char kana, char mark)
    {
        if (mark is not (HalfVoiced or HalfSemiVoiced))
        {
            return null;
        }

        var composed = string.Concat(kana, mark == HalfVoiced ? CombiningVoiced : CombiningSemiVoiced)
            .Normalize(NormalizationForm.FormC);
        // A kana with no voiced form, such as ア, does not compose into one character. The result
        // is then null, and the mark is converted on the next pass as ゛.
        return composed.Length == 1 ? composed : null;
    }

    private static string ToHalfKatakana(int index, string decomposed)
    {
        var kana = HalfKatakana[index].ToString();
        // A composed kana becomes the half-width base followed by a separate ﾞ or ﾟ, so ガ turns
        // into two characters.
        return decomposed.Length == 2 && decomposed[1] is CombiningVoiced or CombiningSemiVoiced
            ? kana + (decomposed[1] == CombiningVoiced ? HalfVoiced : HalfSemiVoiced)
            : kana;
    }
}
