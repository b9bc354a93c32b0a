/*
 * Contract for loading every single sign-on user with an access token.
 */
using Evrerel.Api.Models;

namespace Evrerel.Api.Services
{
    public interface ISsoUserService
    {
        Task<List<SSOUser>> GetAllUsersAsync(string accessToken);
    }
}
