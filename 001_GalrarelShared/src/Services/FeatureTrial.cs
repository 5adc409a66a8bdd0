/*
 * Keeps a time-limited trial in the per-user registry and decides when paid features are limited.
 * Prepare runs the command-line switches that reset, expire, unlock or lock the trial, then stores
 * today's date as the first launch if no stamp exists yet. IsLimited adds 15 days to that stamp
 * and compares it with today, unless an unlock value exists or StoreLicense reports the add-on
 * owned or a query pending. The extension checks name the paid formats, and the Explain methods
 * offer a purchase through StoreLicense.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Galrarel.Shared.Services;

public static class FeatureTrial
{
    /// <summary>
    /// Per-user registry key holding the first-launch stamp and the unlock flag.
    /// </summary>
    const string SubKey = @"Software\Classes\CLSID\{A7E2C4B1-9D58-4F06-B3A2-6C91E04D7F18}";
    const string Stamp = "s", Unlock = "su";
    /// <summary>
    /// Stored values are XORed with Mask. Obscure both encodes and decodes, because XOR with the
    /// same mask undoes itself.
    /// </summary>
    const uint Mask = 0x6C91E4A5;
    const int Days = 15;

    public static void Prepare(string[] args)
    {
        var expire = Has(args, "--msstore-expire-trial");
        var reset = Has(args, "--msstore-reset-trial");
        var unlock = Has(args, "--msstore-unlock");
        var locked = Has(args, "--msstore-lock");
        // Reset runs before expire, so with both switches the expired stamp wins. Either way,
        // RecordFirstLaunchIfNeeded won't overwrite a stamp that is present.
        if (reset) Delete(Stamp);
        // The stamp is set exactly Days ago. The stamp plus 15 days then equals today, so
        // IsLimited becomes true at once.
        if (expire) Write(Stamp, UnixOf(DateTime.Today.AddDays(-Days)));
        if (unlock) Write(Unlock, 1);
        if (locked) Delete(Unlock);
        RecordFirstLaunchIfNeeded();
    }

    /// <summary>True once the 15-day window has passed and no lifetime or store unlock exists.</summary>
    public static bool IsLimited
    {
        get
        {
            // Unlock only has to exist; its stored value is never read.
            if (HasValue(Unlock) || StoreLicense.SuppressesLimits) return false;
            // With no readable stamp, features are not limited.
            if (!TryReadStamp(out var first)) return false;
            return DateTime.Today >= first.Date.AddDays(Days);
        }
    }

    public static bool IsPaidSaveExtension(string extension)
    {
        var e = (extension ?? "").Trim();
        // Both "webp" and ".webp" match. Null or blank input becomes "" and returns false.
        if (e.Length > 0 && e[0] != '.') e = "." + e;
        return e.Equals(".webp", StringComparison.OrdinalIgnoreCase)
            || e.Equals(".avif", StringComparison.OrdinalIgnoreCase)
            || e.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsPaidOpenPath(string path)
    {
        var ext = Path.GetExtension(path ?? "");
        return ext.Equals(".ico", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
    }

    static DateTime _shownUtc = DateTime.MinValue;
    public static void Explain(Window owner) => AskPurchase(owner, "trial.buy");

    public static void ExplainSavePng(Window owner) => AskPurchase(owner, "trial.savePng");

    static void AskPurchase(Window owner, string key)
    {
        var now = DateTime.UtcNow;
        // A request within 1.5 s of the last prompt is ignored, so quick repeats don't stack
        // dialogs. The purchase task below is not awaited.
        if ((now - _shownUtc).TotalSeconds < 1.5) return;
        _shownUtc = now;
        if (AppMessage.YesNo(owner, Loc.T(key), "Galrarel") != MessageBoxResult.Yes) return;
        _ = StoreLicense.PurchaseAsync(owner);
    }

    static void RecordFirstLaunchIfNeeded()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(SubKey);
            if (key == null || key.GetValue(Stamp) != null) return;
            key.SetValue(Stamp, Obscure(UnixOf(DateTime.Today)), RegistryValueKind.DWord);
        }
        catch { }
    }

    static bool TryReadStamp(out DateTime localDate)
    {
        localDate = default;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(SubKey);
            // Only a DWORD value, read back as an int, counts as a stamp; any other kind returns
            // false.
            if (key?.GetValue(Stamp) is not int seal) return false;
            var at = Obscure(seal);
            // A decoded value of zero or less counts as no stamp.
            if (at <= 0) return false;
            localDate = DateTimeOffset.FromUnixTimeSeconds(at).LocalDateTime.Date;
            return true;
        }
        catch { return false; }
    }

    static bool HasValue(string name)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(SubKey);
            return key?.GetValue(name) != null;
        }
        catch { return false; }
    }

    static void Write(string name, int plain)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(SubKey);
            key?.SetValue(name, Obscure(plain), RegistryValueKind.DWord);
        }
        catch { }
    }

    static void Delete(string name)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(SubKey);
            key?.DeleteValue(name, false);
        }
        catch { }
    }

    /// <summary>
    /// Turns the local date's midnight into Unix seconds, cast to int.
    /// </summary>
    static int UnixOf(DateTime localDate)
        => (int)new DateTimeOffset(DateTime.SpecifyKind(localDate.Date, DateTimeKind.Local)).ToUnixTimeSeconds();

    static int Obscure(int value)
        => unchecked(value ^ (int)Mask);

    static bool Has(string[] args, string token)
        => args.Any(a => string.Equals(a, token, StringComparison.OrdinalIgnoreCase));
}
