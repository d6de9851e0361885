using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Toolbox
{
    /// <summary>
    /// Numbers in texts: metric decimals and architectural feet-inches (drawing units = inches).
    /// </summary>
    public static class Commons4
    {
        // [-] [feet ' [-] | feet -] [inches [num/den] | num/den] ["]
        private static readonly Regex archRegex = new Regex(
            @"^(?<neg>-)?\s*(?:(?<ft>\d+(?:\.\d+)?)\s*(?:'\s*-?|-)\s*)?" +
            @"(?:(?<in>\d+(?:\.\d+)?)(?:\s+(?<num>\d+)\s*/\s*(?<den>\d+))?|(?<num>\d+)\s*/\s*(?<den>\d+))?\s*""?$");

        /// <summary>
        /// The number that the whole (trimmed) text holds: a decimal in invariant culture ("12.5", "-3", "1e3"),
        /// or feet-inches as LengthToArchitecture writes them, with or without spaces and unit marks
        /// (2'-6 1/2", 2' - 6 1/2", 2-6 1/2, -1'-0 3/16", 6", 2', 3/16"), given back in inches.
        /// error is set true (result 0) when the text holds no number, else false.
        /// </summary>
        public static double ValX(string text, ref bool error)
        {
            string t = (text ?? "").Trim();
            error = false;
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                return value;
            Match m = archRegex.Match(t);
            bool hasNumber = m.Success && (m.Groups["ft"].Success || m.Groups["in"].Success || m.Groups["num"].Success);
            if (!hasNumber || (m.Groups["den"].Success && double.Parse(m.Groups["den"].Value, CultureInfo.InvariantCulture) == 0))
            {
                error = true;
                return 0;
            }
            double inches = Num(m, "ft") * 12 + Num(m, "in");
            if (m.Groups["num"].Success)
                inches += Num(m, "num") / Num(m, "den");
            return m.Groups["neg"].Success ? -inches : inches;
        }

        private static double Num(Match m, string group)
        {
            return m.Groups[group].Success ? double.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>
        /// A length in inches as feet and inches with a reduced fraction of 1/iPrecision, e.g. 2'-6 1/2"
        /// (with blnSpaceBetweenUnits 2' - 6 1/2"; without blnUnitTagOn 2-6 1/2). Feet are left out below
        /// one foot (6 1/2", 3/16"); inches are written when there are feet (2'-0", -1'-0 3/16").
        /// Tolerant: the value is rounded to the nearest 1/iPrecision, so rounding noise and any
        /// remainder under half a step go (30.4999999 gives 2'-6 1/2"). Not tolerant: the value is cut
        /// toward zero to whole steps (only floating point noise of 1e-6 step is absorbed), so the text
        /// never shows more than the value. Either way a fraction that reaches a whole inch or foot
        /// carries over (never 11 16/16"). Negative values get a leading minus. ValX reads the text back.
        /// </summary>
        public static string LengthToArchitecture(double value, bool blnUnitTagOn, bool blnSpaceBetweenUnits, int iPrecision, bool Tolerant)
        {
            double steps = Math.Abs(value) * iPrecision;
            long n = (long)(Tolerant ? Math.Round(steps, MidpointRounding.AwayFromZero) : Math.Floor(steps + 1e-6));
            long feet = n / (12L * iPrecision), inches = n % (12L * iPrecision) / iPrecision, num = n % iPrecision, den = iPrecision;
            long g = num, d = den;
            while (d != 0)
                (g, d) = (d, g % d);
            num /= g;
            den /= g;
            string text = n > 0 && value < 0 ? "-" : "";
            if (feet > 0)
                text += feet + (blnUnitTagOn ? "'" : "") + (blnSpaceBetweenUnits ? " - " : "-");
            if (inches > 0 || num == 0 || feet > 0)
                text += inches + (num > 0 ? " " : "");
            if (num > 0)
                text += num + "/" + den;
            return text + (blnUnitTagOn ? "\"" : "");
        }
    }
}
