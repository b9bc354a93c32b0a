/*
 * One column of the generated data dictionary; UniqueGroup numbers the key or unique index it
 * belongs to and Order is its 1-based position.
 */
namespace Evrerel.Api.Models
{
    public class ColumnInfo
    {
        public string Name { get; set; }
        public string Comment { get; set; } = null;
        public string DataType { get; set; } = null;
        public bool IsPrimaryKey { get; set; }
        public bool IsNullable { get; set; }

        public int? UniqueGroup { get; set; }
        public int? Order { get; set; }
    }
}
