/*
 * Runs Windows OCR on a SkiaSharp bitmap and returns an OcrPage whose word boxes are in the input
 * image's pixel coordinates. RecognizeAsync first resolves an engine through TryResolveEngine and
 * returns null when none can be created. It then scales and prepares the bitmap and converts it to
 * a Windows SoftwareBitmap by way of a PNG. Finally it rebuilds each line's text and word list,
 * depending on whether the resolved language separates words with spaces.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using WindowsBitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;
using WindowsSoftwareBitmap = Windows.Graphics.Imaging.SoftwareBitmap;
using WindowsOcrEngine = Windows.Media.Ocr.OcrEngine;

namespace Galrarel.Shared.Ocr;

public static class WindowsOcrService
{
    /// <summary>
    /// Preferred tags form the outer loop, so preference order wins over the order of installed
    /// languages. The first match whose engine can be created is returned. The method returns false
    /// when nothing is installed or nothing matches.
    /// </summary>
    public static bool TryResolveEngine(out WindowsOcrEngine? engine, out string? languageTag)
    {
        engine = null;
        languageTag = null;

        var available = WindowsOcrEngine.AvailableRecognizerLanguages;
        if (available is null || available.Count == 0)
            return false;

        foreach (var preferred in OcrLanguages.WindowsTags())
        {
            foreach (var candidate in available)
            {
                if (!OcrLanguages.WindowsTagMatches(preferred, candidate.LanguageTag))
                    continue;

                engine = WindowsOcrEngine.TryCreateFromLanguage(candidate);
                // A failed creation moves on to the next candidate instead of giving up.
                if (engine is null)
                    continue;

                languageTag = candidate.LanguageTag;
                return true;
            }
        }

        return false;
    }

    public static async Task<OcrPage?> RecognizeAsync(SkiaSharp.SKBitmap bmp)
    {
        if (!TryResolveEngine(out var engine, out var resolvedTag)
            || engine is null || resolvedTag is null)
            return null;

        // Word boxes are divided by this scale below to map them back to the original image. For
        // example, if ScaleFor returns 0.5, a box at X=200 lands at 400.
        var scale = OcrBitmap.ScaleFor(bmp, (int)WindowsOcrEngine.MaxImageDimension);
        using var prepared = OcrBitmap.Prepare(bmp, scale);
        using var softwareBitmap = await ToSoftwareBitmapPngAsync(prepared);
        var result = await engine.RecognizeAsync(softwareBitmap);

        var spaceJoined = OcrText.IsSpaceJoiningLanguage(resolvedTag);
        var words = new List<OcrWord>();
        var lineTexts = new List<string>();

        foreach (var line in result.Lines)
        {
            var lineWords = new List<OcrWord>(line.Words.Count);
            foreach (var word in line.Words)
            {
                var rect = word.BoundingRect;
                lineWords.Add(new OcrWord(
                    word.Text ?? "",
                    rect.X / scale,
                    rect.Y / scale,
                    rect.Width / scale,
                    rect.Height / scale));
            }

            var rawLine = line.Text ?? "";
            // Space-joined languages keep the recogniser's line text; others are rebuilt from
            // words, or have fullwidth Latin folded when the line has no words.
            var lineText = spaceJoined || lineWords.Count == 0
                ? (spaceJoined ? rawLine : OcrText.FoldFullwidthLatin(rawLine))
                : OcrText.JoinLine(lineWords, resolvedTag);
            lineTexts.Add(lineText);
            if (!spaceJoined)
                lineWords = OcrText.AlignMissingGlyphs(lineText, lineWords);
            words.AddRange(lineWords);
        }

        return new OcrPage(string.Join(Environment.NewLine, lineTexts), words, resolvedTag);
    }

    private static async Task<WindowsSoftwareBitmap> ToSoftwareBitmapPngAsync(SkiaSharp.SKBitmap bmp)
    {
        // A null from Encode becomes an exception rather than an empty bitmap.
        using var encoded = bmp.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidOperationException("PNG encode failed.");
        var bytes = encoded.ToArray();
        using var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await ms.WriteAsync(bytes.AsBuffer());
        // Rewinds the stream after the write so that the decoder reads from the start.
        ms.Seek(0);
        var decoder = await WindowsBitmapDecoder.CreateAsync(ms);
        return await decoder.GetSoftwareBitmapAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
    }
}
