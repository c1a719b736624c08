/*
 * Plain data types for launcher settings and saved accounts, news and realm-status payloads, and
 * update progress and prepared-update descriptions. Most members are settable properties with
 * non-null defaults, so an object missing a field still holds an empty string, a default value or
 * an empty list. The few computed properties derive lookup or display values from those fields.
 */
namespace ObleLor.Launcher.Models;

public sealed class LauncherSettings
{
    public string GamePath { get; set; } = "";
    public string ReleaseUrl { get; set; } = "https://game-portal.example/launcher/launcher.json";
    public string LauncherUpdateUrl { get; set; } = "https://game-portal.example/launcher/launcher-update.json";
    public string NewsUrl { get; set; } = "https://game-portal.example/api/launcher_news.php";
    public string RealmStatusUrl { get; set; } = "https://game-portal.example/api/realm_status.php";
    public string WebsiteUrl { get; set; } = "https://game-portal.example/";
    public string Realmlist { get; set; } = "203.0.113.10";
    public string InstalledReleaseId { get; set; } = "";
    public DateTimeOffset? InstalledReleasePublishedAt { get; set; }
    public bool InstallationPending { get; set; }
    public bool SeedingEnabled { get; set; } = true;
    public bool GraphicsModsEnabled { get; set; } = true;
    public bool MinimizeToTrayOnClose { get; set; } = true;
}

public sealed class AccountVault
{
    public string SelectedAccountId { get; set; } = "";
    public List<LauncherAccount> Accounts { get; set; } = [];

    /// <summary>
    /// Compares Ids exactly and yields null when no account matches; if Ids repeat, the first match
    /// in list order wins.
    /// </summary>
    public LauncherAccount? SelectedAccount =>
        Accounts.FirstOrDefault(account => account.Id == SelectedAccountId);
}

public sealed class LauncherAccount
{
    public string Id { get; set; } = "";
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
    public string DisplayName => Login;
}

public sealed class LauncherNewsResponse
{
    public List<LauncherNewsItem> Items { get; set; } = [];
}

public sealed class LauncherNewsItem
{
    public int Id { get; set; }
    public string Type { get; set; } = "news";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string PublishedAt { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>
    /// A PublishedAt value that parses is converted to local time and shown as day.month.year; text
    /// that does not parse is returned unchanged.
    /// </summary>
    public string DisplayDate =>
        DateTimeOffset.TryParse(PublishedAt, out var parsed)
            ? parsed.ToLocalTime().ToString("dd.MM.yyyy")
            : PublishedAt;
}

public sealed class RealmStatusResponse
{
    public int Weekly { get; set; }
    public List<RealmStatusItem> Realms { get; set; } = [];
}

public sealed class RealmStatusItem
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "PvP";
    public string State { get; set; } = "offline";
    /// <summary>
    /// Nullable, so a missing player count stays distinct from a real count of zero.
    /// </summary>
    public int? OnlineNow { get; set; }
}

public sealed record UpdateProgress(
    string Stage,
    string CurrentFile,
    long CompletedBytes,
    long TotalBytes,
    double BytesPerSecond,
    int Peers = 0)
{
    /// <summary>
    /// TotalBytes of zero or less gives 0 instead of dividing by zero; 50 of 200 bytes gives 25,
    /// and CompletedBytes above TotalBytes is capped at 100.
    /// </summary>
    public double Percent => TotalBytes > 0
        ? Math.Clamp((double)CompletedBytes / TotalBytes * 100.0, 0, 100)
        : 0;
}

public sealed record PreparedLauncherUpdate(
    string SourcePath,
    string TargetPath,
    string UpdaterPath,
    string Sha256,
    string Version);

public sealed record LauncherUpdateProgress(long CompletedBytes, long TotalBytes)
{
    /// <summary>
    /// Multiplying by 100.0 first makes the arithmetic double, so large byte counts cannot overflow
    /// long before the division.
    /// </summary>
    public double Percent => TotalBytes > 0
        ? Math.Clamp(CompletedBytes * 100.0 / TotalBytes, 0, 100)
        : 0;
}
