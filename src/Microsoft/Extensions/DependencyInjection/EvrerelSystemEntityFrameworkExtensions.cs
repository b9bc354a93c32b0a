using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class EvrerelSystemEntityFrameworkExtensions
    {
        /// <summary>
        /// Registers the system context on SQLite, with the connection string "SystemDb" from
        /// configuration, and as the ISystemDbStore.
        /// </summary>
        public static IServiceCollection AddEvrerelSystemEntityFrameworkService<TSystemDbContext>(this IServiceCollection services)
            where TSystemDbContext : DbContext, ISystemDbStore
        {
            services.AddDbContext<TSystemDbContext>((serviceProvider, options) =>
                options.UseSqlite(serviceProvider.GetRequiredService<IConfiguration>().GetConnectionString("SystemDb")));
            services.AddScoped<ISystemDbStore>(serviceProvider => serviceProvider.GetRequiredService<TSystemDbContext>());
            return services;
        }
    }
}
