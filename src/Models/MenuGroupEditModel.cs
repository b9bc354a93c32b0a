namespace Evrerel.Api.Models
{
    /// <summary>
    /// 菜单用户组编辑模型
    /// </summary>
    public class MenuGroupEditModel
    {

        /// <summary>
        /// 菜单ID
        /// </summary>
        public string MenuId { get; set; }
        /// <summary>
        /// 用户组ID
        /// </summary>
        public List<string> GroupIds { get; set; }
    }

}
