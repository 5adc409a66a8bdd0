using System.Globalization;

namespace EvroRa.Services;

/// <summary>
/// Gestures such as "Ctrl+Shift+S" to and from RegisterHotKey values. Modifier bits: 1 Alt,
/// 2 Ctrl, 4 Shift, 8 Win.
/// </summary>
public static class HotkeyParser
{
    private static readonly (uint Bit, string Name)[] Modifiers = { (2, "Ctrl"), (1, "Alt"), (4, "Shift"), (8, "Win") };

    private static readonly Dictionary<uint, string> Named = new()
    {
        [0x13] = "Pause", [0x20] = "Space",
        [0x21] = "PageUp", [0x22] = "PageDown", [0x23] = "End", [0x24] = "Home",
        [0x25] = "Left", [0x26] = "Up", [0x27] = "Right", [0x28] = "Down",
        [0x2C] = "PrintScreen", [0x2D] = "Insert", [0x2E] = "Delete",
        [0x6A] = "Multiply", [0x6B] = "Add", [0x6D] = "Subtract", [0x6E] = "Decimal", [0x6F] = "Divide",
        [0xBA] = ";", [0xBB] = "=", [0xBC] = ",", [0xBD] = "-", [0xBE] = ".", [0xBF] = "/", [0xC0] = "`",
        [0xDB] = "[", [0xDC] = "\\", [0xDD] = "]", [0xDE] = "'",
    };

    /// <summary>The gesture text; "" for a key without a name here (Tab, Enter and Esc among them,
    /// which HotkeyBox then ignores), a modifier key or unknown modifier bits.</summary>
    public static string Format(uint modifiers, uint vk)
    {
        if ((modifiers & ~0xFu) != 0 || KeyName(vk) is not { } key)
            return "";
        var parts = Modifiers.Where(m => (modifiers & m.Bit) != 0).Select(m => m.Name).ToList();
        parts.Add(key);
        return string.Join("+", parts);
    }

    public static bool TryParse(string gesture, out uint modifiers, out uint vk)
    {
        modifiers = 0;
        vk = 0;
        var parts = (gesture ?? "").Split('+', StringSplitOptions.TrimEntries);
        if (parts.Length == 0 || parts[^1].Length == 0)
            return false;
        foreach (var part in parts[..^1])
        {
            var bit = Modifiers.FirstOrDefault(m => m.Name.Equals(part, StringComparison.OrdinalIgnoreCase)).Bit;
            if (bit == 0)
                return false;
            modifiers |= bit;
        }
        for (uint code = 1; code < 0xFF; code++)
        {
            if (string.Equals(KeyName(code), parts[^1], StringComparison.OrdinalIgnoreCase))
            {
                vk = code;
                return true;
            }
        }
        return false;
    }

    private static string? KeyName(uint vk) => vk switch
    {
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        >= 0x60 and <= 0x69 => "Num" + (vk - 0x60).ToString(CultureInfo.InvariantCulture),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F).ToString(CultureInfo.InvariantCulture),
        _ => Named.GetValueOrDefault(vk),
    };
}
