using System.Collections.Concurrent;

namespace Evrerel.Translation
{
    /// <summary>
    /// The texts of each language, code to text, as last read from MultiLanguages.
    /// </summary>
    public class LanguageCache
    {
        private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> languages = new();

        public IReadOnlyDictionary<string, string> GetOrAdd(string language, Func<string, IReadOnlyDictionary<string, string>> load) => languages.GetOrAdd(language, load);

        public void Reset() => languages.Clear();
    }
}
