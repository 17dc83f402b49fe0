/*
 * Static parsers for setting text: a time span, a string with \xNN escapes, and comma-separated
 * event-number lists, where the second form also clips, deduplicates and caps the list. Each
 * returns null for null input, and number and time parsing use the invariant culture, so regional
 * settings do not change the results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECString
    {
        /// <summary>
        /// String as a time span - null when empty or not parseable
        /// </summary>
        public static TimeSpan? toDateTime(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;
            TimeSpan value;
            // Example: "01:30:00" gives 1 h 30 min, and " 2.00:00:00 " gives 2 days after
            // trimming; text such as "1h" gives null.
            if (!TimeSpan.TryParse(input.Trim(), CultureInfo.InvariantCulture, out value)) return null;
            return value;
        }

        /// <summary>
        /// String with inline \xNN escape sequences decoded, e.g. "a\x20b" -> "a b" -
        /// null when an escape is malformed (\x not followed by two hex digits).
        /// Non-escape text passes through unchanged.
        /// </summary>
        public static string toString(string input)
        {
            if (input == null) return null;

            var result = new StringBuilder(input.Length);
            for (var i = 0; i < input.Length; i++)
            {
                // A backslash that is not followed by 'x' is copied unchanged.
                if (input[i] == '\\' && i + 1 < input.Length && input[i + 1] == 'x')
                {
                    // Two more characters are needed; e.g. a trailing "\x4" returns null.
                    if (i + 3 >= input.Length) return null;
                    var hi = hexval(input[i + 2]);
                    var lo = hexval(input[i + 3]);
                    if (hi < 0 || lo < 0) return null;
                    // Example: "\x41" gives 4 << 4 | 1 = 65, appended as 'A'. i then skips the
                    // three characters consumed, and each escape yields one character from 0 to
                    // 255.
                    result.Append((char)((hi << 4) | lo));
                    i += 3;
                }
                else
                {
                    result.Append(input[i]);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns the value 0-15 of one hex digit of either case, or -1 for any other character.
        /// </summary>
        static int hexval(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        /// <summary>
        /// Comma-separated entries flattened into an ordered event-number list - each
        /// entry a single number ("1") or an inclusive dash range ("41-60"), with any
        /// leading "?" ignored - e.g. "?41,127,281-300" -> 41,127,281,...,300.
        /// A malformed entry is skipped - the rest still come back.
        /// </summary>
        public static List<int> toEvents(string input)
        {
            if (input == null) return null;

            var events = new List<int>();
            // TrimStart drops every leading '?'.
            var parts = input.TrimStart('?').Split(',');
            foreach (var part in parts)
            {
                if (string.IsNullOrWhiteSpace(part)) continue;
                var ends = part.Split('-');
                // '-' always splits, so negative numbers cannot be written and no entry yields
                // one; "1-2-3" has three parts and is skipped.
                if (ends.Length > 2) continue;

                short low;
                // Values must fit in a short, so "40000" is skipped. The loop counter is an int,
                // so a high end of 32767 does not wrap.
                if (!short.TryParse(ends[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out low)) continue;

                short high;
                if (ends.Length == 1)
                {
                    high = low;
                }
                else if (!short.TryParse(ends[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out high))
                {
                    continue;
                }

                // A reversed range such as "5-3" adds nothing. Duplicates are kept in input order.
                for (int number = low; number <= high; number++) events.Add(number);
            }
            return events;
        }

        /// <summary>
        /// Same entry parse, clipped to an inclusive event-number range (min..max),
        /// deduplicated, and never more than `most` entries.
        /// </summary>
        public static List<int> toEvents(string input, int min, int max, int most = int.MaxValue)
        {
            if (input == null) return null;

            var events = new List<int>();
            var seen = new HashSet<int>();
            var parts = input.TrimStart('?').Split(',');
            foreach (var part in parts)
            {
                if (string.IsNullOrWhiteSpace(part)) continue;
                var ends = part.Split('-');
                if (ends.Length > 2) continue;

                int from;
                // Unlike the overload above, ends are parsed as int; min and max decide the usable
                // span.
                if (!int.TryParse(ends[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out from)) continue;

                int to;
                if (ends.Length == 1)
                {
                    to = from;
                }
                else if (!int.TryParse(ends[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out to))
                {
                    continue;
                }

                // The range is clipped to min..max, and the loop stops once most numbers are held.
                // The long counter keeps max = int.MaxValue from overflowing. Example:
                // "?1-10,5,40" with min 3, max 30 and most 5 gives 3,4,5,6,7.
                for (long number = Math.Max(from, min); number <= Math.Min(to, max) && events.Count < most; number++)
                {
                    // Only the first occurrence of a number is kept, so a repeated 5 adds nothing
                    // and the order stays as first seen.
                    if (seen.Add((int)number)) events.Add((int)number);
                }
            }
            return events;
        }
    }
}
