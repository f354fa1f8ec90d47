namespace JalnoNor.Sdk
{
    public static class SdkVersion
    {
        /// <summary>
        /// Plugins must report this exact value from IJalnoNorPlugin.ApiVersion.
        /// </summary>
        public const int ApiVersion = 1;
        public const string DisplayVersion = "1.0";
    }
}
