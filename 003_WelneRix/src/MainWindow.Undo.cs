using WelneRix.Models;

namespace WelneRix;

// Undo and redo, per tab. Each step keeps the objects as copies and the image by reference: an edit
// that changes the image puts a new bitmap into Doc.Image and leaves the old one to the undo steps,
// so unchanged images are shared between steps (SharedBitmap) and never copied.
public partial class MainWindow
{
    /// <summary>Steps kept per tab; the oldest goes first.</summary>
    private const int UndoDepth = 50;

    /// <summary>One earlier (or later) state of a document.</summary>
    private sealed class UndoState
    {
        public required SharedBitmap? Image { get; init; }
        public required List<Annotation> Objects { get; init; }
        public required int NextNumber { get; init; }

        public void Release()
        {
            Image?.Release();
            foreach (var o in Objects) o.DisposeEmbedded();
        }
    }

    private sealed partial class DocTab
    {
        public List<UndoState> UndoSteps { get; } = [];
        public List<UndoState> RedoSteps { get; } = [];
        /// <summary>Doc.Image as the undo steps share it; the document holds one reference.</summary>
        private SharedBitmap? _image;

        /// <summary>The document as it is now, for one of the two lists.</summary>
        public UndoState Capture()
        {
            if (_image?.Bitmap != Doc.Image)
            {
                // An edit replaced the image: the document's reference moves to the new one, and
                // the old one lives on as long as a step holds it.
                _image?.Release();
                _image = Doc.Image is { } img ? new SharedBitmap(img) : null;
            }
            _image?.AddRef();
            return new UndoState
            {
                Image = _image,
                Objects = Doc.Objects.Select(o => o.Clone()).ToList(),
                NextNumber = Doc.NextNumber,
            };
        }

        /// <summary>Makes <paramref name="state"/> the document's state; the state is used up.</summary>
        public void Restore(UndoState state)
        {
            foreach (var o in Doc.Objects) o.DisposeEmbedded();
            Doc.Objects.Clear();
            Doc.Objects.AddRange(state.Objects);
            Doc.NextNumber = state.NextNumber;
            // Capture ran just before, so _image wraps the current image and a step holds it too.
            _image?.Release();
            _image = state.Image;
            Doc.Image = _image?.Bitmap;
            Selected = -1;
        }

        /// <summary>Drops every step and hands the image back to the document alone.</summary>
        public void ForgetSteps()
        {
            foreach (var s in UndoSteps) s.Release();
            foreach (var s in RedoSteps) s.Release();
            UndoSteps.Clear();
            RedoSteps.Clear();
            if (_image is { } shared)
            {
                // Doc.Clear disposes the image it holds; the wrapper must not do it a second time.
                if (shared.Bitmap != Doc.Image) shared.Release();
                _image = null;
            }
        }
    }

    /// <summary>Call before changing the current document: its state becomes one undo step.</summary>
    private void BeginEdit()
    {
        if (_current is not { } tab) return;
        tab.UndoSteps.Add(tab.Capture());
        if (tab.UndoSteps.Count > UndoDepth)
        {
            tab.UndoSteps[0].Release();
            tab.UndoSteps.RemoveAt(0);
        }
        foreach (var s in tab.RedoSteps) s.Release();
        tab.RedoSteps.Clear();
    }

    /// <summary>Call after the change: marks the tab changed and shows the result.</summary>
    private void EndEdit(bool imageChanged = false)
    {
        if (_current is not { } tab) return;
        tab.Doc.Dirty = true;
        if (imageChanged)
        {
            tab.ImageChanged();
            UpdateExtent();
        }
        RefreshTab(tab);
        Repaint();
    }

    private void Undo() => Step(back: true);

    private void Redo() => Step(back: false);

    private void Step(bool back)
    {
        if (_current is not { } tab) return;
        var from = back ? tab.UndoSteps : tab.RedoSteps;
        var to = back ? tab.RedoSteps : tab.UndoSteps;
        if (from.Count == 0) return;
        var state = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add(tab.Capture());
        bool imageChanged = state.Image?.Bitmap != tab.Doc.Image;
        tab.Restore(state);
        EndEdit(imageChanged);
    }

    private void Undo_Click(object sender, System.Windows.RoutedEventArgs e) => Undo();

    private void Redo_Click(object sender, System.Windows.RoutedEventArgs e) => Redo();
}
