using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evrerel.VxeGrid
{
    /// <summary>
    /// What a grid asks for: Filters, a VxeFilter as JSON text; Sorts, as "Field [asc|desc], …";
    /// and any other keys of the body in ExtensionData.
    /// </summary>
    public class VxeQuery
    {
        public string Filters { get; set; }

        public string Sorts { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement> ExtensionData { get; set; } = new();
    }

    /// <summary>
    /// A query for one page of rows; pages count from 1.
    /// </summary>
    public class VxePagerQuery : VxeQuery
    {
        public int CurrentPage { get; set; } = 1;

        public int PageSize { get; set; } = 10;
    }

    /// <summary>
    /// A query for all rows, to export.
    /// </summary>
    public class VxeExportQuery : VxeQuery
    {
    }
}
