using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Evrerel.Models.Core
{
    /// <summary>
    /// The audit fields every table shares, and a RowVersion that changes on every save. Id is
    /// given by the store when a row is added without one.
    /// </summary>
    public abstract class BaseEntity
    {
        [Key]
        [StringLength(40)]
        public string Id { get; set; }

        public DateTimeOffset CreateTime { get; set; }

        [StringLength(40)]
        public string CreateUser { get; set; }

        public DateTimeOffset? UpdateTime { get; set; }

        [StringLength(40)]
        public string UpdateUser { get; set; }

        [NotMapped]
        public DateTimeOffset CreateTimeLocal { get => CreateTime.ToLocalTime(); set => CreateTime = value; }

        [NotMapped]
        public DateTimeOffset? UpdateTimeLocal { get => UpdateTime?.ToLocalTime(); set => UpdateTime = value; }

        [ConcurrencyCheck]
        public string RowVersion { get; set; }
    }
}
