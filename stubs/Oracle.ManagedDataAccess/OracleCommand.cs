// Stand-in for the Oracle database: runs the command's SQL on SQLite as it is.
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// Wraps a SQLite command and exposes only CommandText, ExecuteReader and Dispose. Its
    /// constructor is internal, so it can be made only through OracleConnection.CreateCommand,
    /// whereas the library's OracleCommand has public constructors.
    /// </summary>
    public class OracleCommand : System.IDisposable
    {
        readonly SqliteCommand command;

        internal OracleCommand(SqliteCommand command)
        {
            this.command = command;
        }

        public string CommandText
        {
            get
            {
                return command.CommandText;
            }
            set
            {
                command.CommandText = value;
            }
        }

        public OracleDataReader ExecuteReader()
        {
            return new OracleDataReader(command.ExecuteReader());
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }
}
