using System.Globalization;
using System.Text;
using Evrerel.VxeGrid;

namespace Evrerel.ImportExport
{
    /// <summary>
    /// Writes query rows to files.
    /// </summary>
    public class FileService
    {
        /// <summary>
        /// Every row of the query, filtered and sorted but not paged, as a CSV file whose first row
        /// holds the property names passed through header.
        /// </summary>
        public (string fileName, string contentType, byte[] content) Export(VxeExportQuery model, Func<VxeQuery, IQueryable> query, Func<string, string> header, string fileName = null)
        {
            var rows = query(model);
            var properties = rows.ElementType.GetProperties();
            var csv = new StringBuilder();
            csv.AppendLine(string.Join(",", properties.Select(p => CsvField(header(p.Name)))));
            foreach (var row in rows)
            {
                csv.AppendLine(string.Join(",", properties.Select(p => CsvField(Convert.ToString(p.GetValue(row), CultureInfo.InvariantCulture)))));
            }
            return (fileName ?? "export.csv", "text/csv", Encoding.UTF8.GetBytes(csv.ToString()));
        }

        private static string CsvField(string value)
        {
            value ??= "";
            return value.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? $"\"{value.Replace("\"", "\"\"")}\"" : value;
        }
    }
}
