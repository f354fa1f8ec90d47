namespace JalnoNor.Sdk
{
    /// <summary>
    /// Per-plugin persistent preferences. Keys are private to the plugin; a missing key
    /// returns the given fallback.
    /// </summary>
    public interface IPrefsService
    {
        string GetString(string key, string fallback);
        void SetString(string key, string value);
        int GetInt(string key, int fallback);
        void SetInt(string key, int value);
        float GetFloat(string key, float fallback);
        void SetFloat(string key, float value);
        bool HasKey(string key);
        void DeleteKey(string key);
    }
}
