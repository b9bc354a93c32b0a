using Evrerel.Models.Core;

namespace Evrerel.Store.System
{
    /// <summary>
    /// The text of one code in one language.
    /// </summary>
    public class MultiLanguage : BaseEntity
    {
        public string Language { get; set; }
        public string Code { get; set; }
        public string Value { get; set; }
    }
}
