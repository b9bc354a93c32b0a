/*
 * Gives derived controllers the services of the current request and the user's PagePermission on
 * the page being served. Each service property resolves anew from RequestServices on every read.
 * Only Permission is stored, in the permission field, so the menu look-up runs at most once per
 * controller instance.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Evrerel.ImportExport;
using Evrerel.Menu;
using Evrerel.Permissions;
using Evrerel.Translation;

namespace Evrerel.Api.Controllers
{
    /// <summary>
    /// Hands a controller the framework services of the current request, and its Permission on the
    /// action's page code: the PermissionAttribute's ActionName, else the controller's name.
    /// </summary>
    public abstract class BaseController : Controller
    {
        /// <summary>
        /// Null until Permission is first read, then kept for the life of this controller instance.
        /// </summary>
        private PagePermission permission;

        protected ISystemDbStore _db => Service<ISystemDbStore>();
        protected ITranslationService _translate => Service<ITranslationService>();
        protected LanguageCache _languageCache => Service<LanguageCache>();
        protected CacheVersion _cacheVersion => Service<CacheVersion>();
        protected MenuCache _menuCache => Service<MenuCache>();
        protected MenuService _menuService => Service<MenuService>();
        protected FileService _file => Service<FileService>();
        protected Preference _preference => Service<Preference>();
        /// <summary>
        /// A new logger is made on each read, categorised by the runtime type of the derived
        /// controller.
        /// </summary>
        protected ILogger _logger => Service<ILoggerFactory>().CreateLogger(GetType());

        /// <summary>
        /// Translated text by key.
        /// </summary>
        protected ITranslationService Tt => _translate;

        /// <summary>
        /// The last PermissionAttribute in the endpoint metadata wins, so one on the action
        /// overrides one on the controller. For example, an action tagged "Menu" on UsersController
        /// is checked on page code "Menu", and an untagged one on "Users".
        /// </summary>
        protected PagePermission Permission => permission ??= _menuService.GetPermission(User,
            ControllerContext.ActionDescriptor.EndpointMetadata.OfType<PermissionAttribute>().LastOrDefault()?.ActionName
            ?? ControllerContext.ActionDescriptor.ControllerName);

        protected string Translate(string key) => _translate.Translate(key);

        /// <summary>
        /// GetRequiredService throws InvalidOperationException when T is not registered, and this
        /// works only while an HttpContext exists.
        /// </summary>
        private T Service<T>() => HttpContext.RequestServices.GetRequiredService<T>();
    }
}
