// Stand-in for the Oracle database: opens the SQLite file that Data Source names.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnection
    {
        readonly SqliteConnection connection;

        public OracleConnection(string connectionString)
        {
            DbConnectionStringBuilder oracleSettings = new DbConnectionStringBuilder();
            oracleSettings.ConnectionString = connectionString;
            // SQLite has no logins, so User ID and Password go no further. ReadWrite makes a
            // missing file an error on Open, as an Oracle data source that cannot be reached is.
            SqliteConnectionStringBuilder sqliteSettings = new SqliteConnectionStringBuilder();
            sqliteSettings.DataSource = (string)oracleSettings["Data Source"];
            sqliteSettings.Mode = SqliteOpenMode.ReadWrite;
            connection = new SqliteConnection(sqliteSettings.ToString());
        }

        public void Open()
        {
            connection.Open();
        }

        public void Close()
        {
            connection.Close();
        }

        public OracleCommand CreateCommand()
        {
            return new OracleCommand(connection.CreateCommand());
        }
    }
}
