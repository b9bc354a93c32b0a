using Evrerel.Models.Core;

namespace Evrerel.Store.System
{
    /// <summary>
    /// A parameter of a system catalog.
    /// </summary>
    public class SystemParameter : BaseEntity
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string ParameterType { get; set; }
        public string DefaultValue { get; set; }
        public string Value { get; set; }
        public bool Enabled { get; set; }
        public string Memo { get; set; }
        public int OrderNumber { get; set; }
        public string SystemCatalogId { get; set; }
    }

    /// <summary>
    /// A kind of parameter; parameters name it by ParameterType.
    /// </summary>
    public class SystemParameterType : BaseEntity
    {
        public string ParameterType { get; set; }
        public string Catalog { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// A user's preference that points at a parameter.
    /// </summary>
    public class UserHabit : BaseEntity
    {
        public string SystemParameterId { get; set; }
    }
}
