using Evrerel.Models.Core;

namespace Evrerel.Store.System
{
    /// <summary>
    /// What a grant on a page allows.
    /// </summary>
    [Flags]
    public enum OperationPermission
    {
        None = 0,
        AccessPermission = 1,
        AddPermission = 2,
        EditPermission = 4,
        DeletePermission = 8,
        ExportPermission = 16,
        AllPermission = AccessPermission | AddPermission | EditPermission | DeletePermission | ExportPermission,
    }

    /// <summary>
    /// A grant of a menu's page.
    /// </summary>
    public abstract class MenuPermission : BaseEntity
    {
        public string LeftMenuId { get; set; }
        public string PageCode { get; set; }
        public OperationPermission Permission { get; set; }
        public string SystemCatalogId { get; set; }
    }

    /// <summary>
    /// A grant to a group (role).
    /// </summary>
    public class SystemGroupPermission : MenuPermission
    {
        public string SystemGroupId { get; set; }
    }

    /// <summary>
    /// A grant to one user.
    /// </summary>
    public class UserOpPermission : MenuPermission
    {
        public string UserId { get; set; }
    }

    /// <summary>
    /// A permission flag and the language key of its name.
    /// </summary>
    public class PermissionType : BaseEntity
    {
        public OperationPermission PermissionTypeId { get; set; }
        public string LanguageKey { get; set; }
    }

    /// <summary>
    /// A button of a grid.
    /// </summary>
    public class GridButton : BaseEntity
    {
        public string ButtonName { get; set; }
    }
}
