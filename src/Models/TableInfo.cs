/*
 * One table of the generated data dictionary, holding its name, comment and ordered columns.
 */
namespace Evrerel.Api.Models
{
    public class TableInfo
    {
        public string TableName { get; set; } = null;
        public string? Comment { get; set; } = null;
        public List<ColumnInfo> Columns { get; set; } = new List<ColumnInfo>();
    }
}
