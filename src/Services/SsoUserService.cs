/*
 * Fetches users from the SSO server by posting an empty body to UserInfoUrl with the caller's
 * token, then returns the Data list of the ApiResult envelope; a non-success status yields an
 * empty list.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Evrerel.Api.Models;

namespace Evrerel.Api.Services
{
    /// <summary>
    /// 原有SSO用户服务
    /// </summary>
    /// <param name="serviceProvider"></param>
    /// <param name="settings"></param>
    public class SsoUserService(IServiceProvider serviceProvider, IOptions<SsoSetting> settings) : ISsoUserService
    {
        private readonly IServiceProvider _serviceProvider = serviceProvider;

        private readonly SsoSetting _settings = settings.Value;

        /// <summary>
        /// 添加 Authorization 授权头
        /// 发送 POST 请求
        /// </summary>
        /// <param name="accessToken"></param>
        /// <returns></returns>
        public async Task<List<SSOUser>> GetAllUsersAsync(string accessToken)
        {
            var httpClient = _serviceProvider.GetRequiredService<IHttpClientFactory>().CreateClient("sso");
            httpClient.DefaultRequestHeaders.Add("Authorization", accessToken);
            var response = await httpClient.PostAsync(_settings.UserInfoUrl, null);
            if (response.IsSuccessStatusCode)
            {
                using var contentStream = await response.Content.ReadAsStreamAsync();
                // Default serializer options match names case-sensitively, so the JSON fields must
                // use the exact C# property names of SSOUser, unlike KeycloakUser, which maps
                // lower-camel names.
                var result = JsonSerializer.Deserialize<ApiResult<List<SSOUser>>>(contentStream);
                return result.Data;
            }
            return new List<SSOUser>();
        }
    }
}
