/*
 * Names the table a class maps to; the mapper fills in ClassName and, when no name is given, the
 * table name.
 */
using System;

namespace Mark.Sqlite.Attributes
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class TableAttribute : Attribute
    {
        public string TableName { get; set; }
        public string ClassName { get; set; }

        public TableAttribute(string tableName)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new ArgumentNullException("tableName");

            this.TableName = tableName;
        }

        /// <summary>
        /// Leaves TableName null for the mapper to fill with the class name.
        /// </summary>
        public TableAttribute() {}

    }
}
