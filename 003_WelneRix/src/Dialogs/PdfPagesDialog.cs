using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Galrarel.Shared.Services;
using WelneRix.Services;
using SkiaSharp;
namespace WelneRix.Dialogs;

/// <summary>
/// A pop-up page picker — one card per page at a glance, instead of hunting a
/// page number by scroll-and-seek. The owning editor supplies a
/// <i>thread-safe</i> thumbnail renderer, and the list asks for an entry only
/// once it is realised and visible — so a 500-page document renders a few
/// dozen thumbnails, not 500.
/// </summary>
public partial class PdfPagesDialog : Window
{
    /// <summary>
    /// Called from pool threads, possibly several at once, so it must tolerate concurrent calls. A
    /// null result leaves the card blank, and each returned bitmap is disposed once it is
    /// converted.
    /// </summary>
    private readonly Func<int, SKBitmap?> _renderThumb;
    private readonly PageCell[] _cells;
    /// <summary>
    /// Each index is queued at most once for the dialog's lifetime, so repeated scroll events never
    /// render a page twice.
    /// </summary>
    private readonly HashSet<int> _wanted = [];
    private readonly Queue<int> _queue = [];
    private readonly object _queueGate = new();
    /// <summary>
    /// Ensures at most one Pump runs at a time. It is set and cleared only under the lock, so a
    /// Want racing with a Pump that is exiting either gets its item drained or starts a new Pump.
    /// </summary>
    private bool _pumping;  // guarded by _queueGate
    /// <summary>
    /// Not locked: Pump checks it between items, so a render already running when the dialog stops
    /// still completes, and its result is dropped on the UI thread.
    /// </summary>
    private bool _closed;

    private PdfPagesDialog(int pageCount, Func<int, SKBitmap?> renderThumb)
    {
        _renderThumb = renderThumb;
        InitializeComponent();
        Title = Loc.T("pdf.title");
        HeadingText.Text = Loc.T("pdf.pick");
        CountText.Text = Loc.Tf("pdf.pages", pageCount);
        OkButton.Content = Loc.T("dlg.ok");
        CancelButton.Content = Loc.T("dlg.cancel");

        _cells = new PageCell[pageCount];
        for (int i = 0; i < _cells.Length; i++)
            _cells[i] = new PageCell(i + 1);
        Pages.ItemsSource = _cells;
        Pages.SelectedIndex = 0;

        // Hooking waits until Loaded because no containers exist before layout, so an earlier scan
        // would queue only page 0 and the selection.
        Loaded += (_, _) => HookContainers();
        // ApplicationIdle lets the first layout and activation finish, so the selected item has a
        // container that can take focus.
        ContentRendered += (_, _) => Dispatcher.BeginInvoke(new System.Action(FocusSelectedPage),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>The selected page index, or -1 when none is selected.</summary>
    public int SelectedIndex => Pages.SelectedIndex;

    public static int? Show(Window owner, int pageCount, Func<int, SKBitmap?> renderThumb)
    {
        var dialog = new PdfPagesDialog(pageCount, renderThumb) { Owner = owner };
        // A dialog that is accepted with nothing selected still counts as a cancel.
        bool ok = dialog.ShowDialog() == true && dialog.SelectedIndex >= 0;
        // Stops the pump whatever the result, including Cancel, so background renders stop after
        // the current one.
        dialog.Stop();
        return ok ? dialog.SelectedIndex : null;
    }

    /// <summary>
    /// Watches the list for containers appearing — which happens as the user
    /// scrolls — and for the viewport itself scrolling, to queue thumbnails for
    /// the pages actually on screen.
    /// </summary>
    private void HookContainers()
    {
        Pages.ItemContainerGenerator.StatusChanged += (_, _) =>
        {
            if (Pages.ItemContainerGenerator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                return;
            NoteVisible();
        };
        Pages.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => NoteVisible()));
        NoteVisible();
    }

    /// <summary>Queues the first page, every page currently realised and the selected page.</summary>
    private void NoteVisible()
    {
        if (_closed) return;
        int count = _cells.Length;
        for (int i = 0; i < count; i++)
        {
            // With virtualisation this is non-null only for realised items, meaning the rows on
            // screen plus the recycling margin. Other pages stay unrendered until they scroll into
            // view.
            if (Pages.ItemContainerGenerator.ContainerFromIndex(i) is not null)
            {
                Want(i);
            }
        }
        // Whenever there is at least one page, page 0 is always queued.
        if (Pages.ItemContainerGenerator.ContainerFromIndex(0) is not null || count > 0)
            Want(0);

        // Make sure the selected page is queued as well.
        int selected = Pages.SelectedIndex;
        if (selected >= 0) Want(selected);
    }

    private void Want(int index)
    {
        lock (_queueGate)
        {
            if (!_wanted.Add(index)) return;
            _queue.Enqueue(index);
            if (_pumping) return;
            _pumping = true;
        }
        // Started outside the lock so the lock is never held across task scheduling.
        Task.Run(Pump);
    }

    /// <summary>
    /// Drains the queue on a background thread (the renderer is thread-safe),
    /// pushing each finished thumbnail to the UI as a frozen WriteableBitmap.
    /// </summary>
    private void Pump()
    {
        while (true)
        {
            int index;
            lock (_queueGate)
            {
                if (_closed || !_queue.TryDequeue(out index))
                {
                    _pumping = false;
                    return;
                }
            }
            // Reads Preview off the UI thread. It only skips work: a stale null just means the
            // page is rendered again.
            if (_cells[index].Preview is not null) continue;
            try
            {
                using SKBitmap? skia = _renderThumb(index);
                if (skia is null) continue;
                var bmp = ImageIO.ToWriteableBitmap(skia);
                // The bitmap is frozen so it can be built on this thread and still be used by the
                // UI thread's Image binding.
                if (bmp.CanFreeze) bmp.Freeze();
                // Marshalled to the UI thread because PropertyChanged drives the binding. The
                // _closed check drops results that arrive after the dialog stopped.
                Dispatcher.BeginInvoke(() => { if (!_closed) _cells[index].Preview = bmp; });
            }
            catch
            {
                // Leave the placeholder — the list still works without pictures.
            }
        }
    }

    private void Stop() => _closed = true;

    // ---- Interaction ------------------------------------------------------

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (Pages.SelectedIndex < 0)
            return;

        DialogResult = true;
    }

    private void Pages_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Pages.SelectedIndex >= 0)
            DialogResult = true;
    }

    /// <summary>
    /// Enter while the list has focus accepts the selection directly, so the default button is not
    /// needed.
    /// </summary>
    private void Pages_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Pages.SelectedIndex < 0)
            return;

        DialogResult = true;
        e.Handled = true;
    }

    /// <summary>
    /// Moves the selection one step and clamps it at both ends. The key is still marked handled at
    /// the edges, so the list's own navigation never wraps or moves focus out.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Up && e.Key != Key.Down)
            return;

        int next = Pages.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
        if (next < 0 || next >= Pages.Items.Count)
        {
            e.Handled = true;
            return;
        }

        Pages.SelectedIndex = next;
        Pages.ScrollIntoView(Pages.SelectedItem);
        // The container can be null if ScrollIntoView has not realised it yet. In that case only
        // the selection moves.
        if (Pages.ItemContainerGenerator.ContainerFromIndex(next) is ListBoxItem item)
            item.Focus();
        e.Handled = true;
    }

    /// <summary>Puts keyboard focus on the selected page once the dialog is
    /// actually active.</summary>
    private void FocusSelectedPage()
    {
        Activate();
        Pages.ScrollIntoView(Pages.SelectedItem);
        Pages.UpdateLayout();
        if (Pages.ItemContainerGenerator.ContainerFromIndex(Pages.SelectedIndex) is ListBoxItem item)
        {
            item.Focusable = true;
            item.Focus();
            return;
        }
        Pages.Focus();
    }

    private sealed class PageCell(int number) : INotifyPropertyChanged
    {
        private BitmapSource? _preview;
        public string Number { get; } = number.ToString();
        public BitmapSource? Preview
        {
            get => _preview;
            set
            {
                // Reference equality avoids redundant binding refreshes when the same bitmap is
                // set again.
                if (ReferenceEquals(_preview, value)) return;
                _preview = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Preview)));
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
