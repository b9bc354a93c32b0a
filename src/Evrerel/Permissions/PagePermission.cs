namespace Evrerel.Permissions
{
    /// <summary>
    /// What the current user may do on the current page.
    /// </summary>
    public record PagePermission(OperationPermission Granted)
    {
        public bool CanRead => Granted.HasFlag(OperationPermission.AccessPermission);
        public bool CanAdd => Granted.HasFlag(OperationPermission.AddPermission);
        public bool CanEdit => Granted.HasFlag(OperationPermission.EditPermission);
        public bool CanDelete => Granted.HasFlag(OperationPermission.DeletePermission);
        public bool CanExport => Granted.HasFlag(OperationPermission.ExportPermission);
    }
}
