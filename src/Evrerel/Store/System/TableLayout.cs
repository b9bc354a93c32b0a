/*
 * Describes tables and their columns for the data dictionary. Unique indexes keep one TableLayout
 * per TableName and one ColName per table, so a duplicate insert fails at SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using Evrerel.Models.Core;

namespace Evrerel.Store.System
{
    /// <summary>
    /// A table of the data dictionary, with its Columns.
    /// </summary>
    [Index(nameof(TableName), IsUnique = true)]
    public class TableLayout : BaseEntity
    {
        public string SystemCatalogId { get; set; }
        public string TableName { get; set; }
        public string TableDescription { get; set; }
        public string Memo { get; set; }
        /// <summary>
        /// By EF Core naming convention, TableLayoutDetail.TableLayoutId is the foreign key behind
        /// Columns.
        /// </summary>
        public ICollection<TableLayoutDetail> Columns { get; set; }
    }

    /// <summary>
    /// A column of a data dictionary table.
    /// </summary>
    [Index(nameof(TableLayoutId), nameof(ColName), IsUnique = true)]
    public class TableLayoutDetail : BaseEntity
    {
        public string TableLayoutId { get; set; }
        public string ColName { get; set; }
        public string Description { get; set; }
        public int? ColOrder { get; set; }
        public string ColType { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool AllowNull { get; set; }
        public int? UniqueGroup { get; set; }
    }
}
