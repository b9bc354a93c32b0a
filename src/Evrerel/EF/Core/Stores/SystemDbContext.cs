/*
 * Maps the system tables for Entity Framework Core and hooks into saving. OnModelCreating marks
 * each entity's Id as generated on add. Both SaveChanges overloads stamp RowVersion just before EF
 * Core writes, and because RowVersion is a concurrency token, the stamp takes part in every
 * update's check.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Evrerel.Models.Core;

namespace Evrerel.EF.Core.Stores
{
    /// <summary>
    /// The system tables on Entity Framework Core. A row added without an Id gets a GUID, and every
    /// save gives the rows it writes a new RowVersion.
    /// </summary>
    public class SystemDbContext(DbContextOptions options) : DbContext(options), ISystemDbStore
    {
        public DbSet<MultiLanguage> MultiLanguages { get; set; }
        public DbSet<SystemParameter> SystemParameters { get; set; }
        public DbSet<SystemParameterType> SystemParameterTypes { get; set; }
        public DbSet<UserHabit> UserHabits { get; set; }
        public DbSet<TableLayout> TableLayouts { get; set; }
        public DbSet<TableLayoutDetail> TableLayoutDetails { get; set; }
        public DbSet<LeftMenu> LeftMenus { get; set; }
        /// <summary>
        /// Returns the same set as LeftMenus, so queries through either name reach the same table.
        /// </summary>
        public DbSet<LeftMenu> Menus => LeftMenus;
        public DbSet<SystemGroupPermission> SystemGroupPermissions { get; set; }
        public DbSet<UserOpPermission> UserOpPermissions { get; set; }
        public DbSet<PermissionType> PermissionTypes { get; set; }
        public DbSet<GridButton> gridButtons { get; set; }
        public DbSet<SystemGroup> SystemGroups { get; set; }
        public DbSet<SystemGroupUser> SystemGroupUsers { get; set; }
        public DbSet<Company> Companies { get; set; }
        public DbSet<Department> Departments { get; set; }
        public DbSet<DepartmentUser> DepartmentUsers { get; set; }
        public DbSet<SystemUser> Users { get; set; }

        /// <summary>
        /// DateTimeOffsetToBinaryConverter packs ticks and offset into one long, so the offset
        /// survives the round trip.
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // SQLite cannot order or compare DateTimeOffset values; stored as numbers it can.
            configurationBuilder.Properties<DateTimeOffset>().HaveConversion<DateTimeOffsetToBinaryConverter>();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                // Every mapped entity type is expected to have an Id property, as each BaseEntity
                // does, because FindProperty returns null otherwise.
                entityType.FindProperty(nameof(BaseEntity.Id)).ValueGenerated = ValueGenerated.OnAdd;
            }
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            // The stamp goes in before the write, so the new value is saved while the original one
            // is still checked. For example, a row read with version A and saved gets version B.
            // Another context still holding A then updates zero rows, and EF Core throws
            // DbUpdateConcurrencyException.
            StampRowVersions();
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        /// <summary>
        /// EF Core routes the parameterless SaveChanges and SaveChangesAsync(token) through these
        /// flagged overloads, so every save path stamps.
        /// </summary>
        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            StampRowVersions();
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        private void StampRowVersions()
        {
            // Entries runs DetectChanges first, so tracked entities edited in place show as
            // Modified. Deleted and unchanged rows keep their version.
            foreach (var entry in ChangeTracker.Entries<BaseEntity>())
            {
                if (entry.State is EntityState.Added or EntityState.Modified)
                {
                    entry.Entity.RowVersion = Guid.NewGuid().ToString();
                }
            }
        }
    }
}
