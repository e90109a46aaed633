/*
 * Maps an entity's runtime type to its table and column settings by reflection and caches the
 * result by the type's full name. On a cache miss MapEntity reads the class's TableAttribute and
 * builds one column entry per public property, then stores the pair. TableCreator and
 * SqliteContext both inherit it and share that cache. Column mapping rejects more than one
 * auto-increment column, and an auto-increment column combined with several primary keys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Mark.Sqlite.Attributes;
using Mark.Sqlite.Entity;
using Mark.Sqlite.Exceptions;

namespace Mark.Sqlite.Helper
{
    public abstract class TableMapper
    {
        /// <summary>
        /// Static and shared by every mapper and context, so a type is mapped once per process; a
        /// ConcurrentDictionary, as contexts on several threads may map at the same time.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TableInfo> TableInfos = new ConcurrentDictionary<string, TableInfo>();
        /// <summary>
        /// Keys on entity.GetType(), not T, so a subclass passed as its base type maps as the
        /// subclass. Threads missing together may each build a TableInfo; TryAdd keeps the first
        /// and every caller reads that one. A mapping that throws stores nothing, so later calls
        /// retry it.
        /// </summary>
        protected TableInfo MapEntity<T>(T entity)
        {
            var fullName = entity.GetType().FullName; //entity name table mapped

            if (!TableInfos.ContainsKey(fullName))
            {
                var value = new TableInfo()
                {
                    Table = GetTableName(entity),
                    Columns = GetColumns(entity)
                };

                TableInfos.TryAdd(fullName, value);
            }

            return TableInfos[fullName];
        }

        /// <summary>
        /// Reads only an attribute declared on the class itself; without one, class Person maps to
        /// table Person.
        /// </summary>
        private TableAttribute GetTableName<T>(T entity)
        {
            object[] tableAttributes = entity.GetType().GetCustomAttributes(typeof(TableAttribute), false);

            if (tableAttributes.Any())
            {
                var attr = tableAttributes[0] as TableAttribute;
                if (attr != null)
                {
                    attr.ClassName = entity.GetType().Name;

                    // An unnamed [Table] takes the class name as its table name.
                    if (string.IsNullOrEmpty(attr.TableName))
                        attr.TableName = attr.ClassName;

                    return attr;
                }
            }

            return new TableAttribute()
            {
                ClassName = entity.GetType().Name,
                TableName = entity.GetType().Name,
            };
        }

        /// <summary>
        /// Every public property becomes a column, with or without an attribute; a fresh
        /// ColumnAttribute copies the declared settings and carries the PropertyInfo that inserts,
        /// deletes and reads use.
        /// </summary>
        private HashSet<ColumnAttribute> GetColumns<T>(T entity)
        {
            var resultSet = new HashSet<ColumnAttribute>();
            foreach (var property in entity.GetType().GetProperties())
            {
                var colAttr = new ColumnAttribute();
                colAttr.PropertyInfo = property;

                //get metadata from properties
                var attribute = property.GetCustomAttributes(typeof(ColumnAttribute), false);
                var att = attribute.Any() ? attribute[0] as ColumnAttribute : null;
                if (att != null)
                {
                    // e.g. [Column(IsPrimaryKey = true)] on Id keeps the column name Id.
                    colAttr.ColumnName = !string.IsNullOrEmpty(att.ColumnName) ? att.ColumnName : property.Name;
                    colAttr.IsPrimaryKey = att.IsPrimaryKey;
                    colAttr.IsAutoIncrement = att.IsAutoIncrement;
                    colAttr.Lenght = att.Lenght;
                    colAttr.AllowNull = att.AllowNull;
                }
                else
                {
                    // Unattributed properties keep the defaults: not a key, nullable, no length.
                    colAttr.ColumnName = property.Name;
                }

                resultSet.Add(colAttr);
            }

            if (resultSet.Any() && resultSet.Count(t => t.IsAutoIncrement) > 1)
            {
                throw new DuplicateAutoIncrementException(string.Format("É permitido apenas uma coluna auto-incremento por tabela. Entidade {0}", entity.GetType().Name));
            }

            // An auto-increment column not marked as key plus one primary-key column passes, since
            // the key count is then one.
            if (resultSet.Any() && resultSet.Count(t => t.IsPrimaryKey) > 1 && resultSet.Any(t => t.IsAutoIncrement))
            {
                throw new Exception(string.Format("Deve haver apenas uma PK quando houver coluna auto-incremento. Entidade {0}", entity.GetType().Name));
            }
            return resultSet;

        }
    }
}
