// Stand-in for the Cliver DateTimeRoutines library, which no registry here serves: only the
// members that Parser.GetDate calls, finding a US-style date inside free text.
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Cliver
{
    public static class DateTimeRoutines
    {
        public enum DateTimeFormat
        {
            USA_DATE
        }

        public class ParsedDateTime
        {
            public DateTime DateTime;
        }

        /// <summary>
        /// Finds the first date written month first, as "03/15/2024", "3-15-24" or "Mar 15, 2024",
        /// anywhere in the text; false when the text holds none.
        /// </summary>
        public static bool TryParseDate(string text, DateTimeFormat format, out ParsedDateTime parsed)
        {
            parsed = null;
            var m = Regex.Match(text, @"\b(\d{1,2})[/.-](\d{1,2})[/.-](\d{4}|\d{2})\b");
            if (m.Success)
                return Make(m.Groups[3].Value, int.Parse(m.Groups[1].Value), m.Groups[2].Value, out parsed);
            m = Regex.Match(text, @"\b(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)[a-z]*\.?\s+(\d{1,2})(?:st|nd|rd|th)?,?\s+(\d{4})\b", RegexOptions.IgnoreCase);
            if (m.Success)
                return Make(m.Groups[3].Value, DateTime.ParseExact(m.Groups[1].Value, "MMM", CultureInfo.InvariantCulture).Month, m.Groups[2].Value, out parsed);
            return false;
        }

        private static bool Make(string year, int month, string day, out ParsedDateTime parsed)
        {
            parsed = null;
            var y = int.Parse(year);
            if (y < 100)
                y = CultureInfo.InvariantCulture.Calendar.ToFourDigitYear(y);
            var d = int.Parse(day);
            if (month < 1 || month > 12 || d < 1 || d > DateTime.DaysInMonth(y, month))
                return false;
            parsed = new ParsedDateTime { DateTime = new DateTime(y, month, d) };
            return true;
        }
    }
}
