/*
 * Extends MenuView with a display name for the left navigation and the menu type.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Evrerel.Menu;
using Evrerel.Models.Core;
using Evrerel.Store.System;

namespace Evrerel.Api.Models
{
    public class MenuViewModel: MenuView
    {
        /// <summary>
        /// 显示名称，用于菜单左导航
        /// </summary>
        public string MenuName { get; set; }

        /// <summary>
        /// 菜单类型
        /// </summary>
        public MenuType MenuType { get; set; }
    }
}
