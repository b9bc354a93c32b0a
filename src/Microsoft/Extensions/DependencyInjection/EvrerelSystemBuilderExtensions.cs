/*
 * Registers the system module on an EvrerelApiServiceBuilder in two stages. Either public
 * AddEvrerelSystemService overload binds SsoSetting, from a delegate or from a configuration
 * section, and then runs the shared private registration. That registration returns an
 * EvrerelSystemApiBuilder. On that wrapper the caller picks a user service with
 * AddKeycloakUserService or AddDefaultUserService, which hand back the inner builder so the chain
 * can continue.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Evrerel.Api;
using Evrerel.Api.Controllers;
using Evrerel.Api.Models;
using Evrerel.Api.Services;
using Evrerel.Store.System;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class EvrerelSystemBuilderExtensions
    {
        public static EvrerelSystemApiBuilder AddEvrerelSystemService<TSystemDbContext>(this EvrerelApiServiceBuilder builder,Action<SsoSetting> actionSetting)
            where TSystemDbContext : DbContext, ISystemDbStore
        {
            builder.Services.Configure<SsoSetting>(actionSetting);
            return AddEvrerelSystemService<TSystemDbContext>(builder);
        }
        public static EvrerelSystemApiBuilder AddEvrerelSystemService<TSystemDbContext>(this EvrerelApiServiceBuilder builder, string ssoUserSettingSection= "SsoSetting") where TSystemDbContext : DbContext, ISystemDbStore
        {
            // With the default argument the section named SsoSetting is bound, so keys such as
            // SsoSetting:BaseUrl fill the options.
            builder.Services.Configure<SsoSetting>(builder.Configuration.GetSection(ssoUserSettingSection));
            return AddEvrerelSystemService<TSystemDbContext>(builder);
        }

        static EvrerelSystemApiBuilder AddEvrerelSystemService<TSystemDbContext>(this EvrerelApiServiceBuilder builder) where TSystemDbContext : DbContext, ISystemDbStore
        {
            builder.Services.AddEvrerelSystemEntityFrameworkService<TSystemDbContext>();

            // The options are read each time the named client is created, so BaseUrl must hold an
            // absolute URL by then; both user services ask for this client by the name sso.
            builder.Services.AddHttpClient("sso", (serviceProvider, client) =>
            {
                var options = serviceProvider.GetRequiredService<IOptions<SsoSetting>>();
                string baseAddress = options.Value.BaseUrl;
                client.BaseAddress = new Uri(baseAddress);   
            });

            builder.AddScoped<ITableLayoutService, TableLayoutService>();

            // Adds the assembly that contains SystemController as an MVC application part so its
            // controllers are discovered.
            builder.Services.AddControllers().AddApplicationPart(typeof(SystemController).Assembly);

            return new EvrerelSystemApiBuilder(builder);
        }

        /// <summary>
        /// 设置具有Keycloak认证的用户服务
        /// </summary>
        /// <param name="builder"></param>
        public static EvrerelApiServiceBuilder AddKeycloakUserService(this EvrerelSystemApiBuilder builder)
        {
            // If both user-service methods are called, the later registration is the one resolved
            // for ISsoUserService.
            builder.ServiceBuilder.AddSingleton<ISsoUserService, KeycloakUserService>();
            return builder.ServiceBuilder;
        }

        /// <summary>
        /// 设置默认用户服务（即SSO服务）
        /// </summary>
        /// <param name="builder"></param>
        public static EvrerelApiServiceBuilder AddDefaultUserService(this EvrerelSystemApiBuilder builder)
        {
            builder.ServiceBuilder.AddSingleton<ISsoUserService, SsoUserService>();
            return builder.ServiceBuilder;
        }
    }
}
