using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Evrerel.Api
{
    /// <summary>
    /// The current request's system catalog and language: the language from the request's
    /// Accept-Language header ("en-*" read as "en"), both defaulting to the "Preference" configuration section.
    /// </summary>
    public class Preference(IHttpContextAccessor accessor, IConfiguration configuration)
    {
        public string SystemCatalogId => configuration["Preference:SystemCatalogId"];

        public string Language
        {
            get
            {
                string header = accessor.HttpContext?.Request.Headers.AcceptLanguage;
                var language = header?.Split(',', ';')[0].Trim();
                if (language?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true) language = "en";
                return string.IsNullOrEmpty(language) ? configuration["Preference:Language"] : language;
            }
        }
    }
}
