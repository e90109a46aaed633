/*
 * Declares per-property column settings; the mapper copies them into a fresh instance that also
 * carries the property's PropertyInfo.
 */
using System;
using System.Reflection;

namespace Mark.Sqlite.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ColumnAttribute : Attribute
    {
        public string ColumnName { get; set; }
        public bool IsAutoIncrement { get; set; }
        public bool IsPrimaryKey { get; set; }
        public int Lenght { get; set; }
        public bool AllowNull { get; set; }
        public PropertyInfo PropertyInfo { get; set; }

        public ColumnAttribute()
        {
            // Columns are nullable unless the property's attribute sets AllowNull = false.
            AllowNull = true;
        }
    }
}
