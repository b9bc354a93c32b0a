namespace Evrerel.Models.API
{
    /// <summary>
    /// Assigns a menu to a group (IsAssigned) or takes it away.
    /// </summary>
    public class SystemGroupPermissionDto
    {
        public string MenuId { get; set; }
        public string GroupId { get; set; }
        public bool IsAssigned { get; set; }
        public string MenuParentId { get; set; }
    }

    /// <summary>
    /// Assigns a menu to a user (IsAssigned) or takes it away.
    /// </summary>
    public class UserOpPermissionDto
    {
        public string MenuId { get; set; }
        public string UserId { get; set; }
        public bool IsAssigned { get; set; }
        public string MenuParentId { get; set; }
    }
}
