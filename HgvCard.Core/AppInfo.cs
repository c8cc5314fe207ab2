namespace HgvCard.Core;

public static class AppInfo
{
    /// <summary>The program's version as major.minor.patch, from the assembly version the build sets.</summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version.ToString(3);
}
