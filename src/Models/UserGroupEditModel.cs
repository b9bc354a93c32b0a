namespace Evrerel.Api.Models
{
    /// <summary>
    /// 用户用户组编辑模型
    /// </summary>
    public class UserGroupEditModel
    {

        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserId { get; set; }
        /// <summary>
        /// 用户组ID
        /// </summary>
        public List<string> GroupIds { get; set; }
    }

}
