/*
 * Lets the module's services reach the system tables and the few DbContext members they use
 * without depending on the concrete context. SystemDbContext implements it, and its DbContext base
 * already supplies Database, Entry, Remove, AddRangeAsync and SaveChangesAsync with these
 * signatures.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Evrerel.Store.System
{
    /// <summary>
    /// The system tables and the context members the module calls.
    /// </summary>
    public interface ISystemDbStore
    {
        DbSet<MultiLanguage> MultiLanguages { get; }
        DbSet<SystemParameter> SystemParameters { get; }
        DbSet<SystemParameterType> SystemParameterTypes { get; }
        DbSet<UserHabit> UserHabits { get; }
        DbSet<TableLayout> TableLayouts { get; }
        DbSet<TableLayoutDetail> TableLayoutDetails { get; }
        /// <summary>
        /// In SystemDbContext, Menus and LeftMenus are the same set.
        /// </summary>
        DbSet<LeftMenu> Menus { get; }
        DbSet<LeftMenu> LeftMenus { get; }
        DbSet<SystemGroupPermission> SystemGroupPermissions { get; }
        DbSet<UserOpPermission> UserOpPermissions { get; }
        DbSet<PermissionType> PermissionTypes { get; }
        DbSet<GridButton> gridButtons { get; }
        DbSet<SystemGroup> SystemGroups { get; }
        DbSet<SystemGroupUser> SystemGroupUsers { get; }
        DbSet<Company> Companies { get; }
        DbSet<Department> Departments { get; }
        DbSet<DepartmentUser> DepartmentUsers { get; }
        DbSet<SystemUser> Users { get; }

        DatabaseFacade Database { get; }
        EntityEntry Entry(object entity);
        EntityEntry Remove(object entity);
        Task AddRangeAsync(IEnumerable<object> entities, CancellationToken cancellationToken = default);
        /// <summary>
        /// Saving through this member still stamps RowVersion, because DbContext routes it to the
        /// overridden flagged overload.
        /// </summary>
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }
}
