/*
 * Builds the SQLite CREATE TABLE IF NOT EXISTS statement for an entity type. It creates a
 * throwaway instance of T so the inherited mapper can read its table and column settings. It then
 * appends one column definition per mapped property, choosing the SQL type from the property's
 * type with Nullable unwrapped. An integral auto-increment column is declared inline as INTEGER
 * PRIMARY KEY AUTOINCREMENT; otherwise the columns marked as primary key form a table-level
 * PRIMARY KEY constraint.
 */
using System;
using System.Linq;

namespace Mark.Sqlite.Helper
{
    public class TableCreator : TableMapper
    {
        public string CreateSqlTable<T>() where T : class
        {
            // T needs a public parameterless constructor, or Activator throws.
            var instance = Activator.CreateInstance<T>();
            var tableInfo = MapEntity(instance);
            var columnsName = string.Empty;

            foreach (var col in tableInfo.Columns)
            {
                // Unwrapping Nullable makes int? map like int; NULL or NOT NULL comes only from
                // AllowNull, never from the property type.
                var columnType = Nullable.GetUnderlyingType(col.PropertyInfo.PropertyType) ?? col.PropertyInfo.PropertyType;

                if (columnType == typeof(string) || columnType == typeof(char))
                {
                    // Strings and chars become VARCHAR; e.g. column Name with Lenght 50 and
                    // AllowNull false adds " Name VARCHAR(50) NOT NULL,", while a Lenght of 0 or
                    // less gives VARCHAR(255).
                    columnsName += string.Format(" {0} {1} {2},",
                        col.ColumnName,
                        col.Lenght > 0 ? $"VARCHAR({col.Lenght})" : "VARCHAR(255)",
                        col.AllowNull == true ? "NULL" : "NOT NULL"
                        );
                }
                else if (columnType == typeof(decimal) || columnType == typeof(float) || columnType == typeof(double))
                {
                    columnsName += string.Format(" {0} {1} {2},",
                        col.ColumnName,
                        "NUMERIC",
                        col.AllowNull == true ? "NULL" : "NOT NULL"
                        );
                }
                else if (columnType == typeof(bool))
                {
                    columnsName += string.Format(" {0} {1} {2},",
                        col.ColumnName,
                        "BOOLEAN",
                        col.AllowNull == true ? "NULL" : "NOT NULL"
                        );
                }
                else if ((columnType == typeof(short) || columnType == typeof(int) || columnType == typeof(long)) && col.IsAutoIncrement)
                {
                    columnsName += string.Format(" {0} {1} {2} {3},",
                        col.ColumnName,
                        "INTEGER",
                        "NOT NULL PRIMARY KEY",
                        col.IsAutoIncrement == true ? "AUTOINCREMENT" : string.Empty
                       );
                }
                else if (columnType == typeof(byte) || columnType == typeof(short) || columnType == typeof(int) || columnType == typeof(long))
                {
                    columnsName += string.Format(" {0} {1} {2},",
                        col.ColumnName,
                        "INTEGER",
                        col.AllowNull == true ? "NULL" : "NOT NULL"
                        );
                }
                else if (columnType == typeof(byte[]))
                {
                    columnsName += string.Format(" {0} {1} {2},",
                        col.ColumnName,
                        "BLOB",
                        col.AllowNull == true ? "NULL" : "NOT NULL"
                        );
                }
                else
                {
                    // Other types (DateTime, Guid, enums...) are declared by their type name, which
                    // the provider reads back as that type where it knows it.
                    columnsName += string.Format(" {0} {1} {2},",
                        col.ColumnName,
                        columnType.Name.ToUpperInvariant(),
                        col.AllowNull == true ? "NULL" : "NOT NULL"
                        );
                }
            }

            // Drops the trailing comma. If the entity has no property, LastIndexOf returns -1 and
            // Remove throws.
            columnsName = columnsName.Remove(columnsName.LastIndexOf(",", StringComparison.Ordinal));

            // An auto-increment column already carries PRIMARY KEY inline, and a table can have
            // only one primary key, so the constraint is built only when there is no such column.
            var primaryKeys = string.Empty;
            //cria constraint PK se nao exisit coluna de auto-incremento
            if (!tableInfo.Columns.Any(t => t.IsAutoIncrement))
            {
                // Keys Id and Code build "Id, Code, ", which the trim and wrap below turn into ",
                // PRIMARY KEY (Id, Code)".
                foreach (var col in tableInfo.Columns.Where(t => t.IsPrimaryKey))
                {
                    primaryKeys += $"{col.ColumnName}, ";
                }
                if (!string.IsNullOrEmpty(primaryKeys))
                {
                    primaryKeys = primaryKeys.Remove(primaryKeys.LastIndexOf(", ", StringComparison.Ordinal));
                    primaryKeys = $", PRIMARY KEY ({primaryKeys})";
                }
            }

            // With no constraint only a space remains before the parenthesis, e.g. "CREATE TABLE
            // IF NOT EXISTS Person ( Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name
            // VARCHAR(255) NULL )".
            return $"CREATE TABLE IF NOT EXISTS {tableInfo.Table.TableName} ({columnsName} {primaryKeys})";
        }
    }
}
