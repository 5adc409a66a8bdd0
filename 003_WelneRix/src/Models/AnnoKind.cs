/*
 * Declares the annotation kinds, plus the arrow style and text shape options.
 */
namespace WelneRix.Models;

public enum AnnoKind
{
    Freehand,
    Line,
    Arrow,
    Rect,
    Ellipse,
    Highlight,
    Text,
    Pixelate,
    Image,
    Brace,
    Number,
}

public enum ArrowStyle { Tapered, Uniform }

public enum TextShape { Plain, Box, Callout }
