/*
 * Looks texts up in a per-language dictionary that LanguageCache fills once from MultiLanguages
 * and keeps until ResetCache clears it.
 */
using Evrerel.Api;

namespace Evrerel.Translation
{
    public class TranslationService(ISystemDbStore db, Preference preference, LanguageCache cache) : ITranslationService
    {
        public string Translate(string key)
        {
            // A null Language is cached under the empty string. TryAdd keeps the first row
            // returned for a duplicated code.
            var texts = cache.GetOrAdd(preference.Language ?? "", language =>
            {
                var rows = db.MultiLanguages.Where(f => f.Language == language).Select(s => new { s.Code, s.Value }).ToList();
                var loaded = new Dictionary<string, string>();
                foreach (var row in rows.Where(r => r.Code != null))
                {
                    loaded.TryAdd(row.Code, row.Value);
                }
                return loaded;
            });
            return key != null && texts.TryGetValue(key, out var text) ? text : key;
        }

        public string this[string key] => Translate(key);

        /// <summary>
        /// A text without placeholders comes back unchanged, and one with more placeholders than
        /// args throws FormatException.
        /// </summary>
        public string TranslateFormat(string key, params object[] args) => string.Format(Translate(key), args);

        public void ResetCache() => cache.Reset();
    }
}
