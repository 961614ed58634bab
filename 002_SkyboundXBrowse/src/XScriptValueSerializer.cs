/*
 * Writes an XScriptValue tree as XJSON text by recursion: ConvertToString starts one builder,
 * Write switches on each value's kind and recurses into array items and object entries, and
 * WriteString quotes both keys and string values. It keeps no state between calls, so the single
 * static instance held by the evaluator base can be reused for every script argument.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace Skybound.XBrowse
{
    /// <summary>
    /// Writes an <see cref="XScriptValue"/> as XJSON text, the form that <see cref="XScriptValue.Parse"/> reads:
    /// JSON plus <c>undefined</c>, and a reference written as <c>{"#":handle}</c>. NaN and the infinities are
    /// written as their script literals.
    /// </summary>
    internal class XScriptValueSerializer
    {
        public string ConvertToString(XScriptValue value)
        {
            var builder = new StringBuilder();
            // A null value is written as "null" instead of failing when Write reads its Kind.
            Write(builder, value ?? XScriptValue.Null);
            return builder.ToString();
        }

        private static void Write(StringBuilder builder, XScriptValue value)
        {
            switch (value.Kind)
            {
                case XScriptValueKind.Null:
                    builder.Append("null");
                    break;
                case XScriptValueKind.Undefined:
                    builder.Append("undefined");
                    break;
                case XScriptValueKind.Boolean:
                    builder.Append(value.ToBoolean() ? "true" : "false");
                    break;
                case XScriptValueKind.Number:
                    double number = value.ToDouble();
                    // "R" with the invariant culture keeps enough digits to read back the same
                    // double and always uses '.', so 1.5 is written "1.5" even under a culture
                    // whose decimal separator is a comma.
                    builder.Append(double.IsNaN(number) ? "NaN" : double.IsPositiveInfinity(number) ? "Infinity" : double.IsNegativeInfinity(number) ? "-Infinity" : number.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case XScriptValueKind.Reference:
                    // Handle 3 is written {"#":3}, the shape the page's decode turns back into the
                    // object it stored at that index.
                    builder.Append("{\"#\":").Append(value.ToInt32().ToString(CultureInfo.InvariantCulture)).Append('}');
                    break;
                case XScriptValueKind.String:
                    WriteString(builder, (string)value);
                    break;
                case XScriptValueKind.Array:
                    builder.Append('[');
                    bool first = true;
                    foreach (XScriptValue item in value.Values)
                    {
                        if (!first) builder.Append(',');
                        Write(builder, item);
                        first = false;
                    }
                    builder.Append(']');
                    break;
                case XScriptValueKind.Object:
                    builder.Append('{');
                    // Keys and values are copied out and paired by index, so Keys and Values must
                    // enumerate in the same order.
                    string[] keys = value.Keys.ToArray();
                    XScriptValue[] values = value.Values.ToArray();
                    for (int i = 0; i < keys.Length; i++)
                    {
                        if (i > 0) builder.Append(',');
                        WriteString(builder, keys[i]);
                        builder.Append(':');
                        Write(builder, values[i]);
                    }
                    builder.Append('}');
                    break;
            }
        }

        private static void WriteString(StringBuilder builder, string text)
        {
            builder.Append('"');
            // Strings are walked as UTF-16 chars, so each half of a surrogate pair is copied as it
            // is.
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        // Control characters and the script line separators are written as \u escapes.
                        if (c < 32 || c == '\u2028' || c == '\u2029')
                            builder.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            builder.Append(c);
                        break;
                }
            }
            builder.Append('"');
        }
    }
}
