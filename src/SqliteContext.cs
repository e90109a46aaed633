/*
 * Wraps one SQLite connection to insert, replace, delete and read mapped entities and to run raw
 * commands. Each command opens the connection if it is closed and closes it afterwards unless a
 * transaction is active. Between BeginTransaction and CommitTransaction or RollbackTransaction,
 * all commands therefore share one open connection. Insert and InsertOrReplace build parameterised
 * statements from the mapped columns and write a generated key back into the entity. Delete and
 * Select cache their SQL text per entity type in static dictionaries shared by all contexts, and
 * ExecuteReader turns each row into a new entity, converting SQLite's storage types to the
 * property types.
 */
using Mark.Sqlite.Attributes;
using Mark.Sqlite.Helper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;

namespace Mark.Sqlite
{
    public class SqliteContext : TableMapper, IDisposable
    {
        /// <summary>
        /// Either passed in or created from a connection string; Dispose disposes it in both cases.
        /// </summary>
        private readonly SQLiteConnection _connection;
        /// <summary>
        /// Set only between BeginTransaction and a commit or rollback; while set, commands join it
        /// and the connection stays open.
        /// </summary>
        private SQLiteTransaction _transaction;
        /// <summary>
        /// Both dictionaries hold statement text keyed by the entity's full type name, so every
        /// context reuses it; parameter values are bound anew on each call.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> DicDelete = new ConcurrentDictionary<string, string>();
        private static readonly ConcurrentDictionary<string, string> DicSelect = new ConcurrentDictionary<string, string>();
        public SqliteContext(SQLiteConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// The connection is not opened here; the first command opens it.
        /// </summary>
        public SqliteContext(string connectionString)
        {
            _connection = new SQLiteConnection(connectionString);
        }

        public int Insert<T>(T entity) where T : class, new()
        {
            return Insert(entity, false);
        }

        /// <summary>
        /// SQLite's INSERT OR REPLACE deletes any row whose primary key or unique constraint
        /// conflicts before inserting this one.
        /// </summary>
        public int InsertOrReplace<T>(T entity) where T : class, new()
        {
            return Insert(entity, true);
        }

        /// <summary>
        /// Binds each mapped column as a parameter named after the column, except an auto-increment
        /// column whose value is null or not positive; SQLite generates that key, which is then
        /// read back and set on the entity.
        /// </summary>
        private int Insert<T>(T entity, bool executeInsertOrReplace) where T : class, new()
        {
            var parameters = new HashSet<SQLiteParameter>();
            var isAutoIncrementColumn = false;
            var tableInfo = this.MapEntity(entity);

            var columns = new StringBuilder();
            var valuesInsert = new StringBuilder();

            foreach (var col in tableInfo.Columns)
            {
                // Null property values bind as DBNull so SQLite stores NULL.
                var value = col.PropertyInfo.GetValue(entity, null) ?? DBNull.Value;

                if (col.IsAutoIncrement)
                {
                    // e.g. Id = 0 is skipped and generated, while Id = 7 is inserted as given and
                    // not read back.
                    if (value == DBNull.Value || Convert.ToInt64(value) <= 0)
                    {
                        isAutoIncrementColumn = true;
                        continue;
                    }
                }

                columns.AppendFormat("{0}, ", col.ColumnName);
                valuesInsert.AppendFormat("@{0}, ", col.ColumnName);
                // A char is bound as text, as its VARCHAR column expects, not as its numeric code.
                parameters.Add(new SQLiteParameter(col.ColumnName, value is char ? value.ToString() : value));
            }

            // Trims the trailing ", "; an entity with no column left to insert leaves the builder
            // empty, and Remove throws.
            columns = columns.Remove(columns.Length - 2, 2);
            valuesInsert = valuesInsert.Remove(valuesInsert.Length - 2, 2);

            var insertOrReplace = executeInsertOrReplace == true ? "INSERT OR REPLACE " : "INSERT";

            // e.g. a Person with Id 0 and Name "Ann" gives "INSERT INTO Person (Name) VALUES
            // (@Name)".
            var sql = string.Format("{0} INTO {1} ({2}) VALUES ({3})", insertOrReplace, tableInfo.Table.TableName, columns, valuesInsert);

            // last_insert_rowid is per connection, and outside a transaction every command closes
            // it; a transaction of its own keeps it open from the INSERT to the key's read.
            var ownTransaction = isAutoIncrementColumn && _transaction == null;
            if (ownTransaction)
                BeginTransaction();

            try
            {
                var executed = ExecuteNonQuery(sql, parameters.ToArray());

                if (isAutoIncrementColumn)
                {
                    // The mapper allows at most one auto-increment column, so First finds the one
                    // skipped above.
                    var column = tableInfo.Columns.First(t => t.IsAutoIncrement);

                    sql = "select last_insert_rowid();";

                    var scalar = ExecuteScalar(sql);

                    // The key is converted to the property's own type, as ExecuteReader does.
                    var keyType = Nullable.GetUnderlyingType(column.PropertyInfo.PropertyType) ?? column.PropertyInfo.PropertyType;
                    // e.g. an int Id receives 42 converted from the Int64 42 that
                    // last_insert_rowid returns.
                    column.PropertyInfo.SetValue(entity, Convert.ChangeType(scalar, keyType), null);
                }

                // A caller's transaction is left open for the caller to commit.
                if (ownTransaction)
                    CommitTransaction();

                return executed;
            }
            finally
            {
                // Does nothing once committed; after a failure it discards the open transaction.
                if (ownTransaction)
                    RollbackTransaction();
            }
        }

        /// <summary>
        /// Matches rows by the primary-key columns when any exist, else by every mapped column. The
        /// statement text is built once per type and cached, while parameters are rebuilt from the
        /// entity on each call and bound by name.
        /// </summary>
        public int Delete<T>(T entity) where T : class, new()
        {
            StringBuilder query = new StringBuilder();
            var parameters = new List<SQLiteParameter>();
            var tableInfo = this.MapEntity(entity);
            var fullName = entity.GetType().FullName;
            /*
             * se existe PK cria where condition somente com ela
             * caso contrario adiciona todas as colunas na condicao
             */
            var cols = tableInfo.Columns.Any(t => t.IsPrimaryKey) ? tableInfo.Columns.Where(t => t.IsPrimaryKey) : tableInfo.Columns;
            foreach (var col in cols)
            {
                // Text is appended only on a cache miss, but parameters are added on every call.
                if(!DicDelete.ContainsKey(fullName))
                    query.AppendFormat("{0}=@{0} AND ", col.ColumnName);

                var val = col.PropertyInfo.GetValue(entity, null);
                // A char is bound as text, as in Insert.
                parameters.Add(new SQLiteParameter(col.ColumnName, val is char ? val.ToString() : val));
            }

            if (!DicDelete.ContainsKey(fullName))
            {
                // Removes the trailing " AND "; e.g. keys Id and Code give "DELETE FROM Person
                // WHERE Id=@Id AND Code=@Code".
                query = query.Remove(query.Length - 5, 5);
                var sql = $"DELETE FROM {tableInfo.Table.TableName} WHERE {query}";
                DicDelete.TryAdd(fullName, sql);
            }

            // Returns the number of rows deleted.
            return ExecuteNonQuery(DicDelete[fullName], parameters.ToArray());
        }

        /// <summary>
        /// Reads every row of the mapped table, or the first take rows when take is positive; a
        /// null, zero or negative take adds no limit.
        /// </summary>
        public IEnumerable<T> Select<T>(int? take = null) where T : class, new()
        {
            // A throwaway instance lets MapEntity, which maps by runtime type, read T's settings.
            var instance = (T)Activator.CreateInstance(typeof(T));
            var fullName = instance.GetType().FullName;
            if (!DicSelect.ContainsKey(fullName))
            {
                var sbQuery = new StringBuilder();

                var tableInfo = this.MapEntity(instance);
                foreach (var col in tableInfo.Columns)
                {
                    sbQuery.Append($"{col.ColumnName}, ");
                }

                sbQuery = sbQuery.Remove(sbQuery.Length - 2, 2);
                var sql = $"SELECT {sbQuery} FROM {tableInfo.Table.TableName}";

                DicSelect.TryAdd(fullName, sql);
            }

            var limit = string.Empty;
            // e.g. take 10 gives "SELECT Id, Name FROM Person limit 10".
            if (take.HasValue && take.Value > 0)
                limit = $" limit {take.Value}";

            // ExecuteReader builds its whole result before returning, so outside a transaction the
            // connection is already closed when the rows come back.
            return ExecuteReader<T>(DicSelect[fullName] + limit);
        }

        /// <summary>
        /// Returns the affected row count; the close after the command is reached only when the
        /// command succeeds.
        /// </summary>
        public int ExecuteNonQuery(string commandText, params SQLiteParameter[] parameters)
        {
            if (_connection.State == ConnectionState.Closed)
                _connection.Open();

            using (var cmd = new SQLiteCommand(_connection))
            {
                cmd.CommandText = commandText;
                cmd.Parameters.AddRange(parameters);
                // Null when no transaction is active, so the command runs on its own.
                cmd.Transaction = _transaction;
                var i = cmd.ExecuteNonQuery();

                if (_transaction == null)
                    _connection.Close();

                return i;
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when there is no row; Insert uses it
        /// for last_insert_rowid().
        /// </summary>
        public object ExecuteScalar(string commandText, params SQLiteParameter[] parameters)
        {
            if (_connection.State == ConnectionState.Closed)
                _connection.Open();

            using (var command = new SQLiteCommand(_connection))
            {
                command.CommandText = commandText;
                command.Parameters.AddRange(parameters);
                command.Transaction = _transaction;

                var ret = command.ExecuteScalar();

                if (_transaction == null)
                    _connection.Close();

                return ret;
            }
        }

        /// <summary>
        /// Maps each row to a new T by column name using T's mapped columns, so commandText must
        /// return every mapped column, since GetOrdinal throws for a missing one; extra columns are
        /// ignored.
        /// </summary>
        public IEnumerable<T> ExecuteReader<T>(string commandText, params SQLiteParameter[] parameters) where T : class, new()
        {
            var resultSet = new HashSet<T>();
            // Used only so MapEntity can read T's mapping; each row gets its own instance.
            T instance = (T)Activator.CreateInstance(typeof(T));

            var tableInfo = this.MapEntity(instance);


            if (_connection.State == ConnectionState.Closed)
                _connection.Open();

            using (var cmd = new SQLiteCommand(_connection))
            {
                cmd.Parameters.AddRange(parameters);
                cmd.CommandText = commandText;
                cmd.Transaction = _transaction;

                // The reader is disposed at the end of this block, before the connection is closed.
                using var dr = cmd.ExecuteReader();
                // Ordinals are looked up once per query and reused for every row.
                var columnsOrdinal = new Dictionary<string, int>();

                foreach (var col in tableInfo.Columns)
                {
                    columnsOrdinal.Add(col.ColumnName, dr.GetOrdinal(col.ColumnName));
                }

                while (dr.Read())
                {
                    var instanceObject = (T)Activator.CreateInstance(typeof(T));

                    foreach (var col in tableInfo.Columns)
                    {
                        var value = dr.GetValue(columnsOrdinal[col.ColumnName]);

                        // NULL columns are skipped, leaving the property at whatever a new T sets
                        // it to.
                        if (value == null || value == DBNull.Value)
                            continue;

                        var columnType = col.PropertyInfo.PropertyType;
                        // Unwrapped because Convert.ChangeType cannot convert to a Nullable type;
                        // an int? property is filled from an int.
                        if (columnType.IsGenericType && columnType.GetGenericTypeDefinition() == typeof(Nullable<>))
                            columnType = Nullable.GetUnderlyingType(col.PropertyInfo.PropertyType);

                        // SQLite returns INTEGER values as Int64 and real values as Double, so
                        // they are converted to the property type, e.g. Int64 to Int32 or to an enum.
                        var valueConvert = value.GetType() != columnType ? (columnType.IsEnum ? Enum.ToObject(columnType, value) : Convert.ChangeType(value, columnType)) : value;

                        col.PropertyInfo.SetValue(instanceObject, valueConvert, null);

                    }

                    resultSet.Add(instanceObject);
                }


            }

            if (_transaction == null)
                _connection.Close();

            return resultSet;
        }

        /// <summary>
        /// Uses a separate TableCreator, which shares the static mapping cache; with IF NOT EXISTS,
        /// calling it for an existing table changes nothing.
        /// </summary>
        public void CreateTable<T>() where T : class, new()
        {
            var tableCreator = new TableCreator();

            var sql = tableCreator.CreateSqlTable<T>();

            ExecuteNonQuery(sql);
        }

        /// <summary>
        /// Opens the connection so it stays open until the transaction ends.
        /// </summary>
        public void BeginTransaction()
        {
            if (this._connection.State == ConnectionState.Closed)
                _connection.Open();

            this._transaction = this._connection.BeginTransaction();
        }

        /// <summary>
        /// Does nothing without an active transaction; otherwise it undoes every command since
        /// BeginTransaction, clears the field and closes the connection, returning later commands
        /// to opening and closing it themselves.
        /// </summary>
        public void RollbackTransaction()
        {
            if (_transaction == null)
                return;

            _transaction.Rollback();
            _transaction = null;

            if (_connection.State == ConnectionState.Open)
                _connection.Close();
        }

        /// <summary>
        /// Does nothing without an active transaction; otherwise it keeps every command since
        /// BeginTransaction, then clears the field and closes the connection.
        /// </summary>
        public void CommitTransaction()
        {
            if (_transaction == null)
                return;

            _transaction.Commit();
            _transaction = null;

            if (_connection.State == ConnectionState.Open)
                _connection.Close();
        }

        /// <summary>
        /// VACUUM rebuilds the database file to reclaim free space; SQLite refuses it inside a
        /// transaction.
        /// </summary>
        public int CleanUpDatabase()
        {
            return this.ExecuteNonQuery("vacuum;");
        }

        /// <summary>
        /// The connection is disposed even when it was passed in, so the caller cannot reuse it
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            if (_transaction != null)
                _transaction.Dispose();

            if (this._connection != null)
                this._connection.Dispose();
        }
    }
}
