/*
 * Stores one navigation menu row, inheriting the audit fields, generated Id and RowVersion of
 * BaseEntity.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Evrerel.Models.Core;

namespace Evrerel.Store.System
{
    /// <summary>
    /// A menu of the navigation tree.
    /// </summary>
    public class LeftMenu : BaseEntity
    {
        public string SystemCatalogId { get; set; }
        public string Code { get; set; }
        public string Path { get; set; }
        public string MobilePath { get; set; }
        public string Name { get; set; }
        public string MenuName { get; set; }
        public int PageIndex { get; set; }
        public bool IsDisplay { get; set; }
        public int MenuLevel { get; set; }
        /// <summary>
        /// MenuType declares no members, so the column holds only the enum's underlying integer.
        /// </summary>
        public MenuType MenuType { get; set; }
        public bool LimitComputer { get; set; }
        public string ParentMenuId { get; set; }
        public string Icon { get; set; }
        public bool IsLeaf { get; set; }
        public string Component { get; set; }
        public bool IsAffix { get; set; }
        public string Memo { get; set; }
        public bool Enabled { get; set; }
        public bool IsOa { get; set; }

        /// <summary>
        /// NotMapped keeps this out of the table, so it is null on each row read from the database
        /// until code sets it.
        /// </summary>
        [NotMapped]
        public MenuExtend ExtendedProps { get; set; }
    }
}
