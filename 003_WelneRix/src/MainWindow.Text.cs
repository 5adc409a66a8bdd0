using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Galrarel.Shared.Services;
using SkiaSharp;
using WelneRix.Dialogs;
using WelneRix.Models;
using WelneRix.Services;

namespace WelneRix;

// Text: typing a caption in place over the canvas, and the text dialog for styling one.
public partial class MainWindow
{
    private TextBox? _inlineBox;
    /// <summary>The caption as typed so far.</summary>
    private Annotation? _inlineText;
    /// <summary>The document's caption being retyped, or null for a new one.</summary>
    private Annotation? _inlineTarget;

    /// <summary>The caption being retyped is hidden; the text box stands in for it.</summary>
    private int InlineIndex(DocTab tab) => _inlineTarget == null ? -1 : tab.Doc.Objects.IndexOf(_inlineTarget);

    /// <summary>The Text tool: a click on a caption retypes it, anywhere else starts a new one.</summary>
    private void TextDown(DocTab tab, SKPoint p)
    {
        var objects = tab.Doc.Objects;
        int hit = HitTest(objects, p);
        var target = hit >= 0 && objects[hit].Kind == AnnoKind.Text ? objects[hit] : null;
        var text = target?.Clone() ?? new Annotation
        {
            Kind = AnnoKind.Text,
            Text = Loc.T("text.default"),
            TextOutlineColor = _color.WithAlpha(255),
        };
        if (target == null) text.Bounds = TextLayout.FitBounds(text, p.X, p.Y);
        BeginInline(text, target);
    }

    private void BeginInline(Annotation text, Annotation? target)
    {
        _inlineText = text;
        _inlineTarget = target;
        var box = new TextBox
        {
            Text = text.Text,
            AcceptsReturn = true,
            BorderThickness = new Thickness(1),
            FontFamily = new FontFamily((string.IsNullOrWhiteSpace(text.FontFamily) ? "Yu Gothic UI" : text.FontFamily) + ", Meiryo UI, Segoe UI"),
            FontWeight = text.Bold ? FontWeights.Bold : FontWeights.SemiBold,
        };
        box.SetResourceReference(BackgroundProperty, "ChromeBg");
        box.SetResourceReference(ForegroundProperty, "ChromeFg");
        box.SetResourceReference(BorderBrushProperty, "ChromeBorder");
        box.TextChanged += (_, _) =>
        {
            text.Text = box.Text;
            text.Bounds = TextLayout.FitBounds(text, text.Bounds.Left, text.Bounds.Top);
            PlaceInline();
            Repaint();
        };
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            CancelInline();
        };
        // Focus moving elsewhere in the window (a menu, another tab) finishes the text; the window
        // losing focus does not.
        box.LostKeyboardFocus += (_, e) =>
        {
            if (e.NewFocus != null) CommitInline();
        };
        box.Loaded += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };
        _inlineBox = box;
        Overlay.Children.Add(box);
        _toolTab = _current;
        ShowToolState();
        Repaint();
    }

    /// <summary>The box sits on the caption's frame, its font at the caption's size on screen.</summary>
    private void PlaceInline()
    {
        if (_inlineBox is not { } box || _inlineText is not { } text || _current is not { } tab) return;
        double scale = tab.Zoom / DipScale;
        var topLeft = ToView(new SKPoint(text.Bounds.Left, text.Bounds.Top));
        Canvas.SetLeft(box, topLeft.X);
        Canvas.SetTop(box, topLeft.Y);
        box.MinWidth = Math.Max(24, text.Bounds.Width * scale);
        box.FontSize = Math.Max(6, Math.Clamp(text.FontSize, 8f, 480f) * scale);
    }

    /// <summary>Finishes the typing as one undo step: a new caption joins the document, a retyped
    /// one is replaced, and one typed empty goes away.</summary>
    private void CommitInline()
    {
        if (_inlineBox is not { } box || _inlineText is not { } text) return;
        var target = _inlineTarget;
        EndInline(box);
        if (_current is not { } tab) return;
        int index = target == null ? -1 : tab.Doc.Objects.IndexOf(target);
        bool empty = string.IsNullOrWhiteSpace(text.Text);
        if ((index < 0 && empty) || (index >= 0 && target!.Text == text.Text))
        {
            ShowToolState();
            Repaint();
            return;
        }
        BeginEdit();
        if (index < 0) tab.Doc.Objects.Add(text);
        else if (empty)
        {
            tab.Doc.Objects.RemoveAt(index);
            tab.Selected = -1;
        }
        else tab.Doc.Objects[index] = text;
        EndEdit();
    }

    /// <summary>Esc: the document stays as it was.</summary>
    private void CancelInline()
    {
        if (_inlineBox is not { } box) return;
        EndInline(box);
        ShowToolState();
        Repaint();
    }

    private void EndInline(TextBox box)
    {
        // Cleared first: removing the box moves the focus, which must not finish it twice.
        _inlineBox = null;
        _inlineText = null;
        _inlineTarget = null;
        Overlay.Children.Remove(box);
    }

    /// <summary>Double-click on a caption: the text dialog edits a copy; OK puts it in place, its
    /// frame refitted at the same corner.</summary>
    private void EditTextWithDialog(DocTab tab, int index)
    {
        if (tab != _current || index < 0 || index >= tab.Doc.Objects.Count) return;
        var old = tab.Doc.Objects[index];
        if (TextEditDialog.Show(this, old) is not { } edited) return;
        edited.Bounds = TextLayout.FitBounds(edited, old.Bounds.Left, old.Bounds.Top, old.Bounds.Width);
        BeginEdit();
        tab.Doc.Objects[index] = edited;
        EndEdit();
    }
}
