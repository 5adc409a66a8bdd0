/*
 * Shares one SKBitmap among holders: the count starts at one, AddRef and Release adjust it, and
 * the release that reaches zero disposes the bitmap.
 */
using SkiaSharp;

namespace WelneRix.Models;

/// <summary>Reference-counted bitmap; the last release disposes it.</summary>
internal sealed class SharedBitmap
{
    private int _refs;

    public SharedBitmap(SKBitmap bitmap)
    {
        Bitmap = bitmap;
        _refs = 1;
    }

    public SKBitmap Bitmap { get; }
    public int RefCount => _refs;

    public void AddRef() => _refs++;

    public void Release()
    {
        if (--_refs <= 0) Bitmap.Dispose();
    }
}
