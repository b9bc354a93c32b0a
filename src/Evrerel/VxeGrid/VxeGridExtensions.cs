using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Evrerel.Api;

namespace Evrerel.VxeGrid
{
    public static class VxeGridExtensions
    {
        private static readonly MethodInfo PageMethod = typeof(VxeGridExtensions).GetMethod(nameof(PageAsync), BindingFlags.NonPublic | BindingFlags.Static)!;

        /// <summary>
        /// One page of the query's rows and the count of all of them:
        /// {"result": [rows], "page": {"total": n}} in the Data of an ApiResult.
        /// </summary>
        public static Task<ApiResult> ToVxeApiResultAsync(this IQueryable query, VxePagerQuery model)
            => (Task<ApiResult>)PageMethod.MakeGenericMethod(query.ElementType).Invoke(null, [query, model])!;

        /// <summary>
        /// All the rows, in the same form.
        /// </summary>
        public static ApiResult ToVxeApiResult<T>(this IEnumerable<T> rows)
        {
            var list = rows.ToList();
            return Page(list, list.Count);
        }

        private static async Task<ApiResult> PageAsync<T>(IQueryable<T> query, VxePagerQuery model)
        {
            var total = await query.CountAsync();
            var rows = await query.Skip((model.CurrentPage - 1) * model.PageSize).Take(model.PageSize).ToListAsync();
            return Page(rows, total);
        }

        private static ApiResult Page(object rows, int total) => ApiResult.Ok(new { result = rows, page = new { total } });
    }
}
