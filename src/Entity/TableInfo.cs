/*
 * Pairs a mapped entity's table settings with its column settings.
 */
using System.Collections.Generic;
using Mark.Sqlite.Attributes;

namespace Mark.Sqlite.Entity
{
    public class TableInfo
    {
        public TableAttribute Table { get; set; }
        public HashSet<ColumnAttribute> Columns { get; set; }

    }
}
