/*
 * Shares a document image through the Windows share sheet from a WPF window. WriteTempPng writes
 * the flattened image to a temp folder. ShareFile gets a DataTransferManager for the window's
 * handle through a COM interop interface, records the path and subscribes OnDataRequested, then
 * opens the sheet. When the system asks for data, the handler reads that recorded path and hands
 * the file over as a storage item. The path and manager are static, so the latest ShareFile call
 * decides what is shared.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Galrarel.Shared.Services;
using SkiaSharp;
using WelneRix.Models;
using Windows.ApplicationModel.DataTransfer;
using WinRT;

namespace WelneRix.Services;

/// <summary>Opens Windows' own share dialog for the given window.</summary>
public static class ShareUI
{
    /// <summary>
    /// The member order must match the COM vtable. Reordering these declarations would call the
    /// wrong slot.
    /// </summary>
    [ComImport]
    [Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDataTransferManagerInterop
    {
        nint GetForWindow([In] nint appWindow, [In] ref Guid riid);
        void ShowShareUIForWindow(nint appWindow);
    }

    private static readonly Guid DtmIid = new(0xa5caee9b, 0x8708, 0x49d1, 0x8d, 0x36, 0x67, 0xd2, 0x5a, 0x8d, 0xa0, 0x0c);

    /// <summary>
    /// Shared between ShareFile and OnDataRequested. A later share replaces both.
    /// </summary>
    private static DataTransferManager? _dtm;
    private static string? _pendingPath;

    public static bool ShareDocument(Window owner, EditorDocument doc, string suggestedName)
    {
        // A missing image, or any failure writing or sharing, is reported as false rather than
        // thrown.
        if (doc.Image == null) return false;
        try
        {
            return ShareFile(owner, WriteTempPng(doc, suggestedName));
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>The flattened document as a PNG in %TEMP%\GalrarelShare, named after
    /// <paramref name="suggestedName"/>; the file that sharing and dragging out hand on.</summary>
    public static string WriteTempPng(EditorDocument doc, string suggestedName)
    {
        using var flat = ImageIO.Flatten(doc);
        var dir = Path.Combine(Path.GetTempPath(), "GalrarelShare");
        Directory.CreateDirectory(dir);
        // Any extension is dropped, then invalid characters become underscores. For example,
        // "a:b.jpg" gives "a_b.png". The same name overwrites the earlier temp file.
        var safe = string.IsNullOrWhiteSpace(suggestedName) ? "Galrarel" : Path.GetFileNameWithoutExtension(suggestedName);
        foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
        if (string.IsNullOrWhiteSpace(safe)) safe = "Galrarel";
        var path = Path.Combine(dir, safe + ".png");
        ImageIO.SaveFile(path, flat, 90, 80, 80);
        return path;
    }

    /// <summary>Shares an existing file as it is.</summary>
    public static bool ShareFile(Window owner, string? filePath)
    {
        if (owner == null || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return false;
        try
        {
            // EnsureHandle creates the window handle if the window has not been shown yet.
            var hwnd = new WindowInteropHelper(owner).EnsureHandle();
            if (hwnd == nint.Zero) return false;

            var interop = DataTransferManager.As<IDataTransferManagerInterop>();
            var iid = DtmIid;
            var abi = interop.GetForWindow(hwnd, ref iid);
            var manager = MarshalInterface<DataTransferManager>.FromAbi(abi);

            // Detaching from the previous manager keeps the handler from being attached twice.
            if (_dtm != null) _dtm.DataRequested -= OnDataRequested;
            _pendingPath = filePath;
            _dtm = manager;
            _dtm.DataRequested += OnDataRequested;

            interop.ShowShareUIForWindow(hwnd);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The deferral keeps the request open across the await. It is completed in every path,
    /// including failures.
    /// </summary>
    private static async void OnDataRequested(DataTransferManager sender, DataRequestedEventArgs args)
    {
        var deferral = args.Request.GetDeferral();
        try
        {
            var path = _pendingPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                args.Request.FailWithDisplayText(Loc.T("msg.shareEmpty"));
                return;
            }
            args.Request.Data.Properties.Title = "Galrarel";
            args.Request.Data.Properties.Description = "Annotated image";
            args.Request.Data.RequestedOperation = DataPackageOperation.Copy;

            var item = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            args.Request.Data.SetStorageItems(new[] { item });
        }
        catch (Exception)
        {
            // Wrapped so that a failure to report the error cannot escape this async void handler.
            try { args.Request.FailWithDisplayText(Loc.T("msg.shareFail")); } catch { }
        }
        finally
        {
            deferral.Complete();
        }
    }
}
