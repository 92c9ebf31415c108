/*
 * Tests DataLayer in SQLite mode, with the first two constructor flags true, against a new
 * database file in the temp folder, and tests writing an employee picture to disk. CheckQueries is
 * public and static so that SqlServerModeTests can run the same steps against the SQL Server stub.
 * Its asserts fix what both modes must return: 0 for a successful write, null for a failed select,
 * and QueryResult.ERROR for a failed write.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace DataLayer
{
    public class SQLiteModeTests
    {
        /// <summary>
        /// The GUID path does not exist yet; the SQLite test adds ".db" to use it as a file, and
        /// the picture test uses it as a folder that has to be created.
        /// </summary>
        static string NewFolder() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        [Fact]
        public void QueriesRunOnSQLiteFile()
        {
            CheckQueries(new DataLayer("Data Source=" + NewFolder() + ".db", true, true, "5.5.70", ""));
        }

        // The calls of both modes: create, insert, select, update, delete, and a query with an error.
        public static void CheckQueries(DataLayer data)
        {
            data.InsertQuery("CREATE TABLE Plates (id int, plate nvarchar(20))");
            Assert.Equal(0, data.InsertQuery("INSERT INTO Plates VALUES (1, 'AA-00-01')"));
            data.InsertQuery("INSERT INTO Plates VALUES (2, 'AA-00-02')", "id");
            Assert.Equal(2, data.SelectQuery("SELECT * FROM Plates").Rows.Count);
            Assert.Equal(0, data.UpateQuery("UPDATE Plates SET plate = 'BB-11-22' WHERE id = 2"));
            Assert.Equal(0, data.DeleteQuery("DELETE FROM Plates WHERE id = 1"));
            DataRowCollection rows = data.SelectQuery("SELECT id, plate FROM Plates").Rows;
            Assert.Equal(1, rows.Count);
            // id comes back as a long (2L) in both modes: SQLite integers are 64-bit, and the stub
            // sends integer columns as bigint.
            Assert.Equal(2L, rows[0]["id"]);
            Assert.Equal("BB-11-22", rows[0]["plate"]);

            Assert.Null(data.SelectQuery("SELECT * FROM Missing"));
            Assert.Equal((int)DataLayer.QueryResult.ERROR, data.InsertQuery("INSERT INTO Missing VALUES (1)"));
        }

        [Fact]
        public void EmployeePictureIsSavedInNewFolder()
        {
            string folder = NewFolder();
            MemoryStream image = new MemoryStream();
            new Bitmap(3, 2).Save(image, ImageFormat.Png);

            // The folder does not exist yet, so this passes only if SaveEmployeePicture creates
            // it; decoding the file again as a 3×2 bitmap shows the bytes were written intact.
            Assert.Equal(0, new DataLayer().SaveEmployeePicture(image.ToArray(), "employee.png", folder));

            using (Bitmap saved = new Bitmap(Path.Combine(folder, "employee.png")))
            {
                Assert.Equal(new Size(3, 2), saved.Size);
            }
        }
    }
}
