using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Evrerel.Models.Core;

namespace Evrerel.Api
{
    /// <summary>
    /// A request body whose keys are all kept in ExtensionData.
    /// </summary>
    public class RequestModel
    {
        [JsonExtensionData]
        public Dictionary<string, JsonElement> ExtensionData { get; set; } = new();
    }

    /// <summary>
    /// A request body carrying one object in Data.
    /// </summary>
    public class RequestModel<T> : RequestModel
    {
        public T Data { get; set; }
    }

    /// <summary>
    /// A grid edit: Operation is "add", "edit" or "del"; Ids lists the rows to delete, comma-separated.
    /// </summary>
    public class EditableRequestModel<T> : RequestModel<T>
    {
        public string Operation { get; set; }

        public string Ids { get; set; }

        /// <summary>
        /// Throws when the posted Data carries a RowVersion other than the stored entity's.
        /// </summary>
        public void CheckRowVersion(BaseEntity entity)
        {
            if (Data is BaseEntity posted && posted.RowVersion != null && posted.RowVersion != entity.RowVersion)
            {
                throw new DbUpdateConcurrencyException("The row was changed by someone else; reload it and try again.");
            }
        }

        /// <summary>
        /// The ids in Ids, or else the Id of Data; true when there is at least one.
        /// </summary>
        public bool TryGetIdList(out List<string> ids)
        {
            ids = Ids != null
                ? Ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                : new List<string>();
            if (ids.Count == 0 && Data is BaseEntity entity && !string.IsNullOrEmpty(entity.Id))
            {
                ids.Add(entity.Id);
            }
            return ids.Count > 0;
        }
    }
}
