/*
 * Lists tool kinds. Select, Stamp, ClearRegion, Crop and MakeTransparent have no matching
 * AnnoKind.
 */
namespace WelneRix.Models;

public enum ToolKind
{
    Select,
    Freehand,
    Line,
    Arrow,
    Rect,
    Ellipse,
    Highlight,
    Text,
    Stamp,
    Number,
    Pixelate,
    ClearRegion,
    Crop,
    MakeTransparent,
    Brace,
}
