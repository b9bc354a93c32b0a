/*
 * Holds one user as read from the Keycloak user-list JSON, with JsonPropertyName attributes
 * matching the lower-camel field names, and converts it to the SSOUser shape that the user
 * services return.
 */
using System.Text.Json.Serialization;
using Evrerel.Api.Models;

namespace Evrerel.Api.Models
{
    public class KeycloakUser
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; }

        [JsonPropertyName("firstName")]
        public string FirstName { get; set; }

        [JsonPropertyName("lastName")]
        public string LastName { get; set; }

        [JsonPropertyName("email")]
        public string Email { get; set; }

        [JsonPropertyName("enabled")]
        public bool? Enabled { get; set; }

        [JsonPropertyName("emailVerified")]
        public bool? EmailVerified { get; set; }

        [JsonPropertyName("attributes")]
        public Dictionary<string, List<string>> Attributes { get; set; }

        public SSOUser ToSSOUser()
        {
            SSOUser ssoUser = new SSOUser()
            {
                Id = this.Id,
                UserName = this.Username,
                FirstName = this.FirstName,
                LastName = this.LastName,
                Email = this.Email,

            };

            // Attribute values arrive as lists and only the first entry is used; the
            // null-conditional lets a user with no attributes fall through to the defaults.
            if (Attributes?.TryGetValue("fullName", out var fullNameValues) == true)
            {
                ssoUser.DisplayName = fullNameValues[0];
            }
            else
            {
                // Without a fullName attribute the display name is last name then first name with
                // no separator, e.g. LastName "A" and FirstName "B" give "AB".
                ssoUser.DisplayName = ssoUser.LastName + ssoUser.FirstName;   
            }
            if (Attributes?.TryGetValue("locale", out var localeValues) == true)
            {
                ssoUser.DefaultLanguage = localeValues[0];
            }
            else
            {
                // Users without a locale attribute get zh-CN as their language.
                ssoUser.DefaultLanguage = "zh-CN";
            }
            if (Attributes?.TryGetValue("mobile", out var mobileValues) == true)
            {
                ssoUser.PhoneNumber = mobileValues[0];
            }
            // Enabled and EmailVerified are not carried over; every converted user gets level 0
            // and the localuser account type, and PhoneNumber stays null when there is no mobile
            // attribute.
            ssoUser.ManageLevel = 0; // 默认管理等级
            ssoUser.AccountType = Evrerel.AccountType.localuser;
            
            return ssoUser;
        }
    } 
}
