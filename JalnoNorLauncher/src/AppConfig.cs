/// <summary>
/// Names for the application folder, its executable and the title shown in message boxes.
/// </summary>
public static class AppConfig
{
    public static string AppFolder  = "JalnoNor Data";
    public static string AppExe     = "JalnoNor.exe";
    public static string DisplayName = "JalnoNor";
}
