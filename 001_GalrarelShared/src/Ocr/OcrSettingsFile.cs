/*
 * Loads two boolean OCR options from a JSON settings file under the user's roaming application
 * data folder. A missing file, unreadable or malformed JSON, or a root that is not an object all
 * give both options as false.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace Galrarel.Shared.Ocr;

// Reads the OCR options "OcrAutoCopy" and "OcrRemoveLineBreaks" from the top level
// of the capture-settings.json file that the Capture process writes.
public static class OcrSettingsFile
{
    public readonly record struct Snapshot(bool AutoCopy, bool RemoveLineBreaks);

    public static Snapshot Read()
    {
        try
        {
            string path = FilePath();
            if (!File.Exists(path)) return new Snapshot(false, false);
            var node = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            if (node is null) return new Snapshot(false, false);
            return new Snapshot(ReadBool(node, "OcrAutoCopy"), ReadBool(node, "OcrRemoveLineBreaks"));
        }
        catch
        {
            return new Snapshot(false, false);
        }
    }

    static string FilePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "valtalia", "Galrarel", "capture-settings.json");

    /// <summary>
    /// A key that is missing, is not a JSON value, or is not a boolean (such as the string "true")
    /// reads as false.
    /// </summary>
    static bool ReadBool(JsonObject obj, string name) =>
        obj[name] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}
