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

            var loc_b = new StringBuilder(input.Length);
            for (var loc_i = 0; loc_i < input.Length; loc_i++)
            {
                // A backslash that is not followed by 'x' is copied unchanged.
                if (input[loc_i] == '\\' && loc_i + 1 < input.Length && input[loc_i + 1] == 'x')
                {
                    // Two more characters are needed; e.g. a trailing "\x4" returns null.
                    if (loc_i + 3 >= input.Length) return null;
                    var loc_hi = hexval(input[loc_i + 2]);
                    var loc_lo = hexval(input[loc_i + 3]);
                    if (loc_hi < 0 || loc_lo < 0) return null;
                    // Example: "\x41" gives 4 << 4 | 1 = 65, appended as 'A'. loc_i then skips the
                    // three characters consumed, and each escape yields one character from 0 to
                    // 255.
                    loc_b.Append((char)((loc_hi << 4) | loc_lo));
                    loc_i += 3;
                }
                else
                {
                    loc_b.Append(input[loc_i]);
                }
            }
            return loc_b.ToString();
        }

        /// <summary>
        /// Returns the value 0-15 of one hex digit of either case, or -1 for any other character.
        /// </summary>
        static int hexval(char loc_c)
        {
            if (loc_c >= '0' && loc_c <= '9') return loc_c - '0';
            if (loc_c >= 'a' && loc_c <= 'f') return loc_c - 'a' + 10;
            if (loc_c >= 'A' && loc_c <= 'F') return loc_c - 'A' + 10;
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

            var loc_events = new List<int>();
            // TrimStart drops every leading '?'.
            var loc_parts = input.TrimStart('?').Split(',');
            foreach (var loc_part in loc_parts)
            {
                if (string.IsNullOrWhiteSpace(loc_part)) continue;
                var loc_ends = loc_part.Split('-');
                // '-' always splits, so negative numbers cannot be written and no entry yields
                // one; "1-2-3" has three parts and is skipped.
                if (loc_ends.Length > 2) continue;

                short loc_low;
                // Values must fit in a short, so "40000" is skipped. The loop counter is an int,
                // so a high end of 32767 does not wrap.
                if (!short.TryParse(loc_ends[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out loc_low)) continue;

                short loc_high;
                if (loc_ends.Length == 1)
                {
                    loc_high = loc_low;
                }
                else if (!short.TryParse(loc_ends[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out loc_high))
                {
                    continue;
                }

                // A reversed range such as "5-3" adds nothing. Duplicates are kept in input order.
                for (int loc_event = loc_low; loc_event <= loc_high; loc_event++) loc_events.Add(loc_event);
            }
            return loc_events;
        }

        /// <summary>
        /// Same entry parse, clipped to an inclusive event-number range (min..max),
        /// deduplicated, and never more than `most` entries.
        /// </summary>
        public static List<int> toEvents(string input, int min, int max, int most = int.MaxValue)
        {
            if (input == null) return null;

            var loc_events = new List<int>();
            var loc_seen = new HashSet<int>();
            var loc_parts = input.TrimStart('?').Split(',');
            foreach (var loc_part in loc_parts)
            {
                if (string.IsNullOrWhiteSpace(loc_part)) continue;
                var loc_ends = loc_part.Split('-');
                if (loc_ends.Length > 2) continue;

                int loc_from;
                // Unlike the overload above, ends are parsed as int; min and max decide the usable
                // span.
                if (!int.TryParse(loc_ends[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out loc_from)) continue;

                int loc_to;
                if (loc_ends.Length == 1)
                {
                    loc_to = loc_from;
                }
                else if (!int.TryParse(loc_ends[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out loc_to))
                {
                    continue;
                }

                // The range is clipped to min..max, and the loop stops once most numbers are held.
                // The long counter keeps max = int.MaxValue from overflowing. Example:
                // "?1-10,5,40" with min 3, max 30 and most 5 gives 3,4,5,6,7.
                for (long loc_event = Math.Max(loc_from, min); loc_event <= Math.Min(loc_to, max) && loc_events.Count < most; loc_event++)
                {
                    // Only the first occurrence of a number is kept, so a repeated 5 adds nothing
                    // and the order stays as first seen.
                    if (loc_seen.Add((int)loc_event)) loc_events.Add((int)loc_event);
                }
            }
            return loc_events;
        }
    }
}
