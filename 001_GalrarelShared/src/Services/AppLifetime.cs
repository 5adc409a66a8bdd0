namespace Galrarel.Shared.Services;

/// <summary>
/// This build stops working after its last day, the date the "app.expired" text names.
/// </summary>
public static class AppLifetime
{
    static readonly DateTime LastDay = new(2026, 12, 31);

    public static bool IsExpired => IsExpiredOn(DateTime.Now);

    public static bool IsExpiredOn(DateTime localDate) => localDate.Date > LastDay;

    public static string ExpiredMessage => Loc.T("app.expired");
}
