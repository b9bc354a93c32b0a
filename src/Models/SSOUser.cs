/*
 * User record returned by both ISsoUserService implementations; the Keycloak conversion fills
 * identity, names, email, language, phone, level and account type, but leaves Company and ReportTo
 * null.
 */
namespace Evrerel.Api.Models
{
    public class SSOUser
    {
        public string Id { get; set; }
        public string Company { get; set; }
        public AccountType AccountType { get; set; }
        public string PhoneNumber { get; set; }
        public string Email { get; set; }
        public string UserName { get; set; }
        public string DefaultLanguage { get; set; }
        public string DisplayName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int? ManageLevel { get; set; }
        public string ReportTo { get; set; }
    }
}
