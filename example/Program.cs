// Uses the DataLayer as MyParkingManager does. Usage: mono Example.exe PICTURE EMPLOYEE_PICTURES_FOLDER
using System;
using System.Configuration;
using System.Data;
using System.IO;
using DataLayer;
using log4net.Config;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            BasicConfigurator.Configure();
            // ConnectionStrings gives null for a name missing from the application config, so
            // reading ConnectionString here then throws a NullReferenceException.
            string connection = ConfigurationManager.ConnectionStrings["MyDbConnSQLServer"].ConnectionString;
            // The same constructor is called further down with true, true and a SQLite file; here
            // the first two arguments are false, and the application's base folder is passed last.
            DataLayer.DataLayer data = new DataLayer.DataLayer(connection, false, false, "5.5.70", AppDomain.CurrentDomain.BaseDirectory);
            Console.WriteLine("Database version: " + data.GetDatabaseVersion());

            // args[0] is the picture path and args[1] the employee pictures folder; with fewer
            // arguments this indexing throws before anything is stored.
            byte[] picture = File.ReadAllBytes(args[0]);
            string fileName = Path.GetFileName(args[0]);
            Console.WriteLine("LPR picture stored: " + data.SaveLprPicture(fileName, picture, "AA-00-01", Guid.NewGuid().ToString()));
            // A second DataLayer from the parameterless constructor runs this query, and it lists
            // every row of LprInfoReceived, not only the one just saved.
            foreach (DataRow row in new DataLayer.DataLayer().SelectQuery("SELECT plate, imageName, imageBytes FROM LprInfoReceived").Rows)
                Console.WriteLine("LPR: {0} {1} {2} bytes", row["plate"], row["imageName"], ((byte[])row["imageBytes"]).Length);

            data.SaveEmployeePicture(picture, fileName, args[1]);
            // The printed path is only built from the arguments; it is not read back from disk.
            Console.WriteLine("Employee picture saved: " + Path.Combine(args[1], fileName));

            // The file name is relative, so parking.db lands in the current working directory, and
            // CREATE TABLE IF NOT EXISTS lets later runs add rows to the same table.
            DataLayer.DataLayer sqlite = new DataLayer.DataLayer("Data Source=parking.db", true, true, "5.5.70", "");
            sqlite.InsertQuery("CREATE TABLE IF NOT EXISTS Visits (plate TEXT, arrival TEXT)");
            sqlite.InsertQuery(String.Format("INSERT INTO Visits VALUES ('AA-00-01', '{0}')", CommonDBMethods.DateTimeNowToString()));
            foreach (DataRow row in sqlite.SelectQuery("SELECT plate, arrival FROM Visits").Rows)
                Console.WriteLine("SQLite visit: {0} at {1}", row["plate"], row["arrival"]);
        }
    }
}
