/*
 * Setting text parsers: time span, \xNN escapes, event lists.
 */
using System;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class StringTests
    {
        [Fact]
        public void TimeSpanIsTrimmedAndUnparseableGivesNull()
        {
            // Input is trimmed before parsing, so " 2.00:00:00 " gives two days; "1h" and blank
            // text give null.
            Assert.Equal(new TimeSpan(1, 30, 0), SOLNOTECString.toDateTime("01:30:00"));
            Assert.Equal(TimeSpan.FromDays(2), SOLNOTECString.toDateTime(" 2.00:00:00 "));
            Assert.Null(SOLNOTECString.toDateTime("1h"));
            Assert.Null(SOLNOTECString.toDateTime(" "));
        }

        [Fact]
        public void EscapesAreDecodedAndMalformedGivesNull()
        {
            // \x takes exactly two hex digits in either case, so \xfF becomes U+00FF; a backslash
            // not followed by x is kept, so \q stays as backslash q.
            Assert.Equal("a bA\u00ff\\q", SOLNOTECString.toString(@"a\x20b\x41\xfF\q"));
            // Fewer than two digits, a non-hex digit or null input makes the whole result null.
            Assert.Null(SOLNOTECString.toString(@"a\x4"));
            Assert.Null(SOLNOTECString.toString(@"\x4g"));
            Assert.Null(SOLNOTECString.toString(null));
        }

        [Fact]
        public void EventListsKeepRangesAndSkipMalformedEntries()
        {
            // Leading question marks are skipped; reversed, three-part and negative ranges, 40000,
            // text and empty entries are dropped, while 32767 is kept; without bounds, the
            // repeated 41 stays.
            Assert.Equal(new[] { 41, 127, 281, 282, 283, 41 }, SOLNOTECString.toEvents("??41,127,281-283,5-3,1-2-3,40000,x,,-5,41"));
            Assert.Equal(new[] { 32766, 32767 }, SOLNOTECString.toEvents("32766-32767"));
            Assert.Null(SOLNOTECString.toEvents(null));
        }

        [Fact]
        public void ClippedEventListsAreDeduplicatedAndCapped()
        {
            // With bounds 3 and 30 and a limit of 5, 1-10 is clipped to 3 upward, the repeated 5
            // is dropped, and the list stops at five entries before 40 is reached.
            Assert.Equal(new[] { 3, 4, 5, 6, 7 }, SOLNOTECString.toEvents("?1-10,5,40", 3, 30, 5));
            // Items keep their first-seen order, the repeated 9 is dropped, 40000 sits on the
            // upper bound and is kept, and 50000 is dropped.
            Assert.Equal(new[] { 8, 9, 10, 1, 2, 40000 }, SOLNOTECString.toEvents("8-10,9,1-2,40000,50000", 1, 40000));
            // A range ending at int.MaxValue finishes without overflowing.
            Assert.Equal(new[] { 2147483646, 2147483647 }, SOLNOTECString.toEvents("2147483646-2147483647", 0, int.MaxValue));
        }
    }
}
