using System.Globalization;
using System.Runtime.InteropServices;

namespace Galrarel.Shared.Ocr;

internal static class OcrLanguages
{
    /// <summary>The user's default Windows UI language.</summary>
    [DllImport("kernel32.dll")]
    private static extern ushort GetUserDefaultUILanguage();

    /// <summary>
    /// The culture of the user's default Windows UI language.
    /// </summary>
    public static CultureInfo DisplayUi() => new CultureInfo((int)GetUserDefaultUILanguage());

    /// <summary>
    /// Every Windows tag that could answer for the UI: the BCP-47 name (<c>en-GB</c>) and the bare language
    /// (<c>en</c>), because either form may be all the list of recognisers holds.
    /// </summary>
    public static List<string> WindowsTags()
    {
        var ui = DisplayUi();
        var tags = new List<string> { ui.Name };
        // Skipped when the name is already bare, so "en" is not listed twice.
        if (!string.Equals(ui.Name, ui.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
            tags.Add(ui.TwoLetterISOLanguageName);
        return tags;
    }

    /// <summary>
    /// Matches on the exact tag, else on the part before the first hyphen, so "en-GB" accepts
    /// "en-US" and "en".
    /// </summary>
    public static bool WindowsTagMatches(string wanted, string available)
    {
        if (string.Equals(wanted, available, StringComparison.OrdinalIgnoreCase))
            return true;
        var wantedBase = wanted.Split('-')[0];
        var availableBase = available.Split('-')[0];
        return string.Equals(wantedBase, availableBase, StringComparison.OrdinalIgnoreCase);
    }
}
