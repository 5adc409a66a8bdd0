using SkiaSharp;

namespace WelneRix.Dialogs;

/// <summary>Result of scanning the currently displayed page for a uniform margin: the number of pixels to clear from
/// each edge, and the color to fill them with.</summary>
public sealed record MarginResult(int Pixels, SKColor Fill);
