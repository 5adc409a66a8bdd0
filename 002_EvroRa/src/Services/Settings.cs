using System.Text.Json.Serialization;

namespace EvroRa.Services;

public enum CaptureKind { Region, Freeform, Window, Fullscreen, Ocr }

/// <summary>
/// Shares the first five names with CaptureKind; OpenBar is a shortcut-only action.
/// </summary>
public enum HotkeyAction { Region, Freeform, Window, Fullscreen, Ocr, OpenBar }

/// <summary>Which engine OCR runs with.</summary>
public enum OcrEngineChoice { Windows, Tesseract }

/// <summary>What a fullscreen capture shoots: the monitor under the cursor, every monitor combined, or a pinned one.</summary>
public enum FullscreenTarget { CursorMonitor, AllMonitors, SpecificMonitor }

/// <summary>The capture app's own theme choice.</summary>
public enum CaptureTheme { System, Light, Dark }

/// <summary>
/// Ready is the only state in which that engine can run.
/// </summary>
internal enum TesseractAvailability { NotInstalled, MissingLanguage, Ready }
