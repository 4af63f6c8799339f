// Stand-in for the Oracle database: reads SQLite rows, with DBNull for a NULL column as Oracle gives.
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleDataReader : System.IDisposable
    {
        readonly SqliteDataReader reader;

        internal OracleDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public object this[string name]
        {
            get
            {
                return reader[name];
            }
        }

        public bool Read()
        {
            return reader.Read();
        }

        public void Close()
        {
            reader.Close();
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
