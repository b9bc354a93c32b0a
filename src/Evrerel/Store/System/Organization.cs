/*
 * Defines the organisation tables and the two link tables that join a user to a group or a
 * department by Id strings. The links carry no navigation properties, so joins are written by
 * hand. MenuService does this when it reads a user's group grants through SystemGroupUser.
 */
using Evrerel.Models.Core;

namespace Evrerel.Store.System
{
    /// <summary>
    /// A group (role) of users.
    /// </summary>
    public class SystemGroup : BaseEntity
    {
        public string Catalog { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public string CompanyId { get; set; }
        public MenuType MenuType { get; set; }
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// A user's membership of a group.
    /// </summary>
    public class SystemGroupUser : BaseEntity
    {
        /// <summary>
        /// MenuService compares this with the id it takes from the signed-in user, so both must
        /// hold the same form of id.
        /// </summary>
        public string SystemUserId { get; set; }
        public string SystemGroupId { get; set; }
    }

    public class Company : BaseEntity
    {
        public string ShortName { get; set; }
    }

    public class Department : BaseEntity
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string DepartmentType { get; set; }
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// A user's membership of a department.
    /// </summary>
    public class DepartmentUser : BaseEntity
    {
        public string DepartmentId { get; set; }
        /// <summary>
        /// Here the user column is UserId, while SystemGroupUser names it SystemUserId.
        /// </summary>
        public string UserId { get; set; }
    }

    public class SystemUser : BaseEntity
    {
        public string Email { get; set; }
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public bool Enabled { get; set; }
        public string PhoneNumber { get; set; }
        public string Country { get; set; }
        public string Office { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Title { get; set; }
        public int? ManageLevel { get; set; }
        public string DelegateUserId { get; set; }
        public string ReportTo { get; set; }
        /// <summary>
        /// AccountType has only localuser, which is stored as the integer 0.
        /// </summary>
        public AccountType AccountType { get; set; }
    }
}
