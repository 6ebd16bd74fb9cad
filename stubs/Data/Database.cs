// Replaces the cluster's database layer (PELDEBEX.ServerCluster.Database): Access is one connection
// to the SQLite file set by Initialize, whose schema (src/Schema.sql) it applies. Values are stored
// as TEXT Guids ("D"), INTEGER 0/1 booleans, ISO-8601 TEXT dates ("o") and enums by member name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace PELDEBEX.ServerCluster.Database
{
    public sealed class Access : IDisposable
    {
        private static readonly object InitLock = new object();
        private static bool _sqliteReady;
        private static string _connectionString;

        private readonly SqliteConnection _connection;
        private SqliteTransaction _transaction;
        private List<object> _queryResult = new List<object>();

        private Access(string connectionString)
        {
            _connection = new SqliteConnection(connectionString);
            _connection.Open();
        }

        /// <summary>Sets the database file (created when missing) and runs the schema script on it.</summary>
        public static void Initialize(string databaseFile, string schemaFile)
        {
            var path = Path.GetFullPath(databaseFile);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            lock (InitLock)
            {
                if (!_sqliteReady)
                {
                    SQLitePCL.Batteries_V2.Init();
                    _sqliteReady = true;
                }
                _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
            }
            using (var access = NewAccess())
            {
                access.Execute(File.ReadAllText(schemaFile), null);
            }
        }

        public static Access NewAccess()
        {
            var connectionString = _connectionString
                ?? throw new InvalidOperationException("Access.Initialize has not been called.");
            return new Access(connectionString);
        }

        /// <summary>The first column of the first row, or default(T) when there is none.</summary>
        public T Load<T>(string sql, Parameters parameters)
        {
            using (var command = Command(sql, parameters))
            {
                return FromDb<T>(command.ExecuteScalar());
            }
        }

        /// <summary>Runs a query and keeps the first column of its rows for LoadList.</summary>
        public void Query(string sql, Parameters parameters)
        {
            _queryResult = Read(sql, parameters, row => row.Value(0));
        }

        public IList<T> LoadList<T>()
        {
            return _queryResult.Select(FromDb<T>).ToList();
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        internal static T With<T>(Func<Access, T> work)
        {
            using (var access = NewAccess())
            {
                return work(access);
            }
        }

        internal static void With(Action<Access> work)
        {
            using (var access = NewAccess())
            {
                work(access);
            }
        }

        internal int Execute(string sql, Parameters parameters)
        {
            using (var command = Command(sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        internal List<T> Read<T>(string sql, Parameters parameters, Func<Row, T> map)
        {
            using (var command = Command(sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                var row = new Row(reader);
                var result = new List<T>();
                while (reader.Read())
                {
                    result.Add(map(row));
                }
                return result;
            }
        }

        /// <summary>Runs the work in one transaction: all of it is stored or none.</summary>
        internal void InTransaction(Action work)
        {
            try
            {
                _transaction = _connection.BeginTransaction();
                work();
                _transaction.Commit();
            }
            finally
            {
                _transaction?.Dispose();
                _transaction = null;
            }
        }

        private SqliteCommand Command(string sql, Parameters parameters)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = _transaction;
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Key, ToDb(parameter.Value));
                }
            }
            return command;
        }

        internal static object ToDb(object value)
        {
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case Guid guid:
                    return guid.ToString("D");
                case bool flag:
                    return flag ? 1 : 0;
                case DateTime date:
                    return date.ToString("o", CultureInfo.InvariantCulture);
                case Enum member:
                    // The first declared name, so aliases (ItemDirection.InBound) are stored as In / Out.
                    return member.GetType().GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => f.GetValue(null).Equals(member))?.Name ?? member.ToString();
                default:
                    return value;
            }
        }

        internal static T FromDb<T>(object value)
        {
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (value == null || value is DBNull)
            {
                return default(T);
            }
            var invariant = CultureInfo.InvariantCulture;
            object result;
            if (type == typeof(Guid))
                result = Guid.Parse((string)value);
            else if (type == typeof(bool))
                result = Convert.ToInt64(value, invariant) != 0;
            else if (type == typeof(DateTime))
                result = DateTime.Parse((string)value, invariant, DateTimeStyles.RoundtripKind);
            else if (type.IsEnum)
                result = Enum.Parse(type, (string)value);
            else
                result = Convert.ChangeType(value, type, invariant);
            return (T)result;
        }
    }

    /// <summary>Named values for a statement: new Parameters { { "@Id", id } } or Add.</summary>
    public class Parameters : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _items = new List<KeyValuePair<string, object>>();

        public void Add(string name, object value)
        {
            _items.Add(new KeyValuePair<string, object>(name, value));
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The current row of a query, read by column name with the store's conversions.</summary>
    internal sealed class Row
    {
        private readonly SqliteDataReader _reader;

        internal Row(SqliteDataReader reader)
        {
            _reader = reader;
        }

        internal T Get<T>(string column) => Access.FromDb<T>(_reader[column]);

        internal object Value(int ordinal) => _reader.GetValue(ordinal);
    }

    /// <summary>Reads and updates whole entities; this store keeps SC.Email.Email (table Emails).</summary>
    public static class EntityDao<T> where T : class
    {
        public static T Read(Access access, Guid id)
        {
            return (T)(object)EmailOps.ReadEmail(access, id);
        }

        public static void Update(Access access, T entity)
        {
            EmailOps.Update(access, (Email.Email)(object)entity);
        }
    }
}
