/*
 * Holds one editor tab's state: an optional bitmap, its annotation list and save bookkeeping.
 * Clone deep-copies the bitmap and every annotation so the copy can be edited or disposed on its
 * own. Clear disposes the bitmap and each annotation's embedded bitmap, then returns every field
 * to its initial value.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace WelneRix.Models;

/// <summary>One open screenshot tab — image, annotations, and bookkeeping.</summary>
public sealed class EditorDocument
{
    public SKBitmap? Image { get; set; }
    public List<Annotation> Objects { get; } = new();
    public string? Path { get; set; }
    public bool Dirty { get; set; }
    public int NextNumber { get; set; } = 1;
    public bool KeepObjects { get; set; }

    /// <summary>
    /// A zero-width image counts as empty, the same as no image.
    /// </summary>
    public bool IsEmpty => Image == null || Image.Width <= 0;

    public EditorDocument Clone()
    {
        var d = new EditorDocument
        {
            Image = Image?.Copy(),
            Path = Path,
            Dirty = Dirty,
            NextNumber = NextNumber,
            KeepObjects = KeepObjects
        };
        foreach (var o in Objects)
            d.Objects.Add(o.Clone());
        return d;
    }

    public void Clear()
    {
        Image?.Dispose();
        Image = null;
        foreach (var o in Objects)
            o.DisposeEmbedded();
        Objects.Clear();
        Path = null;
        Dirty = false;
        NextNumber = 1;
        KeepObjects = false;
    }
}
