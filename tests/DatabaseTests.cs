/*
 * Tests DataLayer's database creation, version upgrade and picture storage against the in-process
 * SQL Server stub that SqlServerModeTests starts. Created() points a DataLayer at a new, randomly
 * named catalog and lets CheckDatabaseVersion build it from the scripts in the test output folder.
 * Each test therefore begins with its own schema at version 5.5.70. The upgrade test then writes
 * other versions into DBVersion and checks which ones CheckDatabaseVersion replaces.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Xunit;

namespace DataLayer
{
    public class DatabaseTests
    {
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

        static DataLayer Created()
        {
            // Calling SqlServerModeTests.Connection runs that class's static initializer, which
            // starts the shared stub this class relies on.
            DataLayer data = new DataLayer(SqlServerModeTests.Connection("T" + Guid.NewGuid().ToString("N")), false, true, "5.5.70", "");
            data.CheckDatabaseVersion("5.5.70", Output);
            return data;
        }

        [Fact]
        public void MissingDatabaseIsCreatedFromScripts()
        {
            // The fixed name "Parking" only ever gets created by this test on this server, so
            // CheckDatabaseExists starts out false.
            DataLayer data = new DataLayer(SqlServerModeTests.Connection("Parking"), false, true, "5.5.70", "");
            Assert.False(data.CheckDatabaseExists());

            data.CheckDatabaseVersion("5.5.70", Output);

            Assert.True(data.CheckDatabaseExists());
            Assert.Equal("5.5.70", data.GetDatabaseVersion());
        }

        [Fact]
        public void OlderDatabaseIsUpgraded()
        {
            DataLayer data = Created();
            string noScripts = Path.Combine(Output, Guid.NewGuid().ToString());
            // RunScripts gives -2 for a scripts folder that does not exist; the random GUID makes
            // sure of that.
            Assert.Equal(-2, data.RunScripts(3, noScripts));

            data.UpateQuery("UPDATE DBVersion SET version = '5.4.9'");
            // With no scripts to run, the older version stays as it was.
            data.CheckDatabaseVersion("5.5.70", noScripts);
            Assert.Equal("5.4.9", data.GetDatabaseVersion());
            data.CheckDatabaseVersion("5.5.70", Output);
            Assert.Equal("5.5.70", data.GetDatabaseVersion());

            // A DBVersion of 'VERSION_NUMBER' is upgraded just like an older number.
            data.UpateQuery("UPDATE DBVersion SET version = 'VERSION_NUMBER'");
            data.CheckDatabaseVersion("5.5.70", Output);
            Assert.Equal("5.5.70", data.GetDatabaseVersion());

            // '5.10.0' is left alone, so versions are not compared as plain text: as text, "5.1"
            // sorts before "5.5", and it would count as older.
            data.UpateQuery("UPDATE DBVersion SET version = '5.10.0'");
            data.CheckDatabaseVersion("5.5.70", Output);
            Assert.Equal("5.10.0", data.GetDatabaseVersion());
        }

        [Fact]
        public void DefaultConstructorUsesConfiguredServer()
        {
            string configured = ConfigurationManager.ConnectionStrings["MyDbConnSQLServer"].ConnectionString;
            new SqlServer.Server(int.Parse(new SqlConnectionStringBuilder(configured).DataSource.Split(',')[1]));

            DataLayer data = new DataLayer();
            data.CheckDatabaseVersion("5.5.70", Output);

            Assert.Equal("Parking", data.GetDatabaseName());
            Assert.Equal("5.5.70", data.GetDatabaseVersion());
        }

        [Fact]
        public void VisitorPictureIsStored()
        {
            DataLayer data = Created();
            string visitor = Guid.NewGuid().ToString();

            data.savePictureToDatabase("visitor.png", new byte[] { 1, 2, 3 }, visitor);

            // Rows[0] of the whole table is safe here only because Created() gave this test a
            // catalog with no other visitor rows.
            DataRow row = data.SelectQuery("SELECT * FROM VisitorsPicture").Rows[0];
            Assert.Equal(visitor, row["idVisitors"]);
            Assert.Equal("visitor.png", row["imageName"]);
            Assert.Equal(new byte[] { 1, 2, 3 }, row["imageBytes"]);
        }

        [Fact]
        public void LprPictureIsStored()
        {
            DataLayer data = Created();
            // 9000 bytes are more than one 4096-byte TDS packet holds, so the picture crosses
            // packet boundaries in both directions. Seed 1 gives the same bytes on every run.
            byte[] picture = new byte[9000];
            new Random(1).NextBytes(picture);
            string device = Guid.NewGuid().ToString();

            string id = data.SaveLprPicture("plate.jpg", picture, "AA-00-01", device);

            DataRow row = data.SelectQuery("SELECT * FROM LprInfoReceived WHERE idLprInfoReceived = '" + id + "'").Rows[0];
            Assert.Equal("AA-00-01", row["plate"]);
            Assert.Equal("plate.jpg", row["imageName"]);
            Assert.Equal(device, row["idDevices"]);
            Assert.Equal(picture, row["imageBytes"]);

            // Nothing listens on port 1, and with a one-second timeout the connection fails
            // quickly; SaveLprPicture then returns "-1" instead of throwing.
            DataLayer serverGone = new DataLayer("Data Source=127.0.0.1,1;Initial Catalog=Parking;User ID=sa;Password=x;Connect Timeout=1", false, true, "5.5.70", "");
            Assert.Equal("-1", serverGone.SaveLprPicture("plate.jpg", picture, "AA-00-01", device));
        }
    }
}
