namespace Evrerel.Translation
{
    /// <summary>
    /// Texts of the MultiLanguages table in the current request's language.
    /// </summary>
    public interface ITranslationService
    {
        /// <summary>
        /// The text of the code, or the code itself when it has none.
        /// </summary>
        string Translate(string key);

        string this[string key] { get; }

        /// <summary>
        /// The text of the code with {0}, {1}… filled from args.
        /// </summary>
        string TranslateFormat(string key, params object[] args);

        void ResetCache();
    }
}
