using SkiaSharp;

namespace Galrarel.Shared.Ocr;

public readonly record struct OcrRecognition(OcrPage? Page, OcrEngineChoice Engine);

public static class ScreenOcr
{
    public static async Task<OcrRecognition> RecognizeAsync(SKBitmap bmp)
    {
        // The local engine is tried only when its files exist and the display language is
        // supported.
        if (PpOcrV6Service.IsReady && PpOcrV6Languages.SupportsDisplay())
        {
            try
            {
                var recognized = await PpOcrV6Service.RecognizeAsync(bmp);
                // Exceptions and a null page both fall through to Windows OCR; when that finds no
                // recognizer either, the page stays null and callers report the language missing.
                if (recognized is not null)
                    return new OcrRecognition(recognized, OcrEngineChoice.PpOcrV6);
            }
            catch { /* A model or runtime error falls back to Windows OCR. */ }
        }
        var win = await WindowsOcrService.RecognizeAsync(bmp);
        return new OcrRecognition(win, OcrEngineChoice.Windows);
    }
}
