/*
 * Turns a typed weight into a decimal with at most two fractional digits. TryParse trims the input
 * and maps Arabic digits and separators to ASCII. It then decides whether '.' or ',' is the
 * decimal mark, using HasValidGrouping to check the thousands groups. Finally it rewrites the text
 * in invariant form, parses it and checks the range.
 */
using System.Globalization;
using System.Text;

namespace ZalvoFen.Wpf.ViewModels;

/// <summary>
/// تحليل إدخال الوزن في واجهة تصفية المشتريات: يدعم الفاصلة والنقطة كفاصل عشري، وأرقام عربية وهندية،
/// ويميز فاصل الآلاف عن الفاصل العشري بحيث لا يُقبل "536,71" ولا "536.22" على أنهما قيمة واحدة بخطأ فادح (١٠٠×).
/// </summary>
public static class TradeInWeightInputParser
{
    // Must match the SQL decimal(18,2) maximum
    private static readonly decimal MaxSqlDecimal18Scale2 =
        new(-1486618625, 232830643, 0, false, 2);

    public static bool TryParse(string input, CultureInfo culture, out decimal weight)
    {
        weight = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string normalized = NormalizeDigitsAndSeparators(input.Trim());
        // Whitespace left inside the text, as in "1 234", rejects the input instead of being read
        // as a group separator.
        if (normalized.Length == 0 || normalized.Any(char.IsWhiteSpace))
            return false;

        string decimalSep = culture.NumberFormat.NumberDecimalSeparator;
        string groupSep = culture.NumberFormat.NumberGroupSeparator;

        int lastDot = normalized.LastIndexOf('.');
        int lastComma = normalized.LastIndexOf(',');

        // فاصل عشري داخلي (مثل 1,234.56 أو 1.234,56) يحدد النمط، حتى لو تداخل الرمزان —
        // وإلا فلن تُعترض القيم التي يصل مزج العلامات فيها إلى عدة فواصل عشرية.
        if (lastDot >= 0 && lastComma >= 0)
        {
            // When both marks appear, the rightmost one is the decimal mark: in "1.234,56" that is
            // ',' at index 5, so '.' is removed and ',' becomes '.', giving "1234.56".
            int decimalIdx = Math.Max(lastDot, lastComma);
            char decimalMark = normalized[decimalIdx];
            char groupMark = decimalMark == '.' ? ',' : '.';

            int decimalMarkCount = normalized.Count(c => c == decimalMark);
            if (decimalMarkCount != 1 || !HasValidGrouping(normalized, groupMark, decimalMark))
                return false;

            normalized = normalized.Replace(groupMark.ToString(), string.Empty, StringComparison.Ordinal)
                .Replace(decimalMark, '.');
        }
        else
        {
            int markIdx = Math.Max(lastDot, lastComma);
            if (markIdx >= 0)
            {
                char mark = normalized[markIdx];
                int fractionLen = normalized.Length - markIdx - 1;

                bool markMatchesCultureDecimal = decimalSep.Length == 1 && mark == decimalSep[0];
                // A lone mark followed by exactly three digits is a group separator only if it is
                // the culture's group separator and the grouping is valid. Otherwise it is decimal
                // if it is the culture's decimal mark or has one or two digits after it, so "12,5"
                // gives 12.5 in any culture.
                bool markMatchesCultureGroup = groupSep.Length == 1 && mark == groupSep[0] && fractionLen == 3;

                if (markMatchesCultureGroup &&
                    HasValidGrouping(normalized, mark, null))
                {
                    normalized = normalized.Replace(mark.ToString(), string.Empty, StringComparison.Ordinal);
                }
                else if (markMatchesCultureDecimal || fractionLen is >= 1 and <= 2)
                {
                    // A repeated lone mark, as in "1,2,34", is rejected.
                    if (normalized.Count(c => c == mark) != 1)
                        return false;
                    normalized = normalized.Replace(mark, '.');
                }
                else
                {
                    return false;
                }
            }
        }

        if (!decimal.TryParse(normalized, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out weight))
            return false;

        // The rounding check rejects more than two fractional digits: 1.234 fails, while 1.230
        // equals 1.23 and passes.
        if (weight <= 0 || weight > MaxSqlDecimal18Scale2 || decimal.Round(weight, 2) != weight)
            return false;

        return true;
    }

    private static bool HasValidGrouping(string value, char groupMark, char? decimalMark)
    {
        // Only the signless part before the decimal mark is checked. After the first group (1–3
        // digits), each later group must have exactly three digits, so "1234,567" fails.
        string integer = decimalMark.HasValue ? value[..value.LastIndexOf(decimalMark.Value)] : value;
        integer = integer.TrimStart('+', '-');

        var groups = integer.Split(groupMark);
        if (groups.Length == 1)
            return true;

        if (groups[0].Length is < 1 or > 3 || groups[0].Any(c => !char.IsAsciiDigit(c)))
            return false;

        return groups.Skip(1).All(g => g.Length == 3 && g.All(char.IsAsciiDigit));
    }

    private static string NormalizeDigitsAndSeparators(string input)
    {
        // Maps one character to one character, so mark positions keep their meaning.
        var sb = new StringBuilder(input.Length);
        foreach (char ch in input)
        {
            if (ch is >= '\u0660' and <= '\u0669')
                sb.Append((char)('0' + (ch - '\u0660')));
            else if (ch is >= '\u06F0' and <= '\u06F9')
                sb.Append((char)('0' + (ch - '\u06F0')));
            else if (ch is '\u060C' or '\u066B' or '\u066C')
                sb.Append(ch == '\u066B' ? '.' : ',');
            else
                sb.Append(ch);
        }

        return sb.ToString();
    }
}
