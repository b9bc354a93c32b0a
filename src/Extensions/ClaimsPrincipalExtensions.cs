using System.Security.Claims;

namespace Evrerel.Api.Extensions
{
    public static class ClaimsPrincipalExtensions
    {
        /// <summary>
        /// The signed-in user's id claim, or null.
        /// </summary>
        public static string GetUserId(this ClaimsPrincipal user) => user?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
    }
}
