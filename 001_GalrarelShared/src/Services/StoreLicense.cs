/*
 * Tracks whether the Store add-on is owned, using two int flags; SuppressesLimits is true while
 * either one is set. BeginQuery starts one background license query when the process runs
 * packaged. While that query is pending, limits are already suppressed, and afterward they stay
 * suppressed only if an active matching add-on was found. PurchaseAsync moves to the WPF UI
 * thread, gives the Store context a window handle, and sets the owned flag on a purchase that
 * succeeds or was made before. Unpackaged processes get an informational message instead.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Windows.Services.Store;

namespace Galrarel.Shared.Services;

/// <summary>
/// Microsoft Store purchase and add-on license checks. License query failures are silent so non-packaged
/// installs keep the trial behavior.
/// </summary>
public static class StoreLicense
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetCurrentPackageFullName(ref int packageFullNameLength, System.Text.StringBuilder? packageFullName);

    /// <summary>
    /// This is APPMODEL_ERROR_NO_PACKAGE. The call passes a zero-length buffer, so any other
    /// result, such as insufficient buffer, means the process has a package identity.
    /// </summary>
    const int AppModelErrorNoPackage = 15700;
    /// <summary>
    /// The flags are ints so Interlocked and Volatile can work on them; nonzero means set.
    /// </summary>
    static int _owned, _pending;

    public static bool IsPackaged
    {
        get
        {
            var length = 0;
            return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
        }
    }

    public static bool SuppressesLimits => Volatile.Read(ref _owned) != 0 || Volatile.Read(ref _pending) != 0;

    public static void BeginQuery()
    {
        // CompareExchange lets only the caller that turns _pending from 0 to 1 start a query.
        // Others return while a query is in flight.
        if (!IsPackaged || Interlocked.CompareExchange(ref _pending, 1, 0) != 0) return;
        _ = QueryAsync();
    }

    static async Task QueryAsync()
    {
        try
        {
            var license = await StoreContext.GetDefault().GetAppLicenseAsync();
            // Errors are swallowed and _pending is cleared in finally, so after a failed query
            // only _owned decides SuppressesLimits.
            if (OwnsAddOn(license)) Volatile.Write(ref _owned, 1);
        }
        catch { }
        finally { Volatile.Write(ref _pending, 0); }
    }

    public static async Task PurchaseAsync(Window? owner)
    {
        var dispatcher = System.Windows.Application.Current;
        if (dispatcher != null && !dispatcher.Dispatcher.CheckAccess())
        {
            // From another thread the work runs through the dispatcher, and Unwrap waits for the
            // whole inner purchase task, not just its start.
            await dispatcher.Dispatcher.InvokeAsync(() => PurchaseOnUiAsync(owner)).Task.Unwrap();
            return;
        }
        await PurchaseOnUiAsync(owner);
    }

    static async Task PurchaseOnUiAsync(Window? owner)
    {
        if (!IsPackaged)
        {
            AppMessage.Info(owner, Loc.T("trial.buyUnavailable"), "Galrarel");
            return;
        }

        // The Store API needs an owner HWND; without a window, a tiny invisible one stands in.
        var createdOwner = false;
        if (owner == null)
        {
            owner = new Window
            {
                Width = 1,
                Height = 1,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                ShowActivated = false,
                Opacity = 0,
            };
            owner.Show();
            createdOwner = true;
        }

        try
        {
            var handle = new WindowInteropHelper(owner).Handle;
            if (handle == IntPtr.Zero)
            {
                AppMessage.Info(owner, Loc.T("trial.buyUnavailable"), "Galrarel");
                return;
            }

            var context = StoreContext.GetDefault();
            WinRT.Interop.InitializeWithWindow.Initialize(context, handle);
            var result = await context.RequestPurchaseAsync("STORE_ADDON_ID");
            switch (result.Status)
            {
                case StorePurchaseStatus.Succeeded:
                case StorePurchaseStatus.AlreadyPurchased:
                    Volatile.Write(ref _owned, 1);
                    break;
                case StorePurchaseStatus.NotPurchased:
                    break;
                default:
                    AppMessage.Info(createdOwner ? null : owner, Loc.T("trial.buyFailed"), "Galrarel");
                    break;
            }
        }
        catch
        {
            AppMessage.Info(createdOwner ? null : owner, Loc.T("trial.buyFailed"), "Galrarel");
        }
        finally
        {
            if (createdOwner)
                owner.Close();
        }
    }

    static bool OwnsAddOn(StoreAppLicense license)
    {
        // Inactive add-ons are skipped. An active one matches by its key, its SKU store ID or its
        // in-app offer token.
        foreach (var pair in license.AddOnLicenses)
        {
            var addOn = pair.Value;
            if (!addOn.IsActive) continue;
            if (pair.Key == "STORE_ADDON_ID" || addOn.SkuStoreId == "STORE_ADDON_ID") return true;
            if (string.Equals(addOn.InAppOfferToken, "galrarel_pro_feature", StringComparison.Ordinal)) return true;
        }
        return false;
    }

    [ComImport, Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IInitializeWithWindow
    {
        void Initialize(IntPtr hwnd);
    }
}
