/*
 * Fetches the user list from Keycloak with the caller's token, using the named sso client and the
 * configured UserInfoUrl, and converts each KeycloakUser to an SSOUser; a non-success status
 * yields an empty list.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Evrerel.Api.Models;

namespace Evrerel.Api.Services
{
    public class KeycloakUserService : ISsoUserService
    {
        private readonly IServiceProvider _serviceProvider;

        private readonly SsoSetting _settings;
        public KeycloakUserService(IServiceProvider serviceProvider,IOptions<SsoSetting> settings)
        {
            _serviceProvider = serviceProvider;
            _settings = settings.Value;
        }

        /// <summary>
        /// 添加 Authorization 授权头
        /// 发送 GET 请求
        /// </summary>
        /// <param name="accessToken"></param>
        /// <returns></returns>
        public async Task<List<SSOUser>> GetAllUsersAsync(string accessToken)
        {
            var httpClient = _serviceProvider.GetRequiredService<IHttpClientFactory>().CreateClient("sso");
            // CreateClient returns a new HttpClient on each call, so this header does not pile up
            // across requests; the token is sent unchanged, so it must already carry its scheme,
            // such as Bearer.
            httpClient.DefaultRequestHeaders.Add("Authorization", accessToken);
            var response = await httpClient.GetAsync(_settings.UserInfoUrl);
            if (response.IsSuccessStatusCode)
            {
                using var contentStream = await response.Content.ReadAsStreamAsync();
                var users = JsonSerializer.Deserialize<List<KeycloakUser>>(contentStream);
                var ssoUsers =  users.Select(s=>s.ToSSOUser()).ToList();
                return ssoUsers;
            }
            return new List<SSOUser>();
        }
    }
}
