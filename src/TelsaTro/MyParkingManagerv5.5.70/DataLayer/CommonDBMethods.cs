using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Drawing.Imaging;
using System.Security.Cryptography;

namespace DataLayer
{
    public class CommonDBMethods
    {
        public CommonDBMethods()
        {
        }

        public static int BoolToInt(Boolean value)
        {
            if (value == true)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        public static String DateTimeToString(DateTime date)
        {
            // The ':' is the culture's time separator, and "fff" keeps the milliseconds.
            return date.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        public static String DateTimeToStringDate(DateTime date)
        {
            return date.ToString("yyyy-MM-dd");
        }

        public static String DateTimeNowToString()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        public static String DateTimeToStringDatePortuguese(DateTime time)
        {
            // Day comes first here, unlike DateTimeToStringDate.
            String year = time.Date.ToString("dd-MM-yyyy");
            return year;
        }

        public static Boolean ContainColumn(string columnName, DataTable table)
        {
            DataColumnCollection columns = table.Columns;
            // DataColumnCollection.Contains matches column names case-insensitively.
            if (columns.Contains(columnName))
                return true;
            else
                return false;
        }

        /// <summary>
        /// The hex text depends on Encoding.Default, the platform's default code page, so non-ASCII
        /// input can hash differently between machines.
        /// </summary>
        public static string getMd5Hash(string input)
        {
            // Create a new instance of the MD5CryptoServiceProvider object.
            MD5 md5Hasher = MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hasher.ComputeHash(Encoding.Default.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" writes two lowercase hex digits per byte, so the 16-byte digest becomes 32
                // characters.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        public static bool verifyMd5Hash(string input, string hash)
        {
            // Hash the input.
            string hashOfInput = getMd5Hash(input);

            // Create a StringComparer an compare the hashes.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            // Case is ignored, so an upper-case stored hash still matches.
            return (comparer.Compare(hashOfInput, hash) == 0);
           
        }
    }
}
