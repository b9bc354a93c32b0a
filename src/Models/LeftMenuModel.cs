/*
 * Carries a menu item with its audit fields, navigation fields and extension fields such as icon,
 * component and memo, and converts it explicitly into a LeftMenu. A new instance gets its Id and
 * creation time from the constructor, so callers set CreateUser and the menu data. CreateTimeLocal
 * and UpdateTimeLocal are unmapped views that return the stored times converted to the server's
 * local offset. Their setters store the given value unchanged, so a value written through them can
 * read back with a different offset for the same instant.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Evrerel.Models.Core;

namespace Evrerel.Api.Models
{
    /// <summary>
    /// 菜单扩展模型
    /// 转换方法是系统菜单开发接口返回的的菜单模型的必要的转换
    /// </summary>
    public class LeftMenuModel: MenuExtend
    {
        #region  BaseTable 基础表属性
        /// <summary>
        /// The key is limited to 40 characters; the generated Guid text is 36 characters, so it
        /// fits.
        /// </summary>
        [Key]
        [StringLength(40)]
        [Display(Name = "ID")]
        public string Id { get; set; }

        /// <summary>
        /// 建立时间
        /// </summary>
        [Required]
        [Display(Name = "创建时间")]
        public DateTimeOffset CreateTime { get; set; }

        /// <summary>
        /// 建立用户Id
        /// </summary>
        [Required]
        [StringLength(40)]
        [Display(Name = "创建用户ID")]
        public string CreateUser { get; set; }

        /// <summary>
        /// 更新时间
        /// </summary>
        [Display(Name = "更新时间")]
        public DateTimeOffset? UpdateTime { get; set; }

        /// <summary>
        /// 更新用户Id
        /// </summary>
        [StringLength(40)]
        [Display(Name = "更新用户ID")]
        public string UpdateUser { get; set; }

        /// <summary>
        /// 当地时间
        /// </summary>
        [NotMapped]
        public DateTimeOffset CreateTimeLocal { get => CreateTime.ToLocalTime(); set => CreateTime = value; }
        /// <summary>
        /// 当地时间
        /// </summary>
        [NotMapped]
        public DateTimeOffset? UpdateTimeLocal { get => UpdateTime?.ToLocalTime(); set => UpdateTime = value; }

        /// <summary>
        /// The constructor runs before any object-initializer assignments, so an initializer that
        /// sets Id or CreateTime replaces these defaults.
        /// </summary>
        public LeftMenuModel()
        {
            // A version 7 Guid begins with a timestamp, so ids created later generally sort after
            // earlier ones; uppercasing keeps every generated id in one letter case.
            Id = Guid.CreateVersion7().ToString().ToUpper();
            // Records the server's local time and offset at construction; code that assigns
            // CreateTime afterwards replaces it.
            CreateTime = DateTimeOffset.Now;
        }

        #endregion
        #region  MenuView 基础属性
        /// <summary>
        /// 系统分类ID
        /// </summary>
        [Required]
        [MaxLength(40)]
        [Display(Name = "系统分类ID")]
        public string SystemCatalogId { get; set; }

        /// <summary>
        /// 菜单代码
        /// </summary>
        [Required]
        [MaxLength(40)]
        [Display(Name = "代码")]
        public string Code { get; set; }

        /// <summary>
        /// 菜单地址
        /// </summary>
        [Display(Name = "地址")]
        public string Path { get; set; }

        /// <summary>
        /// 菜单手机端地址
        /// </summary>
        [Display(Name = "手机地址")]
        public string MobilePath { get; set; }

        /// <summary>
        /// 菜单名称，显示在导航栏
        /// </summary>
        [Display(Name = "显示名称")]
        public string Name { get; set; }

        /// <summary>
        /// 菜单显示位置
        /// </summary>
        [Display(Name = "菜单排序")]
        public int PageIndex { get; set; }

        /// <summary>
        /// 是否显示在菜单上
        /// </summary>
        [Required]
        [Display(Name = "是否显示")]
        public bool IsDisplay { get; set; }

        /// <summary>
        ///菜单显示的层级
        /// </summary>
        [Display(Name = "层级")]
        public int MenuLevel { get; set; }

        /// <summary>
        /// 菜单类型
        /// </summary>
        [Display(Name = "菜单类型")]
        public MenuType MenuType { get; set; }

        /// <summary>
        /// 限制使用电脑
        /// </summary>
        [Display(Name = "限制使用电脑")]
        public bool LimitComputer { get; set; }

        /// <summary>
        /// 上级菜单项
        /// </summary>
        [MaxLength(40)]
        [Display(Name = "父级菜单ID")]
        public string ParentMenuId { get; set; }

        #endregion
        #region  MenuExtend 新增属性
        /// <summary>
        /// 菜单图标
        /// </summary>
        [Display(Name = "菜单图标")]
        public string Icon { get; set; }
        /// <summary>
        /// 是否叶子节点
        /// </summary>
        [Display(Name = "是否叶子")]
        public bool IsLeaf { get; set; }

        /// <summary>
        /// 菜单使用的组件
        /// </summary>
        [Display(Name = "组件")]
        public string Component { get; set; }

        /// <summary>
        /// 是否固定菜单
        /// </summary>
        [Display(Name = "是否固定")]
        public bool IsAffix { get; set; }

        /// <summary>
        ///备注
        /// </summary>
        [Display(Name = "备注")]
        public string Memo { get; set; }
        #endregion


        /// <summary>
        /// Copies each audit, navigation and extension field one to one onto a new LeftMenu without
        /// validating or converting it, so null strings stay null, and the source model itself is
        /// also handed over as ExtendedProps.
        /// </summary>
        public static explicit operator LeftMenu(LeftMenuModel menu)
        {
            var newMenu = new LeftMenu
            {
                Id= menu.Id,
                CreateTime = menu.CreateTime,
                CreateUser = menu.CreateUser,
                UpdateTime = menu.UpdateTime,
                UpdateUser = menu.UpdateUser,
                SystemCatalogId = menu.SystemCatalogId,
                Code = menu.Code,
                Path = menu.Path,
                MobilePath = menu.MobilePath,
                Name = menu.Name,
                PageIndex = menu.PageIndex,
                IsDisplay = menu.IsDisplay,
                MenuLevel = menu.MenuLevel,
                MenuType = menu.MenuType,
                LimitComputer = menu.LimitComputer,
                ParentMenuId = menu.ParentMenuId,
                Icon = menu.Icon,
                IsLeaf = menu.IsLeaf,
                Component = menu.Component,
                IsAffix = menu.IsAffix,
                Memo = menu.Memo,
                ExtendedProps=menu // 将扩展模型的属性赋值到新的菜单模型中
            };
            return newMenu;
        }

    }
}
