/*
 * Gathers the host's service collection and configuration, and on construction registers the
 * framework services that controllers resolve: request-scoped services and shared caches.
 * AddScoped and AddSingleton return the builder, so further registrations chain from the
 * constructor, as ModuleTests does.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Evrerel.ImportExport;
using Evrerel.Menu;
using Evrerel.Translation;

namespace Evrerel.Api
{
    /// <summary>
    /// The host's services and configuration, with the framework services that every controller
    /// derived from BaseController resolves.
    /// </summary>
    public class EvrerelApiServiceBuilder
    {
        public IServiceCollection Services { get; }

        public IConfiguration Configuration { get; }

        public EvrerelApiServiceBuilder(IServiceCollection services, IConfiguration configuration)
        {
            Services = services;
            Configuration = configuration;
            // Preference depends on IHttpContextAccessor to read the request's headers, and this
            // call registers that accessor.
            Services.AddHttpContextAccessor();
            // Preference is scoped, giving one instance per request, which matches its Language
            // being read from each request's Accept-Language header.
            AddScoped<Preference, Preference>();
            AddSingleton<CacheVersion, CacheVersion>();
            AddSingleton<LanguageCache, LanguageCache>();
            AddScoped<ITranslationService, TranslationService>();
            AddSingleton<MenuCache, MenuCache>();
            AddScoped<MenuService, MenuService>();
            AddScoped<FileService, FileService>();
        }

        /// <summary>
        /// Returns the builder itself so calls chain. The constraint requires the implementation to
        /// be a class assignable to the service type.
        /// </summary>
        public EvrerelApiServiceBuilder AddScoped<TService, TImplementation>() where TService : class where TImplementation : class, TService
        {
            Services.AddScoped<TService, TImplementation>();
            return this;
        }

        public EvrerelApiServiceBuilder AddSingleton<TService, TImplementation>() where TService : class where TImplementation : class, TService
        {
            Services.AddSingleton<TService, TImplementation>();
            return this;
        }
    }
}
