// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which runs only on Windows: only the
// members that Worker and the service call, with the storage handed on to SQLite (Mono.Data.Sqlite).
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeEngine : IDisposable
    {
        private readonly string path;

        public SqlCeEngine(string connectionString)
        {
            path = SqlCeConnection.FilePath(connectionString);
        }

        public void CreateDatabase()
        {
            if (File.Exists(path))
            {
                throw new IOException("The database file already exists: " + path);
            }
            SqliteConnection.CreateFile(path);
        }

        public void Dispose()
        {
        }
    }

    public class SqlCeConnection : IDisposable
    {
        internal readonly SqliteConnection connection;

        public SqlCeConnection(string connectionString)
        {
            // As with SQL Server Compact, opening a file that isn't there fails.
            connection = new SqliteConnection("Data Source=" + FilePath(connectionString) + ";FailIfMissing=True");
        }

        /// <summary>
        /// The file named by DataSource="path", with Windows separators turned into this machine's.
        /// </summary>
        internal static string FilePath(string connectionString)
        {
            string path = Regex.Match(connectionString, "Data ?Source\\s*=\\s*\"?([^\";]*)", RegexOptions.IgnoreCase).Groups[1].Value;
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        public void Open()
        {
            connection.Open();
        }

        public void Close()
        {
            connection.Close();
        }

        public SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand(null, this);
        }

        public void Dispose()
        {
            connection.Close();
        }
    }

    public class SqlCeParameter
    {
        public SqlCeParameter(string name)
        {
            ParameterName = name;
        }

        public string ParameterName { get; private set; }
        public object Value { get; set; }
    }

    public class SqlCeParameterCollection : List<SqlCeParameter>
    {
        public SqlCeParameter Add(string parameterName, SqlDbType type)
        {
            SqlCeParameter parameter = new SqlCeParameter(parameterName);
            Add(parameter);
            return parameter;
        }
    }

    public class SqlCeCommand : IDisposable
    {
        // SQL Server Compact's identity column becomes SQLite's own row numbering.
        private static readonly Regex Identity = new Regex("\\bint(\\s+NOT\\s+NULL)?\\s+IDENTITY\\s*\\(\\s*1\\s*,\\s*1\\s*\\)", RegexOptions.IgnoreCase);
        private readonly SqlCeConnection connection;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            CommandText = commandText;
            this.connection = connection;
        }

        public CommandType CommandType { get; set; }
        public string CommandText { get; set; }
        public SqlCeParameterCollection Parameters { get; } = new SqlCeParameterCollection();

        private SqliteCommand Prepare()
        {
            SqliteCommand command = new SqliteCommand(Identity.Replace(CommandText, "INTEGER$1 PRIMARY KEY AUTOINCREMENT"), connection.connection);
            foreach (SqlCeParameter parameter in Parameters)
            {
                command.Parameters.Add(new SqliteParameter(parameter.ParameterName, parameter.Value));
            }
            return command;
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = Prepare())
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads all rows at once, so the command and the connection are free again while the
        /// returned reader is still in use.
        /// </summary>
        public SqlCeDataReader ExecuteReader()
        {
            using (SqliteCommand command = Prepare())
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                SqlCeDataReader result = new SqlCeDataReader();
                while (reader.Read())
                {
                    Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    // Backwards, so that of two columns with one name (a JOIN) the first is kept.
                    for (int i = reader.FieldCount - 1; i >= 0; i--)
                    {
                        // Every integer column here is SQL Server Compact's int; SQLite gives the
                        // identity columns back as Int64.
                        object value = reader.GetValue(i);
                        row[reader.GetName(i)] = value is long ? (object)Convert.ToInt32(value) : value;
                    }
                    result.rows.Add(row);
                }
                return result;
            }
        }

        /// <summary>
        /// Each run has its own SQLite command, disposed when it ends; nothing stays open here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SqlCeDataReader
    {
        internal readonly List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
        private int position = -1;

        public bool Read()
        {
            return ++position < rows.Count;
        }

        /// <summary>
        /// The rows were read at once, so no cursor stays open; the ones held are let go.
        /// </summary>
        public void Close()
        {
            rows.Clear();
        }

        public object this[string name]
        {
            get { return rows[position][name]; }
        }
    }
}
