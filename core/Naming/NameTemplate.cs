/*
 * Expands name templates in which variables sit in braces, optionally as name:format, and literal
 * braces are written doubled. Variable, PaddingFormat and Escape build text in the form that
 * Expand reads back. Expand walks the template one character at a time: it copies plain
 * characters, collapses each doubled brace to one, and passes each variable's name and format to
 * the caller's resolver. A null answer from the resolver, or any unmatched brace, ends the
 * expansion with a FormatException.
 */
using System.Globalization;
using System.Text;

namespace RenameFine.Core.Naming;

/// <summary>
/// 名前のテンプレート。{name} や {n:000} のように変数を波かっこで囲み、
/// 文字としての波かっこは {{ と }} と 2 つ重ねて書く。
/// </summary>
public static class NameTemplate
{
    /// <summary>"{name}"、書式があれば "{name:format}"。</summary>
    public static string Variable(string name, string format) =>
        string.IsNullOrEmpty(format) ? $"{{{name}}}" : $"{{{name}:{format}}}";

    /// <summary>その桁数までゼロで埋める数値書式 (3 なら "000")。</summary>
    public static string PaddingFormat(int digits) => new('0', Math.Max(1, digits));

    /// <summary>ただの文字をテンプレートに入れられる形にする。</summary>
    public static string Escape(string text) => text.Replace("{", "{{").Replace("}", "}}");

    /// <summary><see cref="Escape"/> を戻す。</summary>
    public static string Unescape(string template) => template.Replace("{{", "{").Replace("}}", "}");

    /// <summary>
    /// 変数を <paramref name="resolve"/> の値で置き換える。知らない変数 (resolve が null を返す) や
    /// 閉じていない波かっこは <see cref="FormatException"/> になる。
    /// </summary>
    internal static string Expand(string template, Func<string, string, string?> resolve)
    {
        var result = new StringBuilder(template.Length);
        for (var at = 0; at < template.Length; at++)
        {
            var c = template[at];
            // Doubled braces are checked before single ones. Each pair emits one brace and skips
            // its second character, so "{{{name}}}" yields "{", then the variable "{name}", then
            // "}".
            if (c == '{' && at + 1 < template.Length && template[at + 1] == '{'
                || c == '}' && at + 1 < template.Length && template[at + 1] == '}')
            {
                result.Append(c);
                at++;
                continue;
            }

            if (c == '}')
            {
                // The position in the message is 1-based, so a stray brace at the very start is
                // reported as character 1.
                throw new FormatException(string.Create(CultureInfo.CurrentCulture,
                    $"{at + 1} 文字目の }} に対応する {{ がありません。"));
            }

            if (c != '{')
            {
                result.Append(c);
                continue;
            }

            // The variable ends at the first closing brace after the opening one, so a format can
            // never contain "}".
            var close = template.IndexOf('}', at + 1);
            if (close < 0)
            {
                throw new FormatException(string.Create(CultureInfo.CurrentCulture,
                    $"{at + 1} 文字目の {{ が閉じていません。"));
            }

            var body = template[(at + 1)..close];
            // Only the first colon splits name from format, so "{mdate:HH:mm}" gives name "mdate"
            // and format "HH:mm". With no colon, the format is empty.
            var colon = body.IndexOf(':');
            var name = colon < 0 ? body : body[..colon];
            var format = colon < 0 ? string.Empty : body[(colon + 1)..];
            result.Append(resolve(name, format)
                ?? throw new FormatException($"{{{body}}} は使えない変数です。"));
            // Moving the index onto the closing brace lets the loop's increment resume just after
            // the variable.
            at = close;
        }

        return result.ToString();
    }
}
