// Stand-in for the Daldevel.Data library, which reaches an Access database that cannot run here:
// AccessDB opens the file that its first argument names as a SQLite database through Mono.Data.Sqlite
// and runs the SQL it is given as it is. SQLite cannot check the database password, so it is not used.
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace Daldevel.Data
{
    public enum EnDBOperation
    {
        Query
    }
}

namespace Daldevel.Data.Access
{
    public class AccessDB : IDisposable
    {
        private readonly SqliteConnection connection;

        public AccessDB(string databasePath, string password)
        {
            connection = new SqliteConnection("Data Source=" + databasePath);
            connection.Open();
        }

        public int ExecNonQuery(string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                return command.ExecuteNonQuery();
            }
        }

        public DataSet ExecQuery(string sql, Daldevel.Data.EnDBOperation operation, string tableName)
        {
            DataSet dataSet = new DataSet();
            using (SqliteDataAdapter adapter = new SqliteDataAdapter(sql, connection))
            {
                adapter.Fill(dataSet, tableName);
            }
            return dataSet;
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
