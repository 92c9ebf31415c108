/*
 * Wraps access to either a SQL Server database, through connection strings and SqlHelper, or a
 * SQLite database through SQLiteConnector, picking the path on each call from a flag set in the
 * constructor. The first instance built with the version check enabled looks the database up on
 * master. It then either creates the database and runs the creation, data and country scripts in
 * that order, or runs the update script when the stored version is older than the application's. A
 * static flag limits this check to once per process. The SQL Server query methods take ready SQL
 * text and return 0/-1 status codes or null tables, logging errors instead of throwing. The
 * picture methods either pass image bytes as command parameters or write them to disk.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Microsoft.ApplicationBlocks.Data;
using AccessUtils;
using static AccessUtils.AccessUtils;
namespace DataLayer
{
    
    public class DataLayer
    {
        /// <summary>
        /// Status codes returned by the insert, update and delete paths; RunScripts also returns
        /// ERROR-1, that is -2, when its script file cannot be loaded.
        /// </summary>
        public enum QueryResult { SUCCESS = 0, ERROR = -1 };
        /// <summary>
        /// Every Perform* method and ExecuteNonQuery opens a fresh SqlConnection from this string,
        /// so pointing it at master for a moment redirects those calls too.
        /// </summary>
        private string _sqlConnection;//temos que saber á partida onde têm de ir buscar
        private bool _accessDoneByWS;
        private bool _accessDoneSQLite;
        /// <summary>
        /// Only assigned in SQLite mode; in SQL Server mode it stays null and no routed method
        /// touches it.
        /// </summary>
        private SQLiteConnector sqliteConnector;
        /// <summary>
        /// Static, so it is shared by every instance: once any constructor sets it, no later
        /// instance runs the version check.
        /// </summary>
        private static bool alreadyCheckDatabase = false;

        /// <summary>
        /// sqlConnection is a SQLite connector argument when UseSQLLite is true, otherwise a SQL
        /// Server connection string.
        /// </summary>
        public DataLayer(string sqlConnection, bool UseSQLLite, bool ignoreCheckDatabase, string appVersion, string path)
        {
            if (UseSQLLite)
            {
                sqliteConnector = new SQLiteConnector(sqlConnection);
                _accessDoneSQLite = true;
                _accessDoneByWS = false;
            }
            else
            {
                _accessDoneByWS = false;
                _accessDoneSQLite = false;
                _sqlConnection = sqlConnection;
            }

            // Passing ignoreCheckDatabase sets the shared flag, so this instance and every later
            // one skip CheckDatabaseVersion.
            if (ignoreCheckDatabase)
            {
                alreadyCheckDatabase = true;
            }
            if(!alreadyCheckDatabase)
            {
                CheckDatabaseVersion(appVersion, path);
                // Set even when the check failed, because CheckDatabaseVersion catches and logs
                // all of its exceptions.
                alreadyCheckDatabase = true;
            }
        }

        public string GetDatabaseName()
        {
            // Takes the second ';'-separated entry and the text after its first '='. For example,
            // "Server=x;Database=Parking;Trusted_Connection=True" gives "Parking", so the catalog
            // must be the second key of the string.
            return _sqlConnection.Split(';')[1].Split('=')[1];
        }

        public bool CheckDatabaseExists()
        {
            string databaseName = GetDatabaseName(), databaseConnection = _sqlConnection;
            // Points the shared connection string at master, because SelectQuery reads
            // _sqlConnection; the next statement but one restores it.
            _sqlConnection = new SqlConnectionStringBuilder(databaseConnection) { InitialCatalog = "master" }.ConnectionString;//a database that doesn't exist can't be opened
            DataTable table = this.SelectQuery(String.Format("SELECT database_id FROM sys.databases WHERE Name = '{0}'; ", databaseName));
            _sqlConnection = databaseConnection;
            // A null table, which PerformSelectQuery returns on any error, counts as "does not
            // exist".
            if (table != null && table.Rows.Count > 0)
            {
                return true;
            }
            return false;
        }

        public string GetDatabaseVersion()
        {
            // Only the first column of the first row is read; with no rows or a failed query the
            // result is the empty string.
            DataTable table = this.SelectQuery("SELECT * FROM DBVersion");
            if (table != null && table.Rows.Count > 0)
            {
                return table.Rows[0][0].ToString();
            }
            return "";
        }

        //OPTION
        //0- sql.sql
        //1- data.sql
        //2- PT_data.sql
        //3- update.sql
        public int RunScripts(int option,string path)
        {
            // With an option outside 0 to 3, sqlInfo stays null, so reading FullName throws inside
            // the try below and the method returns -2.
            FileInfo sqlInfo = null;
            String sqlText = String.Empty;

            if (option == 0)//CREATION SCRIPT
            {
                sqlInfo = new FileInfo(Path.Combine(path, "Database", "sql.sql"));
            }
            else if (option == 1) //DATA SCRIPT
            {
                sqlInfo = new FileInfo(Path.Combine(path, "Database", "data.sql"));
            }
            else if (option == 2)//COUNTRY DATA
            {
                sqlInfo = new FileInfo(Path.Combine(path, "Database", "PT_data.sql"));
            }
            else if(option == 3)
            {
                sqlInfo = new FileInfo(Path.Combine(path, "Database", "update.sql"));
            }
           
            try
            {
                // Scripts are read as Windows-1252 text.
                using (StreamReader reader = new StreamReader(sqlInfo.FullName, Encoding.GetEncoding(1252)))
                {
                    sqlText = reader.ReadToEnd();
                }
                // Scripts either hold a DB_NAME placeholder, replaced with the catalog from the
                // connection string, or start with "USE ". In the second case everything before
                // the first "IF" is cut off. If no "IF" is present, Remove(0, -1) throws and the
                // method returns -2.
                if (sqlText.Contains("DB_NAME"))
                {
                    sqlText = sqlText.Replace("DB_NAME", GetDatabaseName());
                }
                else if (sqlText.StartsWith("USE "))
                {
                    sqlText = sqlText.Remove(0, sqlText.IndexOf("IF"));
                }
            }
            catch (Exception x)
            {
                Log.Error("Cannot load Update Script!! ", x);
                return (int)QueryResult.ERROR-1;
            }

            //Execute creation script
            int recordsAffected = 1;
            try
            {
                //divide all code in pieces to execute
                string[] pieces = sqlText.Split(new string[] { " GO " }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < pieces.Length; i++)
                {
                    // A piece that begins with "--" is skipped whole, including any SQL after that
                    // first comment line.
                    if (pieces[i] != string.Empty && pieces[i] != "\r\n" && !pieces[i].StartsWith("--"))
                    {
                        Log.Debug(String.Format("{0}/{1}> [{2}]", i + 1, pieces.Length - 1, pieces[i]));
                        try
                        {

                            // The int status returned here is not checked, so only an exception
                            // escaping InsertQuery stops the loop.
                            InsertQuery(pieces[i]);
                        }
                        catch (Exception x)
                        {
                            String msg = String.Format("bool ProcessDump(Session pXpoSession, string pFilename, string pCommandSeparator, Dictionary<string, string> pReplaceables) :: Error executing Sql Command: [{0}]{1}Exception: [{2}]", pieces[i], Environment.NewLine, x.Message);
                            Log.Error(String.Format("{0} : {1}", msg, x.Message), x);
                            return (int)QueryResult.ERROR;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                recordsAffected = (int)QueryResult.ERROR;
                Log.Debug("ExecuteScalar: " + sqlText);
                Log.Error("ExecuteScalar: " + ex.Message, ex);
            }
            return recordsAffected;
        }

        public void CheckDatabaseVersion(string appVersion, string path)
        {
            try
            {
                Log.Debug("CheckDatabaseVersion ");

                bool databaseExists = CheckDatabaseExists();

                Log.Debug("databaseExists: " + databaseExists);
                Log.Debug("currentVerion: " + appVersion);

                //if exists check version
                if (databaseExists)
                {
                    string databaseVersion = GetDatabaseVersion();
                    Log.Debug("databaseVersion: " + databaseVersion);

                    Boolean needToUpdate = false;
                    // A placeholder version string or an empty result (no row, or a failed read)
                    // forces the update script to run.
                    if (databaseVersion == "VERSION_NUMBER" || databaseVersion == "")
                    {
                        needToUpdate = true;
                    }
                    else if (appVersion != "-1")
                    {
                        try
                        {
                            String[] ArrAppVersion = appVersion.Split('.');
                            // Packs major.minor.patch into one number: "5.5.70" gives 5*10000000 +
                            // 5*10000 + 70 = 50050070. Parts after the third are ignored, and
                            // fewer than three parts throw. That exception is caught below, which
                            // leaves needToUpdate false.
                            Int64 appVersionNumber = Int32.Parse(ArrAppVersion[0]) * 10000000 + Int32.Parse(ArrAppVersion[1]) * 10000 + Int32.Parse(ArrAppVersion[2]);
                            String[] ArrDatabaseVersion = databaseVersion.ToString().Split('.');
                            Int64 databaseVersionNumber = Int32.Parse(ArrDatabaseVersion[0]) * 10000000 + Int32.Parse(ArrDatabaseVersion[1]) * 10000 + Int32.Parse(ArrDatabaseVersion[2]);
                            if (appVersionNumber > databaseVersionNumber)
                            {
                                needToUpdate = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex.Message, ex);
                        }

                    }

                    if (needToUpdate)
                    {
                        Log.Debug("needToUpdate");

                        // Option 3 is update.sql; the stored version is rewritten only when the
                        // script reports success.
                        int res = RunScripts(3, path);
                        if (res >= 0)
                        {
                            Log.Debug("success run update script");
                            UpateQuery(String.Format("UPDATE DBVersion SET version = '{0}' ", appVersion));
                        }
                    }
                }
                else //if doesn't exists, create sql script (create database,sctructure and data)
                {
                    int res;

                    string databaseName = GetDatabaseName(), databaseConnection = _sqlConnection;
                    // CREATE DATABASE has to run against master because the target catalog does
                    // not exist yet; the connection string is restored right after.
                    _sqlConnection = new SqlConnectionStringBuilder(databaseConnection) { InitialCatalog = "master" }.ConnectionString;
                    res = InsertQuery(string.Format("IF NOT EXISTS(SELECT * FROM sys.databases WHERE name = '{0}') CREATE DATABASE {0}; ", databaseName));
                    _sqlConnection = databaseConnection;
                    if (res >= 0)
                    {
                        Log.Debug("success CreateDatabase");
                        // Creation, data and country scripts run in that order, and each one runs
                        // only if the previous one returned a value >= 0. DBVersion is written
                        // only after all three succeed.
                        res = RunScripts(0, path);
                        if (res >= 0)
                        {
                            Log.Debug("success create tables");

                            res = RunScripts(1, path);
                            if (res >= 0)
                            {
                                Log.Debug("success insert data");

                                res = RunScripts(2, path);
                                if (res >= 0)
                                {
                                    Log.Debug("success insert country data");
                                    UpateQuery(String.Format("UPDATE DBVersion SET version = '{0}' ", appVersion));
                                }
                            }

                          
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("", ex);
            }
        }

        //Property sql
        public Boolean SQLite
        {
            // True when the instance was built in SQLite mode; every routed query method branches
            // on this flag.
            get { return _accessDoneSQLite; }
        }

        //Construtor alterado ler o ficheiro de configuração
        public DataLayer()
        {
            try
            {
                // Reads the "MyDbConnSQLServer" entry from the configuration file. If that entry
                // is missing, ToString throws, the error is logged and _sqlConnection stays null.
                // This constructor never runs the version check.
                _sqlConnection = System.Configuration.ConfigurationManager.ConnectionStrings["MyDbConnSQLServer"].ToString();
            }
            catch (Exception ex)
            {
                Log.Fatal("Error constructing empty DataLayer!!!", ex);
            }
        }

        //Save Picture
        public int SaveEmployeePicture(byte[] picture, string strFileName, string picturesLocation)
        {
            // Decoding or file errors from the local save surface here as -1; success is 0.
            try
            {
                return SaveEmployeePictureLocal(picture, strFileName, picturesLocation);
            }
            catch (Exception ex)
            {
                Log.Error("saveEmployeePicture !", ex);
                return (int)QueryResult.ERROR;
            }
        }

        //Select
        public DataTable SelectQuery(String query)
        {
            DataSet data = new DataSet();

            // Both back ends return a DataSet, and only its first table is handed back; null means
            // an error or no result set.
            if (_accessDoneSQLite)
                data = sqliteConnector.GetFromSQLiteDB(query);
            else
                data = PerformSelectQuery(query);

            if (data == null)
                return null;
            else if (data.Tables.Count == 0)
                return null;
            else
                return data.Tables[0];
        }

        //Insert
        public int InsertQuery(String query)
        {
            if (_accessDoneSQLite)
                return sqliteConnector.addUpdateSQLiteDB(query);
             else
                return PerformInsertQuery(query);
        }

        //Insert
        public int InsertCommandQuery(object sqlCommand)
        {
            return PerformInsertCommandQuery(sqlCommand);
        }

        public String InsertQuery(String query, String primaryKey)
        {
            // In SQLite mode the primary key argument is not used, and the connector's status is
            // returned as text.
            if (_accessDoneSQLite)
                return sqliteConnector.addUpdateSQLiteDB(query).ToString();
            else
                return PerformInsertQuery(query, primaryKey);
        }

        //Delete
        public int DeleteQuery(String query)
        {
            if (_accessDoneSQLite)
                return sqliteConnector.addUpdateSQLiteDB(query);
            else
                return PerformDeleteQuery(query);
        }

        //Update
        public int UpateQuery(String query)
        {
            if (_accessDoneSQLite)
                return sqliteConnector.addUpdateSQLiteDB(query);
            else
                return PerformUpateQuery(query);
        }

        /*************************************************************************************/
        /*********************** Métodos privados *********************************************/
        /*************************************************************************************/

        //Private methods
        private int SaveEmployeePictureLocal(byte[] picture, string strFileName, string picturesLocation)
        {
            // The target folder is created on first use, so the caller only supplies a path and
            // file name.
            if (!Directory.Exists(picturesLocation))
            {
                Directory.CreateDirectory(picturesLocation);
            }
            String path = Path.Combine(picturesLocation, strFileName);
            // The bytes must decode as an image GDI+ can read; otherwise the constructor throws
            // and SaveEmployeePicture returns -1.
            Bitmap m = Bytes2Bitmap(picture);
            m.Save(path);
            return 0;
        }

        public void savePictureToDatabase(string filename,byte[] picture,string idVisitors)
        {
            string newIdVisitorsPicture = System.Guid.NewGuid().ToString();
            // Only the new GUID is formatted into the SQL text; visitor id, name and bytes travel
            // as parameters.
            String sqlCommandImage = String.Format("INSERT INTO VisitorsPicture (idVisitorsPictures, [idVisitors],[imageName],[imageBytes]) VALUES ('{0}', {1}, {2}, {3})", newIdVisitorsPicture, "@idVisitors", "@imageName", "@imageBytes");
            try
            {
                //first add the image and get the Guid
                SqlParameter imageParameter = new SqlParameter("@imageBytes", SqlDbType.VarBinary, picture.Length);
                imageParameter.Value = picture;
                using (SqlCommand command = new SqlCommand(sqlCommandImage))
                {
                    // Null ids and names are sent as empty strings instead of DBNull.
                    command.Parameters.AddWithValue("@idVisitors", (object)idVisitors ?? String.Empty);
                    command.Parameters.AddWithValue("@imageName", (object)filename ?? String.Empty);
                    command.Parameters.Add(imageParameter);
                    // ExecuteNonQuery logs its own errors and returns -1, so callers of this void
                    // method get no outcome.
                    ExecuteNonQuery(command);
                }
            }
            catch (Exception ex)
            {
                Log.Info(sqlCommandImage);
                Log.Error("Error add new absences!", ex);
            }
        }

        public String SaveLprPicture(String filename, byte[] picture, String plate, String idDevices)
        {
            string newIdLprInfoReceivedPicture = System.Guid.NewGuid().ToString();
            int res = 0;
            // The timestamp is local time in the "yyyy-MM-dd HH:mm:ss.fff" text form; the plate,
            // name, bytes and device id are passed as parameters.
            String sqlCommandImage = String.Format("INSERT INTO LprInfoReceived (idLprInfoReceived, [date], [plate], [imageName], [imageBytes], idDevices) VALUES ('{0}', '{1}', {2}, {3}, {4}, {5})", newIdLprInfoReceivedPicture, CommonDBMethods.DateTimeToString(DateTime.Now), "@plate", "@imageName", "@imageBytes", "@idDevices");
            try
            {
                //first add the image and get the Guid
                SqlParameter imageParameter = new SqlParameter("@imageBytes", SqlDbType.VarBinary, picture.Length);
                imageParameter.Value = picture;
                using (SqlCommand command = new SqlCommand(sqlCommandImage))
                {
                    command.Parameters.AddWithValue("@plate", (object)plate ?? String.Empty);
                    command.Parameters.AddWithValue("@imageName", (object)filename ?? String.Empty);
                    command.Parameters.Add(imageParameter);
                    command.Parameters.AddWithValue("@idDevices", (object)idDevices ?? String.Empty);
                    res = ExecuteNonQuery(command);
                }
            }
            catch (Exception ex)
            {
                res = (int)QueryResult.ERROR;
                Log.Info(sqlCommandImage);
                Log.Error("Error add new absences!", ex);
            }

            // Zero affected rows still counts as success; only the -1 from a failed
            // ExecuteNonQuery makes the result "-1" instead of the new GUID.
            if (res >= 0)
                return newIdLprInfoReceivedPicture;
            else
                return "-1";
        }

        //Perform select
        public DataSet PerformSelectQuery(String query)
        {
            try
            {
                DataSet data = new DataSet();

                // The connection exists only for this call and is disposed as soon as the dataset
                // is filled.
                using (SqlConnection connection = new SqlConnection(_sqlConnection))
                {
                    data = SqlHelper.ExecuteDataset(connection, CommandType.Text, query);
                }

                // Statements that return no result set produce no tables, and that case is
                // reported as null, the same as an error.
                if (data.Tables.Count == 0)
                {
                    
                    return null;
                }
                else
                {
                    return data;
                }
            }
            catch (Exception ex)
            {
                
                Log.Info(query);
                Log.Error("Error executing select query!! ", ex);
                return null;
            }
        }

        private int PerformInsertCommandQuery(object sqlCommand)
        {
            SqlCommand command = null;
            try
            {
                // The command must already carry an open connection, since it runs on whatever
                // connection the caller attached. A wrong type fails the cast and is only logged.
                command = (SqlCommand)sqlCommand;
                // Returns 0 only when at least one row changed, so an insert that matches nothing
                // also yields -1.
                if (command.ExecuteNonQuery() > 0) return 0;
                return -1;
            }
            catch (Exception ex)
            {
                if (command != null) Log.Info(command.CommandText);
                Log.Error("Error executing insert command Query!! ", ex);
                return -1;
            }
        }

        //Perform insert
        public int PerformInsertQuery(String query)
        {
            try
            {
                
                
                int rowsAffected = 0;

                using (SqlConnection connection = new SqlConnection(_sqlConnection))
                {
                    rowsAffected = SqlHelper.ExecuteNonQuery(connection, CommandType.Text, query);
                }

                // ADO.NET reports -1 for statements with no row count, such as DDL, so these come
                // back as ERROR without any exception being logged.
                if (rowsAffected > -1)
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Log.Info(query);
                Log.Error("Error executing insert Query!! ", ex);
            }
            return (int)QueryResult.ERROR;
        }

        /// <summary>
        /// The query and the requested key name are both logged when the insert throws.
        /// </summary>
        public String PerformInsertQuery(String query, String primaryKey)
        {
            
            String insertedPrimarykeyID = "-1";
            try
            {

                int rowsAffected = 0;                

                using (SqlConnection connection = new SqlConnection(_sqlConnection))
                {
                    rowsAffected = SqlHelper.ExecuteNonQuery(connection, CommandType.Text, query);
                }                
            }
            catch (Exception ex)
            {
                Log.Info(query);
                Log.Info(primaryKey);
                Log.Error("Error executing insert query with primary key request : " + primaryKey, ex);
                return "-1";
            }
            return insertedPrimarykeyID;
        }

        //Perform delete
        public int PerformDeleteQuery(String query)
        {
            try
            {
                int rowsAffected = 0;
                using (SqlConnection connection = new SqlConnection(_sqlConnection))
                {
                    rowsAffected = SqlHelper.ExecuteNonQuery(connection, CommandType.Text, query);
                }

                // A DELETE that matches no rows returns 0 rows and still counts as success.
                if (rowsAffected > -1)
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Log.Info(query);
                Log.Error("Error executing delete Query!! ", ex);
            }
            return (int)QueryResult.ERROR;
        }

        //Perform update
        public int PerformUpateQuery(String query)
        {
            try
            {
                int rowsAffected = 0;

                using (SqlConnection connection = new SqlConnection(_sqlConnection))
                {
                    rowsAffected = SqlHelper.ExecuteNonQuery(connection, CommandType.Text, query);
                }

                // As with delete, an UPDATE that changes no rows still returns 0.
                if (rowsAffected > -1)
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Log.Info(query);
                Log.Error("Error executing update Query!! ", ex);
            }
            return (int)QueryResult.ERROR;
        }

        /// <summary>
        /// Attaches a new, opened connection from _sqlConnection to the caller's command and
        /// disposes the connection afterwards. The command itself stays owned by the caller.
        /// Returns the row count, or -1 after logging any exception.
        /// </summary>
        public int ExecuteNonQuery(SqlCommand command)
        {
            
            int recordsAffected = 0;
            try
            {
                using (SqlConnection con = new SqlConnection(_sqlConnection))
                {
                    con.Open();
                    command.Connection = con;
                    recordsAffected = command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                recordsAffected = -1;
                Log.Error("ExecuteNonQuery: " + e.Message, e);
            }
            return recordsAffected;
        }

        private Bitmap Bytes2Bitmap(byte[] bytes)
        {
            // The stream is left undisposed; a Bitmap built from a stream needs that stream for as
            // long as the Bitmap is used.
            MemoryStream ms = new MemoryStream(bytes);
            return new Bitmap(ms);
        }

        private byte[] Bitmap2Bytes(Bitmap bmp)
        {
            MemoryStream ms = new MemoryStream();
            // Always encodes as uncompressed BMP, whatever the bitmap's original format.
            bmp.Save(ms, ImageFormat.Bmp);
            return ms.ToArray();
        }

    }
}
