using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Galrarel.Shared.Ocr;
using Galrarel.Shared.Services;
using SkiaSharp;

namespace EvroRa.Services;

/// <summary>What the probe found: the program, and the language data that the display language needs.</summary>
internal readonly record struct TesseractProbe(TesseractAvailability Availability, string Program, string Language, string LanguageTag)
{
    public bool Ready => Availability == TesseractAvailability.Ready;
}

/// <summary>
/// The separately installed Tesseract 5 program as the second OCR engine: found on PATH or in its
/// usual Program Files folder, asked for its languages, and run on a PNG of the selection.
/// </summary>
internal static class TesseractInstall
{
    private static readonly string ExeName = OperatingSystem.IsWindows() ? "tesseract.exe" : "tesseract";

    internal static TesseractProbe Probe() => Probe(CultureInfo.CurrentUICulture);

    internal static TesseractProbe Probe(CultureInfo display)
    {
        var (language, tag) = TrainedDataFor(display);
        var program = FindProgram();
        if (program is null)
            return new TesseractProbe(TesseractAvailability.NotInstalled, "", language, tag);
        var listed = Run(program, new[] { "--list-langs" }, out var output);
        if (!listed)
            return new TesseractProbe(TesseractAvailability.NotInstalled, program, language, tag);
        // The first line names the data folder; each further line is one language.
        var languages = output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Skip(1);
        var state = languages.Contains(language) ? TesseractAvailability.Ready : TesseractAvailability.MissingLanguage;
        return new TesseractProbe(state, program, language, tag);
    }

    /// <summary>The traineddata name for the display language, with the tag OcrText joins words by; English otherwise.</summary>
    internal static (string Language, string Tag) TrainedDataFor(CultureInfo ui)
    {
        var name = ui.Name;
        return ui.TwoLetterISOLanguageName switch
        {
            "zh" when name.Contains("Hant") || name.EndsWith("TW") || name.EndsWith("HK") || name.EndsWith("MO") => ("chi_tra", "zh-Hant"),
            "zh" => ("chi_sim", "zh-Hans"),
            "ja" => ("jpn", "ja"),
            "ko" => ("kor", "ko"),
            "fr" => ("fra", "fr"),
            "de" => ("deu", "de"),
            "it" => ("ita", "it"),
            "es" => ("spa", "es"),
            _ => ("eng", "en"),
        };
    }

    private static string? FindProgram()
    {
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir.Trim('"'), ExeName);
            if (File.Exists(candidate))
                return candidate;
        }
        foreach (var root in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var folder = Environment.GetFolderPath(root);
            var candidate = Path.Combine(folder, "Tesseract-OCR", ExeName);
            if (folder.Length > 0 && File.Exists(candidate))
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// Recognises the bitmap with the display language's data; null when Tesseract is not ready,
    /// which the caller reports as an unavailable language.
    /// </summary>
    internal static Task<OcrPage?> RecognizeAsync(SKBitmap bmp) => Task.Run(() =>
    {
        var probe = Probe();
        if (!probe.Ready)
            return null;
        var png = Path.Combine(Path.GetTempPath(), $"evrora-ocr-{Guid.NewGuid():N}.png");
        try
        {
            ImageExport.WriteFile(png, bmp, 100, 100, 100);
            if (!Run(probe.Program, new[] { png, "stdout", "-l", probe.Language, "tsv" }, out var tsv))
                throw new InvalidOperationException("Tesseract failed.");
            return (OcrPage?)PageFromTsv(tsv, probe.LanguageTag);
        }
        finally
        {
            try { File.Delete(png); } catch { }
        }
    });

    /// <summary>
    /// Builds the page from Tesseract's TSV: level-5 rows are words in image pixels; words of one
    /// block, paragraph and line make one text line.
    /// </summary>
    internal static OcrPage PageFromTsv(string tsv, string languageTag)
    {
        var words = new List<OcrWord>();
        var lines = new List<List<OcrWord>>();
        string? lineKey = null;
        foreach (var row in tsv.Split('\n').Skip(1))
        {
            // level page block par line word left top width height conf text
            var f = row.TrimEnd('\r').Split('\t');
            if (f.Length < 12 || f[0] != "5" || string.IsNullOrWhiteSpace(f[11]))
                continue;
            var word = new OcrWord(f[11].Trim(), Num(f[6]), Num(f[7]), Num(f[8]), Num(f[9]));
            var key = $"{f[1]}.{f[2]}.{f[3]}.{f[4]}";
            if (key != lineKey)
            {
                lines.Add(new List<OcrWord>());
                lineKey = key;
            }
            lines[^1].Add(word);
            words.Add(word);
        }
        var text = string.Join("\n", lines.Select(l => OcrText.JoinLine(l, languageTag)));
        return new OcrPage(text, words, languageTag);
    }

    private static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    private static bool Run(string program, string[] args, out string output)
    {
        output = "";
        try
        {
            var start = new ProcessStartInfo(program)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            foreach (var a in args)
                start.ArgumentList.Add(a);
            using var p = Process.Start(start);
            if (p is null)
                return false;
            // Both streams are drained, so a chatty stderr cannot block the program.
            var err = p.StandardError.ReadToEndAsync();
            output = p.StandardOutput.ReadToEnd();
            err.Wait();
            p.WaitForExit();
            return p.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }
}
