/*
 * Bound SSO options: BaseUrl becomes the base address of the sso client, and UserInfoUrl is the
 * user-list address both user services request.
 */
namespace Evrerel.Api.Models
{
    public class SsoSetting
    {
        public string BaseUrl { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Scope { get; set; }
        public string TokenUrl { get; set; }
        public string UserInfoUrl { get; set; }
    }
}
