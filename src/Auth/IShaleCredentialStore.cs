namespace ShalePlugin.Auth
{
    /// <summary>
    /// Where a plugin session is kept between runs, with the developer-mode flag beside it.
    /// </summary>
    public interface IShaleCredentialStore
    {
        ShaleCredentials Load();

        void Save(ShaleCredentials credentials);

        void Clear();

        bool LoadDeveloperMode();

        void SaveDeveloperMode(bool developerMode);
    }
}
