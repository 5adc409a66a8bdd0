using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;
using EvroRa.Services;
using Galrarel.Shared.Ocr;
using Galrarel.Shared.Services;
using SkiaSharp;
using Xunit;
using Rect = EvroRa.Services.NativeMethods.RECT;
using Pt = EvroRa.Services.NativeMethods.POINT;

namespace Galrarel.Tests;

public class CaptureTests
{
    [Fact]
    public void NormalizeDelayKeepsToTheBarChoices()
    {
        Assert.Equal(0, CaptureSettings.NormalizeDelay(-4));
        Assert.Equal(0, CaptureSettings.NormalizeDelay(0));
        Assert.Equal(3, CaptureSettings.NormalizeDelay(1));   // a delay never turns into none
        Assert.Equal(3, CaptureSettings.NormalizeDelay(4));   // a tie goes to the shorter
        Assert.Equal(5, CaptureSettings.NormalizeDelay(7));
        Assert.Equal(10, CaptureSettings.NormalizeDelay(99));
    }

    [Fact]
    public void HotkeyGesturesRoundTrip()
    {
        foreach (var (mods, vk) in new (uint, uint)[] { (6, 0x53), (0, 0x2C), (9, 0x71), (1, 0xBC), (2, 0x64) })
        {
            var gesture = HotkeyParser.Format(mods, vk);
            Assert.True(HotkeyParser.TryParse(gesture, out var m, out var v), gesture);
            Assert.Equal((mods, vk), (m, v));
        }
        Assert.Equal("Ctrl+Shift+S", HotkeyParser.Format(6, 0x53));
        Assert.Equal("", HotkeyParser.Format(2, 0x10));        // Shift alone is no main key
        Assert.Equal("", HotkeyParser.Format(0x10, 0x53));     // unknown modifier bit
        foreach (var vk in new uint[] { 0x09, 0x0D, 0x1B })      // Tab, Enter, Esc: HotkeyBox ignores them
            Assert.Equal("", HotkeyParser.Format(0, vk));
        Assert.True(HotkeyParser.TryParse(" ctrl + alt + f5 ", out var mm, out var vv));
        Assert.Equal((3u, 0x74u), (mm, vv));
        Assert.False(HotkeyParser.TryParse("Ctrl+", out _, out _));
        Assert.False(HotkeyParser.TryParse("Hyper+A", out _, out _));
        Assert.False(HotkeyParser.TryParse("", out _, out _));
    }

    // Two monitors side by side, the left one starting left of the primary: virtual origin (-100, 50).
    static readonly Pt Origin = new() { X = -100, Y = 50 };
    static readonly Rect Left = new() { Left = -100, Top = 50, Right = 0, Bottom = 130 };
    static readonly Rect Right = new() { Left = 0, Top = 50, Right = 160, Bottom = 150 };

    static SKBitmap VirtualScreen()
    {
        var bmp = new SKBitmap(new SKImageInfo(260, 100, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(SKColors.Blue);
        using var red = new SKPaint { Color = SKColors.Red };
        canvas.DrawRect(100, 0, 160, 100, red);
        return bmp;
    }

    [Fact]
    public void RectangleCropIsAnOwnCopyOfThePixels()
    {
        var screen = VirtualScreen();
        var crop = ScreenCapture.Crop(screen, Origin, new Rect { Left = -10, Top = 60, Right = 20, Bottom = 80 })!;
        screen.Dispose();
        Assert.Equal((30, 20), (crop.Width, crop.Height));
        Assert.Equal(SKColors.Blue, crop.GetPixel(9, 5));
        Assert.Equal(SKColors.Red, crop.GetPixel(10, 5));
        using var edge = VirtualScreen();
        // Cut at the frame's edge; nothing at all outside it.
        Assert.Equal(60, ScreenCapture.Crop(edge, Origin, new Rect { Left = 100, Top = 0, Right = 400, Bottom = 60 })!.Width);
        Assert.Null(ScreenCapture.Crop(edge, Origin, new Rect { Left = 500, Top = 500, Right = 600, Bottom = 600 }));
    }

    [Fact]
    public void FreeformCropIsTransparentOutsideTheLasso()
    {
        using var screen = VirtualScreen();
        var lasso = new List<Pt> { new() { X = 0, Y = 60 }, new() { X = 40, Y = 60 }, new() { X = 0, Y = 100 }, new() { X = 0, Y = 60 } };
        using var crop = ScreenCapture.CropFreeform(screen, Origin, lasso)!;
        Assert.Equal((41, 41), (crop.Width, crop.Height));
        Assert.Equal(SKColors.Red, crop.GetPixel(5, 5));
        Assert.Equal(0, crop.GetPixel(38, 38).Alpha);
        Assert.Null(ScreenCapture.CropFreeform(screen, Origin, lasso.Take(2).ToList()));
    }

    [Fact]
    public void FullscreenTargetPicksItsMonitor()
    {
        var monitors = new[] { Right, Left };
        var onLeft = new Pt { X = -50, Y = 70 };
        Assert.Null(ScreenCapture.FullscreenRect(FullscreenTarget.AllMonitors, 0, monitors, onLeft));
        Assert.Equal(Left, ScreenCapture.FullscreenRect(FullscreenTarget.CursorMonitor, 0, monitors, onLeft));
        Assert.Equal(Left, ScreenCapture.FullscreenRect(FullscreenTarget.SpecificMonitor, 1, monitors, new Pt { X = 5, Y = 70 }));
        // A pinned monitor that is gone falls back to the one under the cursor.
        Assert.Equal(Left, ScreenCapture.FullscreenRect(FullscreenTarget.SpecificMonitor, 5, monitors, onLeft));

        using var screen = VirtualScreen();
        using var shot = ScreenCapture.Crop(screen, Origin, Right)!;
        Assert.Equal((160, 100), (shot.Width, shot.Height));
        Assert.Equal(SKColors.Red, shot.GetPixel(0, 0));
    }

    [Fact]
    public void SaveFileNamesUniquelyAndWritesTheFormat()
    {
        var folder = Path.Combine(Path.GetTempPath(), "evrora-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var bmp = VirtualScreen();
            var first = ScreenCapture.SaveFile(bmp, folder, "jpg", 80, 80, 50)!;
            var second = ScreenCapture.SaveFile(bmp, folder, "jpg", 80, 80, 50)!;
            Assert.NotEqual(first, second);
            Assert.Matches(@"^EvroRa_\d{8}_\d{6}(_\d+)?\.jpg$", Path.GetFileName(second));
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(first)[..2]);
            var webp = File.ReadAllBytes(ScreenCapture.SaveFile(bmp, folder, "webp", 80, 80, 50)!);
            Assert.Equal("WEBP", Encoding.ASCII.GetString(webp, 8, 4));

            var temp = ScreenCapture.SaveTempPng(bmp, folder)!;
            Assert.Equal(folder, Path.GetDirectoryName(temp));
            Assert.Equal("PNG", Encoding.ASCII.GetString(File.ReadAllBytes(temp), 1, 3));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void TesseractProbesTheDisplayLanguage()
    {
        Assert.True(TesseractInstall.Probe(new CultureInfo("en-US")).Ready);
        Assert.Equal(("chi_tra", "zh-Hant"), TesseractInstall.TrainedDataFor(new CultureInfo("zh-TW")));
        Assert.Equal(("eng", "en"), TesseractInstall.TrainedDataFor(new CultureInfo("ru-RU")));
        var ja = TesseractInstall.Probe(new CultureInfo("ja-JP"));
        Assert.Equal(("jpn", TesseractAvailability.MissingLanguage), (ja.Language, ja.Availability));
    }

    [Fact]
    public async Task TesseractReadsWordsAndLines()
    {
        using var bmp = new SKBitmap(new SKImageInfo(520, 130, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bmp))
        using (var paint = new SKPaint { Color = SKColors.Black, TextSize = 30, IsAntialias = true, Typeface = SKTypeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf") })
        {
            canvas.Clear(SKColors.White);
            canvas.DrawText("Quick brown foxes", 20, 50, paint);
            canvas.DrawText("jump over lazy dogs", 20, 105, paint);
        }
        CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        var page = await TesseractInstall.RecognizeAsync(bmp);
        Assert.NotNull(page);
        Assert.Equal("Quick brown foxes\njump over lazy dogs", page!.Text);
        var fox = Assert.Single(page.Words, w => w.Text == "foxes");
        Assert.InRange(fox.Y, 20, 50);
        Assert.True(fox.X > 150 && fox.Width > 40);
    }

    [Fact]
    public void CatalogRowsHaveNineColumnsAndTheSamePlaceholders()
    {
        foreach (var (key, row) in CaptureLoc.Catalog)
        {
            Assert.True(row.Length == 9 && row.All(t => !string.IsNullOrWhiteSpace(t)), key);
            var english = Placeholders(row[0]);
            Assert.All(row, t => Assert.Equal(english, Placeholders(t)));
        }
    }

    [Fact]
    public void EveryKeyTheCaptureCodeAsksForIsInTheCatalog()
    {
        var src = Path.Combine(RepoRoot(), "002_EvroRa", "src");
        var outOfBuild = new[] { "ScrollCapture.cs", "ScrollCaptureHud.cs", "UiScroll.cs", "CaptureLoc.cs" };
        var keys = Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories)
            .Where(f => !outOfBuild.Contains(Path.GetFileName(f)))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), "\"((?:app|tray|bar|ocr|capture|settings|overlay|lang)\\.[A-Za-z.]+)\"").Select(m => m.Groups[1].Value))
            .Distinct()
            .ToList();
        Assert.Contains("bar.delaySecLong", keys);
        Assert.All(keys, k => Assert.True(CaptureLoc.Catalog.ContainsKey(k), k));
    }

    static string Placeholders(string text) =>
        string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).OrderBy(p => p));

    static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Galrarel.sln")))
            dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>Tests that change the process environment or hold the editor's pipe name; they run alone.</summary>
[Collection("Process state")]
public class CaptureEnvironmentTests
{
    [Fact]
    public void SettingsFileRoundTripsAndFallsBackToDefaults()
    {
        var home = Path.Combine(Path.GetTempPath(), "evrora-cfg-" + Guid.NewGuid().ToString("N"));
        var before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // AppData is this folder on Linux, once it exists.
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            var file = Path.Combine(home, "valtalia", "Galrarel", "capture-settings.json");
            var fresh = CaptureSettings.Load();
            Assert.True(fresh.OutputClipboard);
            Assert.Equal("png", fresh.SaveExtension);

            fresh.OcrAutoCopy = true;
            fresh.OcrRemoveLineBreaks = true;
            fresh.FullscreenTarget = FullscreenTarget.SpecificMonitor;
            fresh.RegionHotkey = "Ctrl+Shift+R";
            fresh.Save();
            var read = CaptureSettings.Load();
            Assert.Equal((FullscreenTarget.SpecificMonitor, "Ctrl+Shift+R"), (read.FullscreenTarget, read.RegionHotkey));
            // The shared OCR reads its two options from the same file.
            Assert.Equal(new OcrSettingsFile.Snapshot(true, true), OcrSettingsFile.Read());

            File.WriteAllText(file, "{ not json");
            Assert.Equal(FullscreenTarget.CursorMonitor, CaptureSettings.Load().FullscreenTarget);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before);
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public async Task OpenHandsTheCaptureLineToTheWaitingEditor()
    {
        using var server = new NamedPipeServerStream(EditorWarm.PipeName, PipeDirection.In, 1);
        var path = Path.Combine(Path.GetTempPath(), "Galrarel", "capture_1.png");
        EditorLauncher.Open(path, tempSource: true);
        await server.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var line = new StreamReader(server, Encoding.UTF8).ReadLine()!;
        Assert.True(EditorWarm.TryParse(line, out var got, out var asCapture));
        Assert.Equal((path, true), (got, asCapture));
    }

    [Fact]
    public void TesseractOffThePathIsNotInstalled()
    {
        var before = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", "");
        try
        {
            Assert.Equal(TesseractAvailability.NotInstalled, TesseractInstall.Probe(new CultureInfo("en-US")).Availability);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", before);
        }
    }
}
