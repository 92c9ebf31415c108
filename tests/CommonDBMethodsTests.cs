/*
 * Checks CommonDBMethods' database-free helpers: formatting dates for query text, converting a
 * bool to an int, looking up a column in a DataTable, and MD5 password hashing and verification.
 */
using System;
using System.Data;
using System.Globalization;
using Xunit;

namespace DataLayer
{
    public class CommonDBMethodsTests
    {
        [Fact]
        public void ValuesAreFormattedForQueries()
        {
            // 42 milliseconds and single-digit hour, minute and second check that the formatter
            // pads with zeros, as in "09:05:07.042".
            DateTime date = new DateTime(2026, 12, 10, 9, 5, 7, 42);
            Assert.Equal("2026-12-10 09:05:07.042", CommonDBMethods.DateTimeToString(date));
            Assert.Equal("2026-12-10", CommonDBMethods.DateTimeToStringDate(date));
            Assert.Equal("10-12-2026", CommonDBMethods.DateTimeToStringDatePortuguese(date));
            // The current-time string is parsed back with the same pattern, so a change of format
            // fails here. The range check also needs local time: a UTC string would be off by the
            // local offset, unless that offset is zero.
            DateTime now = DateTime.ParseExact(CommonDBMethods.DateTimeNowToString(), "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            Assert.InRange(DateTime.Now - now, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            Assert.Equal(1, CommonDBMethods.BoolToInt(true));
            Assert.Equal(0, CommonDBMethods.BoolToInt(false));

            DataTable table = new DataTable();
            table.Columns.Add("plate");
            Assert.True(CommonDBMethods.ContainColumn("plate", table));
            Assert.False(CommonDBMethods.ContainColumn("name", table));
        }

        [Fact]
        public void PasswordHashIsVerified()
        {
            string hash = CommonDBMethods.getMd5Hash("password");
            Assert.Equal("5f4dcc3b5aa765d61d8327deb882cf99", hash);
            // An upper-cased hash still verifies, so verification ignores case, while "Password"
            // with a capital P fails against the lower-case word's hash.
            Assert.True(CommonDBMethods.verifyMd5Hash("password", hash.ToUpperInvariant()));
            Assert.False(CommonDBMethods.verifyMd5Hash("Password", hash));
        }
    }
}
