// A small replacement for the few parts of Microsoft.VisualBasic that this project calls
// (Debian's Mono has no Microsoft.VisualBasic run-time assembly): the Like operator, CompareMethod
// and Constants.vbCr. Written for this project; it is not Microsoft's code.
using System;

namespace Microsoft.VisualBasic
{
    /// <summary>How texts are compared: Binary by character code, Text ignoring case.</summary>
    public enum CompareMethod
    {
        Binary = 0,
        Text = 1
    }

    public static class Constants
    {
        /// <summary>Carriage return.</summary>
        public const string vbCr = "\r";
    }
}

namespace Microsoft.VisualBasic.CompilerServices
{
    public static class LikeOperator
    {
        /// <summary>
        /// Visual Basic's Like: * any run of characters, ? one character, # one digit,
        /// [list] one character of the list, [!list] one character not in it, ranges as [A-F];
        /// inside brackets *, ?, # and [ are literal, a - first or last is literal, [] matches nothing.
        /// Null texts count as "". An unclosed [ throws ArgumentException.
        /// </summary>
        public static bool LikeString(string Source, string Pattern, CompareMethod CompareOption)
        {
            string s = Source ?? "", p = Pattern ?? "";
            bool text = CompareOption == CompareMethod.Text;
            int si = 0, pi = 0, starP = -1, starS = 0;
            while (si < s.Length)
            {
                int next;
                if (pi < p.Length && p[pi] == '*')
                {
                    starP = ++pi;
                    starS = si;
                    continue;
                }
                if (pi < p.Length && p[pi] == '[' && p.IndexOf(']', pi + 1) == pi + 1)
                {
                    pi += 2; // [] is a zero-length string
                    continue;
                }
                if (pi < p.Length && MatchOne(s[si], p, pi, text, out next))
                {
                    si++;
                    pi = next;
                }
                else if (starP >= 0)
                {
                    si = ++starS; // let the last * take one more character
                    pi = starP;
                }
                else
                    return false;
            }
            while (pi < p.Length && (p[pi] == '*' || (p[pi] == '[' && p.IndexOf(']', pi + 1) == pi + 1)))
                pi += p[pi] == '*' ? 1 : 2;
            return pi == p.Length;
        }

        // Does c match the pattern element at p[i]? next = index after that element.
        private static bool MatchOne(char c, string p, int i, bool text, out int next)
        {
            next = i + 1;
            if (p[i] == '?')
                return true;
            if (p[i] == '#')
                return c >= '0' && c <= '9';
            if (p[i] != '[')
                return Same(c, p[i], text);
            int end = p.IndexOf(']', i + 1);
            if (end < 0)
                throw new ArgumentException("Pattern invalid: [ without ].");
            next = end + 1;
            int k = i + 1;
            bool negate = p[k] == '!' && k + 1 < end;
            if (negate)
                k++;
            bool found = false;
            for (; k < end && !found; k++)
            {
                if (k + 2 < end && p[k + 1] == '-')
                {
                    if (p[k] > p[k + 2])
                        throw new ArgumentException("Pattern invalid: range " + p.Substring(k, 3) + ".");
                    found = InRange(c, p[k], p[k + 2]) || (text && (InRange(char.ToUpper(c), p[k], p[k + 2]) || InRange(char.ToLower(c), p[k], p[k + 2])));
                    k += 2;
                }
                else
                    found = Same(c, p[k], text);
            }
            return found != negate;
        }

        private static bool InRange(char c, char lo, char hi) => c >= lo && c <= hi;

        private static bool Same(char a, char b, bool text) => a == b || (text && char.ToUpper(a) == char.ToUpper(b));
    }
}
