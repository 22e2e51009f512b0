/// <summary>
/// Release number, plus the repository and installer asset names for downloads.
/// </summary>
internal static class VersionInfo
{
    public const string Number = "0.1.2";
    public const string Repo = "AlveTix/Project-Gamma";
    public const string Asset = "Project-Gamma-Setup.exe";
}
