namespace Evrerel.Api.Models
{
    /// <summary>
    /// 菜单用户编辑模型
    /// </summary>
    public class MenuUserEditModel
    {
        /// <summary>
        /// 菜单ID
        /// </summary>
        public string MenuId { get; set; }

        /// <summary>
        /// 菜单用户id
        /// </summary>
        public List<string> UserIds { get; set; }
    }
 
}
