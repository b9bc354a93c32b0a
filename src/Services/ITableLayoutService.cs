/*
 * Contract for building a user's table layout within a system catalog.
 */
namespace Evrerel.Api.Services
{
    /// <summary>
    /// 表格布局服务
    /// </summary>
    public interface ITableLayoutService
    {
        Task GenerateTableLayoutAsync(string userId, string systemCatalogId);
    }
}
