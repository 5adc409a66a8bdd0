/*
 * Exercises the editor's file, settings, palette and catalog code against real files in temporary
 * folders. EditorFileTests round-trips a two-colour bitmap through each save format and the
 * project PNG, and checks refused formats and the capture handoff folder. Each instance owns one
 * temporary folder, which Dispose removes. EditorSettingsTests points the config home variable at
 * a throwaway folder so AppSettings reads and writes there, then restores it. It runs in the
 * serialised collection because that variable is process-wide. The catalog tests scan source files
 * under the solution root for key-shaped literals and require each one to be in EditorLoc.Catalog.
 */
using System.Text.RegularExpressions;
using ImageMagick;
using SkiaSharp;
using WelneRix.Models;
using WelneRix.Services;
using Xunit;

namespace Galrarel.Tests;

// The editor's files: ImageIO, ProjectPng and CaptureHandoff on disk.
public class EditorFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, and the random
    /// suffix keeps parallel runs apart.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("welnerix-").FullName;

    /// <summary>
    /// The delete is recursive because tests leave written files in the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    // Left half red, right half blue, opaque.
    private static SKBitmap TwoColour()
    {
        // The image is 16×8 and its halves meet at x = 8; callers sample a few pixels away from
        // that edge, where lossy codecs blur.
        var bmp = new SKBitmap(new SKImageInfo(16, 8, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 16; x++)
                bmp.SetPixel(x, y, x < 8 ? new SKColor(220, 20, 30) : new SKColor(20, 40, 210));
        return bmp;
    }

    private static void AssertNear(SKColor want, SKColor got, int tolerance)
    {
        // Each channel is compared as a signed difference, so a tolerance of 24 accepts want ± 24;
        // alpha must come back exactly opaque in every case.
        Assert.InRange(got.Red - want.Red, -tolerance, tolerance);
        Assert.InRange(got.Green - want.Green, -tolerance, tolerance);
        Assert.InRange(got.Blue - want.Blue, -tolerance, tolerance);
        Assert.Equal(255, got.Alpha);
    }

    /// <summary>
    /// The tolerance is 0 for the lossless formats and 24 for the lossy ones.
    /// </summary>
    [Theory]
    [InlineData(".png", 0)]
    [InlineData(".jpg", 24)]
    [InlineData(".webp", 24)]
    [InlineData(".avif", 24)]
    [InlineData(".bmp", 0)]
    public void SaveFileThenLoadFileKeepsThePicture(string ext, int tolerance)
    {
        string path = Path.Combine(_dir, "pic" + ext);
        // The source is disposed before LoadFile runs, so the check reads back only what reached
        // the file.
        using (var src = TwoColour()) ImageIO.SaveFile(path, src, 90, 80, 80);

        using var back = ImageIO.LoadFile(path);
        Assert.NotNull(back);
        Assert.Equal((16, 8), (back.Width, back.Height));
        // x = 2 and x = 13 are at least five pixels from the colour boundary at x = 8.
        AssertNear(new SKColor(220, 20, 30), back.GetPixel(2, 4), tolerance);
        AssertNear(new SKColor(20, 40, 210), back.GetPixel(13, 4), tolerance);
    }

    [Fact]
    public void GalrarelPngKeepsItsObjectsAndStaysAPlainPng()
    {
        string path = Path.Combine(_dir, "project.png");
        // NextNumber is set to 4 so the round trip can show that it comes back from the file.
        var doc = new EditorDocument { Image = new SKBitmap(new SKImageInfo(60, 40, SKColorType.Bgra8888, SKAlphaType.Unpremul)), NextNumber = 4 };
        doc.Image.Erase(SKColors.White);
        doc.Objects.Add(new Annotation { Kind = AnnoKind.Rect, Bounds = new SKRect(10, 10, 50, 30), Stroke = new SKColor(232, 17, 35), StrokeWidth = 4 });
        ProjectPng.Write(path, doc);

        Assert.True(ProjectPng.TryRead(path, out var loaded));
        var o = Assert.Single(loaded!.Objects);
        Assert.Equal((AnnoKind.Rect, new SKRect(10, 10, 50, 30)), (o.Kind, o.Bounds));
        Assert.Equal(4, loaded.NextNumber);
        // (10, 10) is a corner of the rectangle yet stays white, so the stored base image is the
        // unflattened one and the rectangle returns only as an object.
        AssertNear(SKColors.White, loaded.Image.GetPixel(10, 10), 0);

        // Any PNG reader sees the flattened picture, the rectangle drawn in.
        using var flat = SKBitmap.Decode(path);
        // (10, 20) lies on the rectangle's left edge, where the stroke is drawn; (30, 20) is
        // inside it and stays white because only the outline is painted.
        AssertNear(new SKColor(232, 17, 35), flat.GetPixel(10, 20), 0);
        AssertNear(SKColors.White, flat.GetPixel(30, 20), 0);
        // A path that does not exist makes TryRead return false rather than throw.
        Assert.False(ProjectPng.TryRead(Path.Combine(_dir, "none.png"), out _));
    }

    [Fact]
    public void SaveFileRefusesIcoGifAndAnimatedWebp()
    {
        using var bmp = TwoColour();
        Assert.Throws<InvalidOperationException>(() => ImageIO.SaveFile(Path.Combine(_dir, "a.ico"), bmp, 90, 80, 80));
        Assert.Throws<InvalidOperationException>(() => ImageIO.SaveFile(Path.Combine(_dir, "a.gif"), bmp, 90, 80, 80));

        string anim = Path.Combine(_dir, "anim.webp");
        // Magick.NET writes a two-frame WebP, which the editor must treat as a container it may
        // not overwrite.
        using (var frames = new MagickImageCollection())
        {
            frames.Add(new MagickImage(MagickColors.Red, 8, 8));
            frames.Add(new MagickImage(MagickColors.Blue, 8, 8));
            frames.Write(anim, MagickFormat.WebP);
        }
        Assert.True(ImageIO.IsReadOnlyContainerPath(anim));
        Assert.Throws<InvalidOperationException>(() => ImageIO.SaveFile(anim, bmp, 90, 80, 80));
        // A still WebP at a new path is written.
        ImageIO.SaveFile(Path.Combine(_dir, "still.webp"), bmp, 90, 80, 80);
    }

    [Fact]
    public void CaptureInTempGalrarelIsReadAsAHandoff()
    {
        // The handoff folder under the system temp path is shared with other runs, so the name
        // carries a fresh GUID and the finally block deletes only that file.
        string folder = Path.Combine(Path.GetTempPath(), "Galrarel");
        Directory.CreateDirectory(folder);
        string capture = Path.Combine(folder, $"test-{Guid.NewGuid():N}.png");
        try
        {
            using (var bmp = TwoColour())
                ImageIO.SaveFile(capture, bmp, 90, 80, 80);
            Assert.True(CaptureHandoff.IsPath(capture));
            // A file in the editor-return subfolder, or anywhere outside the handoff folder, does
            // not count as a capture.
            Assert.False(CaptureHandoff.IsPath(Path.Combine(folder, "editor-return", "x.png")));
            Assert.False(CaptureHandoff.IsPath(Path.Combine(_dir, "x.png")));

            using var loaded = ImageIO.LoadFile(capture);
            AssertNear(new SKColor(20, 40, 210), loaded!.GetPixel(15, 7), 0);
            Assert.Null(CaptureHandoff.Read(Path.Combine(folder, "missing.png")));
        }
        finally { File.Delete(capture); }
    }
}

// Settings, palette and the catalog. The settings test points %AppData% (XDG_CONFIG_HOME on Linux)
// at a temporary folder, so it runs in the "Process state" collection.
[Collection("Process state")]
public class EditorSettingsTests
{
    [Fact]
    public void SettingsSurviveSaveAndFallBackToDefaults()
    {
        string home = Directory.CreateTempSubdirectory("welnerix-cfg-").FullName;
        string? before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The old value is saved first and put back in finally; setting it back to null removes
        // the variable again.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            // FilePath must resolve under the redirected home, otherwise Save would write to the
            // real settings file.
            Assert.StartsWith(home, AppSettings.FilePath);
            var fresh = AppSettings.Load();
            // With no settings file, Load returns the defaults: .png, qualities 90, 80 and 80, and
            // an empty language.
            Assert.Equal((".png", 90, 80, 80, ""), (fresh.DefaultSaveExtension, fresh.JpegQuality, fresh.WebpQuality, fresh.AvifQuality, fresh.Language));

            fresh.Theme = ThemeMode.Dark;
            fresh.Language = "zh-TW";
            fresh.DefaultSaveExtension = ".vpng";
            fresh.AvifQuality = 55;
            fresh.RecentFiles.Add("/p/a.png");
            fresh.MarginFill = 0x80FF0000;
            fresh.Save();
            var back = AppSettings.Load();
            Assert.Equal((ThemeMode.Dark, "zh-TW", ".vpng", 55, 0x80FF0000u), (back.Theme, back.Language, back.DefaultSaveExtension, back.AvifQuality, back.MarginFill));
            Assert.Equal(["/p/a.png"], back.RecentFiles);
            Assert.True(back.IsDark());

            // Broken JSON must not throw: Load falls back to the defaults.
            File.WriteAllText(AppSettings.FilePath, "{ not json");
            Assert.Equal(".png", AppSettings.Load().DefaultSaveExtension);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before);
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public void RecentFilesPutTheNewestFirstOnceAndKeepTen()
    {
        var s = new AppSettings();
        // Twelve adds leave /p/11 down to /p/2, ten entries with the newest first. Adding /P/5.PNG
        // matches /p/5.png regardless of case, so the old entry goes and the new spelling takes
        // the front. The count stays ten, led by /P/5.PNG, /p/11.png and /p/10.png.
        for (int i = 0; i < 12; i++) s.AddRecent($"/p/{i}.png");
        s.AddRecent("/P/5.PNG");
        Assert.Equal(10, s.RecentFiles.Count);
        Assert.Equal(["/P/5.PNG", "/p/11.png", "/p/10.png"], s.RecentFiles.Take(3));
        Assert.Single(s.RecentFiles, p => p.Equals("/p/5.png", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void PaletteColoursTurnTranslucentAndBackAndAreNamed()
    {
        Assert.Equal(13, AppPalette.Entries.Length);
        foreach (var (key, colour, translucentKey) in AppPalette.Entries)
        {
            Assert.Equal(255, colour.Alpha);
            // ApplyAlpha with true makes an opaque entry translucent but keeps its RGB; with false
            // it turns the colour opaque again.
            var see = AppPalette.ApplyAlpha(colour, true);
            Assert.True(AppPalette.IsTranslucent(see));
            Assert.True(AppPalette.SameRgb(colour, see));
            Assert.False(AppPalette.IsTranslucent(AppPalette.ApplyAlpha(see, false)));
            Assert.Contains(key, EditorLoc.Catalog.Keys);
            if (translucentKey != null) Assert.Contains(translucentKey, EditorLoc.Catalog.Keys);
        }
        // A difference of one step in blue is enough to make SameRgb false.
        Assert.False(AppPalette.SameRgb(new SKColor(1, 2, 3), new SKColor(1, 2, 4)));
    }

    [Fact]
    public void CatalogRowsHaveNineColumnsWithTheSamePlaceholders()
    {
        foreach (var (key, row) in EditorLoc.Catalog)
        {
            Assert.True(row.Length == 9, key);
            // Placeholders are sorted before comparing, so a translation may reorder them but must
            // use the same set; "{0} of {1}" and "{1} 中 {0}" both give [{0}, {1}].
            var english = Regex.Matches(row[0], @"\{\d+\}").Select(m => m.Value).Order();
            foreach (string text in row)
            {
                Assert.False(string.IsNullOrWhiteSpace(text), key);
                Assert.True(english.SequenceEqual(Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Order()), key);
            }
        }
    }

    // Every key-shaped literal in the editor's and the library's code, whose first part names a
    // catalog group, is in the catalog.
    [Fact]
    public void CatalogHoldsEveryKeyTheCodeAsksFor()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Galrarel.sln"))) root = Path.GetDirectoryName(root)!;
        // A group is the part of a key before its first dot; the key trial.buy gives the group
        // trial.
        var groups = EditorLoc.Catalog.Keys.Select(k => k[..k.IndexOf('.')]).ToHashSet();
        // The pattern matches a quoted lowercase word followed by dot-separated alphanumeric
        // parts. Only literals whose first part names a group count, and EditorLoc.cs is skipped
        // because it defines the catalog itself.
        var asked = new[] { "003_WelneRix/src", "001_GalrarelShared/src" }
            .SelectMany(d => Directory.EnumerateFiles(Path.Combine(root, d), "*.cs", SearchOption.AllDirectories))
            .Where(f => Path.GetFileName(f) != "EditorLoc.cs")
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), "\"([a-z]+)((?:\\.[A-Za-z0-9]+)+)\""))
            .Where(m => groups.Contains(m.Groups[1].Value))
            .Select(m => m.Groups[1].Value + m.Groups[2].Value)
            .ToHashSet();
        // trial.buy must be found, which shows the scan really read the sources instead of passing
        // on an empty set.
        Assert.Contains("trial.buy", asked);
        var missing = asked.Where(k => !EditorLoc.Catalog.ContainsKey(k)).ToList();
        Assert.Empty(missing);
    }
}
