/*
 * Checks shared library code: catalog lookup and language choice, the lifetime cutoff, image
 * export and AVIF decoding, overwriting files, the editor hand-off line and its mutex, OCR text
 * joining, and the OCR tie-break between scripts. LocTests installs a small catalog of its own and
 * switches Loc's process-wide current language. It therefore runs in the serialised Process state
 * collection defined here and sets English back at the end. The export tests write uniquely named
 * files in the system temp folder and delete them in finally blocks.
 */
using System.Globalization;
using System.IO;
using Galrarel.Shared.Ocr;
using Galrarel.Shared.Services;
using SkiaSharp;
using Xunit;

namespace Galrarel.Tests;

/// <summary>
/// Tests that change process-wide state (the UI language, environment variables, the editor's pipe
/// name) run in this collection, one at a time and apart from all others.
/// </summary>
[CollectionDefinition("Process state", DisableParallelization = true)]
public class ProcessStateCollection { }

[Collection("Process state")]
public class LocTests
{
    [Fact]
    public void TextFallsBackToEnglishAndMissingKeysReturnThemselves()
    {
        // The lookups below show the column order: English first, Japanese second. Key a has an
        // empty third column, and key f has only two columns.
        Loc.UseCatalog(new()
        {
            ["a"] = new[] { "A", "あ", "" },
            ["f"] = new[] { "{0} of {1}", "{1} 中 {0}" },
        });
        // Apply ignores case, so JA selects Japanese.
        Loc.Apply("JA");
        Assert.Equal(UiLanguage.Ja, Loc.Current);
        Assert.Equal("あ", Loc.T("a"));
        // The Japanese pattern puts argument 1 first, so Tf("f", 1, 2) gives "2 中 1".
        Assert.Equal("2 中 1", Loc.Tf("f", 1, 2));
        Loc.Apply("ko");
        Assert.Equal("A", Loc.T("a"));          // empty column
        Loc.Apply("es");
        Assert.Equal("A", Loc.T("a"));          // short row
        // An unknown key comes back as itself, and the empty key comes back empty.
        Assert.Equal("nope", Loc.T("nope"));
        Assert.Equal("", Loc.T(""));
        // English is restored so the next test in the collection starts from it.
        Loc.Apply("en");
    }

    /// <summary>
    /// A recognised code wins over the display culture, case ignored: zh gives Simplified, ZH-tw
    /// Traditional. An empty, null or unknown code falls back to the culture, where zh-TW and
    /// zh-Hant-HK give Traditional, zh-CN Simplified, it-IT Italian, and pt-BR English.
    /// </summary>
    [Theory]
    [InlineData("zh", "fr-FR", UiLanguage.ZhHans)]
    [InlineData("ZH-tw", "fr-FR", UiLanguage.ZhHant)]
    [InlineData("de", "ja-JP", UiLanguage.De)]
    [InlineData("", "zh-TW", UiLanguage.ZhHant)]
    [InlineData(null, "zh-Hant-HK", UiLanguage.ZhHant)]
    [InlineData("xx", "zh-CN", UiLanguage.ZhHans)]
    [InlineData("", "it-IT", UiLanguage.It)]
    [InlineData("", "pt-BR", UiLanguage.En)]
    public void CodesAndDisplayLanguage(string? code, string ui, UiLanguage expected)
        => Assert.Equal(expected, Loc.Resolve(code, new CultureInfo(ui)));
}

public class SharedTests
{
    [Fact]
    public void ExpiresAfterTheLastDay()
    {
        // One minute before the cutoff is still valid, and the first moment of the next day is
        // expired.
        Assert.False(AppLifetime.IsExpiredOn(new DateTime(2026, 12, 31, 23, 59, 0)));
        Assert.True(AppLifetime.IsExpiredOn(new DateTime(2027, 1, 1)));
    }

    static SKBitmap Made()
    {
        // Left half opaque red, right half fully transparent.
        var bmp = new SKBitmap(new SKImageInfo(40, 20, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        for (int y = 0; y < 20; y++)
            for (int x = 0; x < 40; x++)
                bmp.SetPixel(x, y, x < 20 ? new SKColor(255, 0, 0) : SKColors.Transparent);
        return bmp;
    }

    /// <summary>
    /// flattened marks the formats whose transparent half must read back white; for the others,
    /// that half's alpha must stay within the tolerance.
    /// </summary>
    [Theory]
    [InlineData(".png", false, 0)]
    [InlineData(".webp", false, 0)]
    [InlineData(".avif", false, 24)]
    [InlineData(".jpg", true, 24)]
    [InlineData(".bmp", true, 0)]
    public void WriteFileReadsBackWithSizeAndColours(string ext, bool flattened, int tolerance)
    {
        var path = Path.Combine(Path.GetTempPath(), "galrarel-test-" + Guid.NewGuid().ToString("N") + ext);
        try
        {
            using var bmp = Made();
            ImageExport.WriteFile(path, bmp, 95, 100, 95);
            using var back = ext == ".avif" ? AvifCodec.DecodeFirstFrame(path) : DecodeAny(path);
            Assert.NotNull(back);
            Assert.Equal((40, 20), (back!.Width, back.Height));
            AssertNear(new SKColor(255, 0, 0), back.GetPixel(5, 10), tolerance);
            var right = back.GetPixel(35, 10);
            if (flattened) AssertNear(SKColors.White, right, tolerance);
            else Assert.True(right.Alpha <= tolerance, $"alpha {right.Alpha}");
        }
        finally { File.Delete(path); }
    }

    /// <summary>BMP is decoded by Magick.NET too, so the check does not rest on the writer's twin.</summary>
    static SKBitmap? DecodeAny(string path)
        => path.EndsWith(".bmp") ? AvifCodec.DecodeFirstFrame(path) : SKBitmap.Decode(path);

    static void AssertNear(SKColor want, SKColor got, int tolerance)
    {
        // Unlike the editor tests' helper, this one also lets alpha vary within the tolerance.
        Assert.True(Math.Abs(want.Red - got.Red) <= tolerance && Math.Abs(want.Green - got.Green) <= tolerance
            && Math.Abs(want.Blue - got.Blue) <= tolerance && Math.Abs(want.Alpha - got.Alpha) <= tolerance,
            $"want {want}, got {got}");
    }

    [Fact]
    public void WriteFileRefusesUnknownExtension()
    {
        using var bmp = Made();
        var path = Path.Combine(Path.GetTempPath(), "galrarel-test.tiff");
        // An unknown extension is refused before anything is written, so no file is left behind.
        Assert.Throws<InvalidOperationException>(() => ImageExport.WriteFile(path, bmp, 90, 90, 90));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void AvifDecodeOfBrokenDataIsNullAndStillIsNotAnimated()
    {
        var path = Path.Combine(Path.GetTempPath(), "galrarel-test-" + Guid.NewGuid().ToString("N") + ".avif");
        try
        {
            // Text saved as .avif makes DecodeFirstFrame return null instead of throwing; the same
            // path, rewritten as one still image, is not animated.
            File.WriteAllText(path, "not an image");
            Assert.Null(AvifCodec.DecodeFirstFrame(path));
            using var bmp = Made();
            ImageExport.WriteFile(path, bmp, 90, 90, 90);
            Assert.False(AvifCodec.IsAnimated(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void OverwriteFileReplacesExistingContents()
    {
        // The GUID folder does not exist yet, so the first write has to create it.
        var path = Path.Combine(Path.GetTempPath(), "galrarel-test-" + Guid.NewGuid().ToString("N"), "a.bin");
        try
        {
            OverwriteFile.WriteAllBytes(path, new byte[] { 1, 2, 3, 4, 5 });
            OverwriteFile.WriteAllBytes(path, new byte[] { 9 });
            // The shorter second write leaves one byte, not the tail of the first. The single file
            // left in the folder shows that no side file remains.
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(path));
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }

    [Fact]
    public void HandOffLineKeepsOnePathAndRefusesOtherShapes()
    {
        // The pipe itself is exercised by the capture side's EditorLauncher test.
        var line = EditorWarm.FormatLine("/tmp/Galrarel/cap\r\n.png", true);
        // FormatLine drops the CR and LF inside the path and ends the line with one newline, which
        // TryParse expects to be gone.
        Assert.EndsWith("\n", line);
        Assert.True(EditorWarm.TryParse(line.TrimEnd('\n'), out var path, out var asCapture));
        Assert.Equal(("/tmp/Galrarel/cap.png", true), (path, asCapture));
        Assert.True(EditorWarm.TryParse(EditorWarm.FormatLine("C:\\a b.png", false).TrimEnd('\n'), out path, out asCapture));
        Assert.Equal(("C:\\a b.png", false), (path, asCapture));
        // Refused lines: empty, an unknown leading letter, a path that is empty or blank, a letter
        // not followed by a tab, and a space in place of the tab.
        foreach (var bad in new[] { "", "X\tC:\\a.png", "C\t", "C\t  ", "Cx:\\a.png", "O C:\\a.png" })
            Assert.False(EditorWarm.TryParse(bad, out _, out _), bad);
    }

    [Fact]
    public void HeldMutexIsNotOwnedTwice()
    {
        using var first = EditorWarm.TryOwn();
        Assert.NotNull(first);
        // second starts as the held mutex, so Assert.Null proves the other thread really stored
        // null.
        Mutex? second = first;
        var other = new Thread(() => second = EditorWarm.TryOwn());   // as another process would
        other.Start();
        other.Join();
        Assert.Null(second);
        // Mutex ownership belongs to a thread, so ReleaseMutex runs on this thread before the
        // using disposes the mutex.
        first!.ReleaseMutex();
    }

    [Fact]
    public void OcrTextJoinsLinesAndFormatsForClipboard()
    {
        // Empty words are dropped. English joins with spaces, Japanese joins without spaces and
        // folds full-width letters to ASCII, and Traditional Chinese keeps a space before the
        // Latin word.
        Assert.Equal("Hello world", OcrText.JoinWords(new[] { "Hello", "", "world" }, "en-US"));
        Assert.Equal("日本語OCRテスト", OcrText.JoinWords(new[] { "日本語", "ＯＣＲ", "テスト" }, "ja"));
        Assert.Equal("OCR test", OcrText.JoinWords(new[] { "ＯＣＲ", "test" }, "zh-Hant-TW"));
        var words = new[] { new OcrWord("語", 21, 0, 10, 10), new OcrWord("日本", 0, 0, 20, 10), new OcrWord("AB", 60, 0, 20, 10) };
        // The words are joined in order of x (0, 21, 60), not in the order given.
        Assert.Equal("日本語 AB", OcrText.JoinLine(words, "ja"));
        Assert.Equal("a\r\nB", OcrText.FormatForClipboard("a\r\nＢ", false));
        // With false, line breaks stay and the full-width Ｂ is folded. With true, the text is
        // trimmed, empty lines dropped, and lines split by CR, LF or CRLF are joined with single
        // spaces.
        Assert.Equal("one two three", OcrText.FormatForClipboard(" one \r\n\r\ntwo\rthree\n", true));
    }

    /// <summary>
    /// The rows expect a swap to the runner-up only when the best is a foreign letter, the
    /// runner-up fits the display language, and the scores are close: 0.50 against 0.40 counts as
    /// close, 0.90 against 0.05 does not.
    /// </summary>
    [Theory]
    [InlineData("ja-JP", "ロ", 0.50f, "口", 0.45f, false)]  // both fit Japanese
    [InlineData("ja-JP", "D", 0.50f, "口", 0.40f, true)]    // Latin best, Han runner-up, close
    [InlineData("ja-JP", "D", 0.90f, "口", 0.05f, false)]   // not close
    [InlineData("en-US", "О", 0.50f, "O", 0.45f, true)]     // Cyrillic best, Latin runner-up
    [InlineData("en-US", "0", 0.50f, "O", 0.45f, false)]    // a digit is no foreign letter
    [InlineData("ko-KR", "가", 0.50f, "A", 0.49f, false)]   // runner-up does not fit Korean
    [InlineData("ru-RU", "O", 0.50f, "О", 0.49f, false)]    // no script rule for this language
    public void PreferDisplayScriptOnNearTies(string ui, string best, float bestScore, string second, float secondScore, bool swap)
        => Assert.Equal(swap, PpOcrV6Prefer.UseSecond(new CultureInfo(ui), best, bestScore, second, secondScore));
}
