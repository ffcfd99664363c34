/*
 * Shows a full-display overlay where the user picks a rectangle to record. Every selection
 * coordinate stays in surface pixels, with the origin at the display's top-left, and is converted
 * to device-independent units only when visuals are placed. A press is classified into a zone that
 * stays fixed for the drag: drawing a new rectangle, moving it, moving the webcam box, or resizing
 * from a handle. Geometry changes mostly pass through Fit, which keeps the display edges and any
 * pinned aspect ratio. A background task lists other windows so hovering can offer a window-sized
 * selection, and Render rebuilds the dim, frame, handles, badges, banner and toolbar from the
 * shared state after each change. Start converts the selection back to absolute display pixels in
 * SelectedRegion and closes with a true dialog result, while Cancel clears it and closes with
 * false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using ScreenRecorder.Capture;
using ScreenRecorder.Models;
using ScreenRecorder.Native;

using Rectangle = System.Drawing.Rectangle;
using Point = System.Drawing.Point;

namespace ScreenRecorder.Views
{
    public partial class RegionSelectorWindow : Window
    {
        /// <summary>
        /// Smallest width or height, in surface pixels, for a selection, a resize result or a snap
        /// target; a drawn rectangle smaller than this is thrown away on release.
        /// </summary>
        private const int MinSize = 16;
        /// <summary>
        /// Pointer travel under this many pixels on both axes counts as a click, not a drag; a
        /// 3-pixel jitter, for example, leaves _dragMoved false.
        /// </summary>
        private const int ClickSlop = 4;

        /// <summary>
        /// Absolute display geometry, used to translate between absolute and surface pixels, to
        /// size the window and to name the display in the banner.
        /// </summary>
        private readonly DisplayInfo _display;
        /// <summary>
        /// Shared settings that also serve as the DataContext; the webcam fields are read for
        /// layout and written back when the webcam box is dragged.
        /// </summary>
        private readonly RecordingSettings _settings;

        /// <summary>Surface bounds in surface pixels — origin (0,0).</summary>
        private readonly Rectangle _bounds;
        /// <summary>Taskbar-free area in surface pixels.</summary>
        private readonly Rectangle _workArea;

        /// <summary>Snap targets, surface pixels, topmost window first. Background-loaded.</summary>
        private List<(string Title, Rectangle Bounds)> _snapTargets = new();

        // ---- Selection state (surface pixels) ----
        private Rectangle _selection = Rectangle.Empty;
        /// <summary>
        /// Width divided by height to hold, or null for free-form; at 16/9 a 1280-wide selection
        /// gets a height of 720.
        /// </summary>
        private double? _ratio;

        /// <summary>
        /// Set only in Start, to absolute display pixels, or in Cancel, to null; the caller reads
        /// it after the dialog closes.
        /// </summary>
        public Rectangle? SelectedRegion { get; private set; }

        /// <summary>
        /// The empty rectangle means nothing is chosen yet; that state shows the choose banner and
        /// the hover cutout instead of a frame.
        /// </summary>
        private bool IsAdjusting => !_selection.IsEmpty;
        /// <summary>
        /// Edge strips and handles built once by CreateResizeTargets; each Tag holds the Zone that
        /// ZoneAt reports when the element is hit.
        /// </summary>
        private readonly List<FrameworkElement> _resizeTargets = new();

        /// <summary>
        /// New draws a fresh rectangle, Move drags the selection, Webcam drags the camera box, and
        /// the compass values name the edge or corner being resized.
        /// </summary>
        private enum Zone
        {
            None, New, Move, Webcam,
            N, S, E, W, NE, NW, SE, SW
        }

        // ---- Drag state ----
        private Zone _dragZone;
        /// <summary>
        /// Pointer, selection and webcam box as they stood at press time; each move is applied as
        /// an offset from these, so rounding does not build up across events.
        /// </summary>
        private Point _dragStart;
        private Rectangle _dragStartSelection;
        private Rectangle _dragStartWebcam;
        /// <summary>
        /// Stays false until the pointer leaves the ClickSlop square, which separates a click from
        /// a drag on release.
        /// </summary>
        private bool _dragMoved;
        /// <summary>
        /// Window under the pointer while nothing is selected; a click without movement turns it
        /// into the selection.
        /// </summary>
        private (string Title, Rectangle Bounds)? _hover;

        /// <summary>
        /// Set once the toolbar is dragged by its grip; from then on PlaceToolbar leaves it where
        /// it was put, and it stays visible during drags.
        /// </summary>
        private bool _toolbarPinned;
        /// <summary>
        /// Grip press point and the toolbar's position at that moment, both in toolbar-layer DIPs,
        /// so moves are applied as offsets.
        /// </summary>
        private System.Windows.Point _gripStart;
        private System.Windows.Point _toolbarStart;
        /// <summary>
        /// Guards Finish against running twice and stops Render from touching visuals once a dialog
        /// result has been set.
        /// </summary>
        private bool _closing;

        public RegionSelectorWindow(DisplayInfo display, RecordingSettings settings, Rectangle? initialRegion = null, bool proFeatures = true)
        {
            InitializeComponent();
            // Without pro features the highlight and ripple toggles are hidden.
            if (!proFeatures)
            {
                HighlightToggle.Visibility = Visibility.Collapsed;
                RippleToggle.Visibility = Visibility.Collapsed;
            }
            _display = display;
            _settings = settings;

            // Surface coordinates start at zero; the display's absolute offset is subtracted on
            // the way in and added back in Start.
            _bounds = new Rectangle(0, 0, display.Bounds.Width, display.Bounds.Height);
            // Work area shifted into surface pixels; a display at (1920,0) sized 2560×1440 with a
            // work area at (1920,0) sized 2560×1392 gives (0,0,2560,1392).
            var workArea = new Rectangle(
                display.WorkArea.X - display.Bounds.X,
                display.WorkArea.Y - display.Bounds.Y,
                display.WorkArea.Width, display.WorkArea.Height);
            _workArea = Rectangle.Intersect(_bounds, workArea);
            // Falls back to the whole display when the work area doesn't overlap it, so toolbar
            // placement always has an area to stay within.
            if (_workArea.IsEmpty) _workArea = _bounds;

            DataContext = settings;
            BannerDisplay.Text = display.ShortName;

            // Carry a previous selection over, in this display's coordinates,
            // when it still fits here.
            if (initialRegion is { } prev)
            {
                // The previous region is given in absolute pixels and is shifted by this display's
                // origin.
                var local = new Rectangle(
                    prev.X - display.Bounds.X, prev.Y - display.Bounds.Y,
                    prev.Width, prev.Height);
                // Clipped to this display; a region lying mostly on another display can shrink
                // below MinSize and is then not carried over.
                local.Intersect(_bounds);
                if (local.Width >= MinSize && local.Height >= MinSize)
                    _selection = local;
            }

            // The handles must exist before the first Render, which sets their visibility and
            // position.
            CreateResizeTargets();

            // Webcam settings change via binding while the overlay is up —
            // redraw the webcam box when they do.
            _settings.PropertyChanged += OnSettingsChanged;

            Loaded += OnLoaded;
            // Starts listing windows at once; hovering before the list arrives finds no target and
            // just shows the cross cursor.
            LoadSnapTargetsInBackground();
        }

        /// <summary>
        /// The native handle exists from here, so this is the earliest point where the window can
        /// be sized to the display and its capture affinity set.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            CoverDisplay();

            // Excluded from capture unless the environment opts in.
            if (Environment.GetEnvironmentVariable("SCREENRECORDER_OVERLAY_CAPTURABLE") != "1")
            {
                // Asks Windows to leave this window out of screen captures; setting the variable
                // to 1 keeps the overlay capturable.
                NativeMethods.SetWindowDisplayAffinity(
                    new WindowInteropHelper(this).Handle,
                    NativeMethods.WDA_EXCLUDEFROMCAPTURE);
            }
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            // Deferred to a later dispatcher pass, after the DPI change has been handled, before
            // the display is re-covered and everything is redrawn at the new scale.
            Dispatcher.BeginInvoke(() =>
            {
                CoverDisplay();
                Render();
            });
        }

        /// <summary>
        /// Sizes the window through its native handle in absolute display pixels, leaving Z-order
        /// and activation unchanged. It returns quietly while there is no handle yet;
        /// OnSourceInitialized, OnLoaded and DPI changes each call it.
        /// </summary>
        private void CoverDisplay()
        {
            var handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero) return;

            // Exactly the display, covering the taskbar too.
            var b = _display.Bounds;
            NativeMethods.SetWindowPos(handle, IntPtr.Zero, b.X, b.Y, b.Width, b.Height,
                NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
        }

        /// <summary>
        /// Covers the display again, takes focus so the keyboard shortcuts work at once, and draws
        /// the first frame, which Render skips until IsLoaded.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            CoverDisplay();
            Activate();
            Focus();
            Render();
        }

        /// <summary>
        /// Lists the windows on this display, topmost first, off the UI thread.
        /// </summary>
        private void LoadSnapTargetsInBackground()
        {
            // Captured before Task.Run, so the worker reads only these locals.
            var display = _display.Bounds;
            int ownProcess = Environment.ProcessId;

            Task.Run(() =>
            {
                var list = new List<(string, Rectangle)>();

                try
                {
                    // Windows are given in Z order with this process id passed along. Too-small
                    // windows and windows not touching the display are skipped, and the rest are
                    // shifted into surface pixels.
                    foreach (var window in WindowInfo.InZOrder(ownProcess))
                    {
                        var b = window.GetBounds();
                        if (b.Width < MinSize || b.Height < MinSize) continue;
                        if (!b.IntersectsWith(display)) continue;

                        list.Add((window.Title,
                            new Rectangle(b.X - display.X, b.Y - display.Y, b.Width, b.Height)));
                    }
                }
                catch (Exception)
                {
                }

                // An exception ends the enumeration early; the windows collected up to that point
                // are still returned.
                return list;
            }).ContinueWith(t =>
            {
                // Runs on the UI synchronization context, so the list is swapped in on the thread
                // where UpdateHover reads it; a faulted or cancelled task leaves the earlier list.
                if (t.IsCompletedSuccessfully)
                    _snapTargets = t.Result; // topmost first
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // ---- Geometry helpers ----

        /// <summary>
        /// Device pixels per device-independent unit for this window.
        /// </summary>
        private double Scale =>
            PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;

        /// <summary>
        /// At 150% scale, DIP (100.4, 50) becomes (151, 75). The result is then clamped to 0
        /// through width and 0 through height, so a drag past an edge stops on that edge.
        /// </summary>
        private Point ToPixels(System.Windows.Point dip)
        {
            double s = Scale;
            return new Point(
                Math.Clamp((int)Math.Round(dip.X * s), 0, _bounds.Width),
                Math.Clamp((int)Math.Round(dip.Y * s), 0, _bounds.Height));
        }

        /// <summary>
        /// The inverse of ToPixels, without rounding; at scale 1.5 a 300-pixel width becomes 200
        /// DIPs.
        /// </summary>
        private Rect ToDips(Rectangle r)
        {
            double s = Scale;
            return new Rect(r.X / s, r.Y / s, r.Width / s, r.Height / s);
        }

        // ---- Surface pointer handling ----

        private void OnSurfaceMouseDown(object sender, MouseButtonEventArgs e)
        {
            var p = ToPixels(e.GetPosition(Surface));
            // The zone picked at press time stays fixed for the whole drag, even if the pointer
            // later crosses other handles.
            _dragZone = ZoneAt(e.OriginalSource as DependencyObject, p);
            _dragStart = p;
            _dragStartSelection = _selection;
            // Taken even when the press isn't on the webcam; WebcamRectangle returns empty when
            // there is no selection or the webcam is off.
            _dragStartWebcam = WebcamRectangle();
            _dragMoved = false;

            // Capturing keeps moves and the release coming to the surface even when the pointer
            // leaves it.
            Surface.CaptureMouse();
            e.Handled = true;
        }

        private void OnSurfaceMouseMove(object sender, MouseEventArgs e)
        {
            var p = ToPixels(e.GetPosition(Surface));

            // Without a pressed zone and capture this is only a hover, which updates the cursor
            // and the hovered window.
            if (_dragZone == Zone.None || !Surface.IsMouseCaptured)
            {
                UpdateHover(p, e.OriginalSource as DependencyObject);
                return;
            }

            int dx = p.X - _dragStart.X;
            int dy = p.Y - _dragStart.Y;
            // Nothing changes until the slop is exceeded; after that _dragMoved stays true, so
            // later small moves still apply.
            if (!_dragMoved && Math.Abs(dx) < ClickSlop && Math.Abs(dy) < ClickSlop)
                return;

            _dragMoved = true;
            // The hover hole is dropped once a drag is under way, so the dim follows the selection
            // instead.
            _hover = null;

            switch (_dragZone)
            {
                case Zone.New:
                    // Rebuilt from the press point on every move, so this always shows the full
                    // extent from the anchor.
                    _selection = DrawnRectangle(_dragStart, p);
                    break;

                case Zone.Move:
                    // Size is kept; Fit clamps the position, so dragging past the right edge
                    // leaves the selection flush against it.
                    _selection = Fit(new Rectangle(
                        _dragStartSelection.X + dx,
                        _dragStartSelection.Y + dy,
                        _dragStartSelection.Width,
                        _dragStartSelection.Height));
                    break;

                case Zone.Webcam:
                    // Writes the new position into the settings as fractions of the selection; the
                    // Render below then redraws the box.
                    PlaceWebcam(_dragStartWebcam.X + dx, _dragStartWebcam.Y + dy);
                    break;

                default:
                    // Every compass zone lands here, always measured from the selection at press
                    // time.
                    _selection = Resized(_dragZone, _dragStartSelection, dx, dy);
                    break;
            }

            Render();
        }

        private void OnSurfaceMouseUp(object sender, MouseButtonEventArgs e)
        {
            // A release without the surface's capture is not a surface drag and is ignored.
            if (!Surface.IsMouseCaptured) return;
            Surface.ReleaseMouseCapture();

            var zone = _dragZone;
            // Reset before Render, so Render no longer sees a drawing drag and shows the handles
            // and toolbar again.
            _dragZone = Zone.None;

            if (!_dragMoved)
            {
                if (zone == Zone.New && _hover is { } hover)
                {
                    // A click on an empty surface selects whatever is under it.
                    SetSelection(Rectangle.Intersect(hover.Bounds, _bounds), keepRatio: false);
                    // Cleared because the selection now provides the undimmed hole.
                    _hover = null;
                }
                // Other clicks never create a selection, and never dismiss anything.
            }
            else if (zone == Zone.New && (_selection.Width < MinSize || _selection.Height < MinSize))
            {
                // A stray drag doesn't throw away an existing selection.
                _selection = _dragStartSelection;
            }

            Render();
            e.Handled = true;
        }

        /// <summary>What the press landed on, from the visual under it, topmost first.</summary>
        private Zone ZoneAt(DependencyObject source, Point point)
        {
            // Walks from the hit visual up to the surface, and the first match wins. A handle
            // therefore beats Move, and the webcam box counts only while it is visible.
            for (var node = source; node != null && node != Surface; node = VisualTreeHelper.GetParent(node))
            {
                if (ReferenceEquals(node, WebcamBox) && WebcamBox.Visibility == Visibility.Visible)
                    return Zone.Webcam;

                if (node is FrameworkElement { Tag: Zone zone })
                    return zone;
            }

            // When nothing tagged is under the point, inside the selection means move and anywhere
            // else means draw anew.
            return IsAdjusting && _selection.Contains(point) ? Zone.Move : Zone.New;
        }

        /// <summary>Pointer not down: show the cursor for the zone, and the hover rectangle over an empty surface.</summary>
        private void UpdateHover(Point point, DependencyObject source)
        {
            var zone = ZoneAt(source, point);
            // Handles carry their own cursors; this sets only the surface's fallback under them.
            Surface.Cursor = zone == Zone.Move ? Cursors.SizeAll : Cursors.Cross;

            (string Title, Rectangle Bounds)? hover = null;

            if (zone == Zone.New)
            {
                // The first containing window wins, and since the list is topmost first that is
                // the window actually visible at the point.
                foreach (var target in _snapTargets)
                {
                    if (target.Bounds.Contains(point)) { hover = target; break; }
                }
            }

            // Redraws only when the hovered window changes, not on every pointer move.
            if (!Nullable.Equals(hover, _hover))
            {
                _hover = hover;
                Render();
            }
        }

        /// <summary>The selection as it will stand once the drag completes.</summary>
        private Rectangle DrawnRectangle(Point from, Point to)
        {
            // Free-form: the two points become opposite corners in any drag direction.
            if (_ratio is not { } ratio)
                return Rectangle.FromLTRB(
                    Math.Min(from.X, to.X), Math.Min(from.Y, to.Y),
                    Math.Max(from.X, to.X), Math.Max(from.Y, to.Y));

            // Width follows the horizontal drag, the anchor corner stays put.
            int w = Math.Abs(to.X - from.X);
            // Height follows from width. At 16/9, a drag 320 to the right gives 320×180 however
            // far the pointer moved vertically.
            int h = (int)Math.Round(w / ratio);

            // A leftward or upward drag puts the rectangle left of or above the anchor, so the
            // anchor stays its fixed corner.
            int x = to.X < from.X ? from.X - w : from.X;
            int y = to.Y < from.Y ? from.Y - h : from.Y;
            // Fit can shrink or shift the result at the display edges; only then does the anchor
            // corner move.
            return Fit(new Rectangle(x, y, w, h));
        }

        /// <summary>
        /// Dragging a handle. Pinned edges stay put; axis handles keep the
        /// perpendicular axis centred.
        /// </summary>
        private Rectangle Resized(Zone zone, Rectangle start, int dx, int dy)
        {
            // Each flag names the edge that stays fixed: a W, NW or SW drag keeps the east edge
            // and moves the west one.
            bool pinE = zone is Zone.W or Zone.NW or Zone.SW;
            bool pinW = zone is Zone.E or Zone.NE or Zone.SE;
            bool pinS = zone is Zone.N or Zone.NE or Zone.NW;
            bool pinN = zone is Zone.S or Zone.SE or Zone.SW;

            int left = start.Left, top = start.Top, right = start.Right, bottom = start.Bottom;

            // Each moving edge is clamped to the display and kept MinSize from the opposite edge.
            // With left 100 and right 300, dragging W by +250 stops the left edge at 284.
            if (pinE) left = Math.Clamp(left + dx, 0, right - MinSize);
            if (pinW) right = Math.Clamp(right + dx, left + MinSize, _bounds.Width);
            if (pinS) top = Math.Clamp(top + dy, 0, bottom - MinSize);
            if (pinN) bottom = Math.Clamp(bottom + dy, top + MinSize, _bounds.Height);

            var r = Rectangle.FromLTRB(left, top, right, bottom);

            if (_ratio is not { } ratio)
                return r;

            // Re-fit, holding the perpendicular axis centred.
            int w = r.Width, h = r.Height;
            // Vertical handles derive width from height; every other handle derives height from
            // width.
            if (zone is Zone.N or Zone.S)
                w = (int)Math.Round(h * ratio);
            else
                h = (int)Math.Round(w / ratio);

            // At ratio 2, dragging N on a 200×100 box at x 50 to a height of 150 gives width 300,
            // and x becomes 50 + (200−300)/2 = 0, keeping the centre.
            int nx = pinE ? r.Right - w : (zone is Zone.N or Zone.S) ? r.X + (r.Width - w) / 2 : r.X;
            int ny = pinS ? r.Bottom - h : (zone is Zone.E or Zone.W) ? r.Y + (r.Height - h) / 2 : r.Y;

            return Fit(new Rectangle(nx, ny, w, h));
        }

        /// <summary>Clamps inside the display and, with a ratio, back inside it without losing the ratio.</summary>
        private Rectangle Fit(Rectangle r)
        {
            // The size is clamped first, then the position, so the rectangle never reaches past
            // the display.
            int w = Math.Clamp(r.Width, MinSize, _bounds.Width);
            int h = Math.Clamp(r.Height, MinSize, _bounds.Height);

            if (_ratio is { } ratio)
            {
                // With a ratio the width is capped so the matching height still fits; a display
                // 1080 high at ratio 2 caps the width at 2160.
                w = Math.Min(w, (int)Math.Floor(_bounds.Height * ratio));
                h = (int)Math.Round(w / ratio);
                // A height under MinSize is raised to it, and the width is derived again from the
                // ratio.
                if (h < MinSize)
                {
                    h = MinSize;
                    w = (int)Math.Round(h * ratio);
                }
                // If the height still exceeds the display, it is pinned to the display height and
                // the width derived from it.
                if (h > _bounds.Height)
                {
                    h = _bounds.Height;
                    w = (int)Math.Round(h * ratio);
                }
            }

            // Position is clamped only after the size is final, so the rectangle keeps its size
            // and slides back onto the display.
            int x = Math.Clamp(r.X, 0, _bounds.Width - w);
            int y = Math.Clamp(r.Y, 0, _bounds.Height - h);
            return new Rectangle(x, y, w, h);
        }

        /// <summary>
        /// Rectangles under MinSize are ignored. Without keepRatio the ratio is cleared and the
        /// rectangle used as is, which lets a clicked window keep its exact size.
        /// </summary>
        private void SetSelection(Rectangle rect, bool keepRatio)
        {
            if (rect.Width < MinSize || rect.Height < MinSize) return;
            if (!keepRatio) _ratio = null;
            _selection = keepRatio ? Fit(rect) : rect;
            Render();
        }

        private void SelectWholeDisplay()
        {
            // "Whole display" is not a ratio choice — no ratio stays active.
            _ratio = null;
            // The selection equals _bounds exactly, which Render reports as the whole-display
            // state.
            _selection = _bounds;
            Render();
        }

        private void ApplyRatio(double? ratio)
        {
            _ratio = ratio;

            // With no selection, or when switching to free-form, only the ratio is stored; it
            // applies to the next drawing.
            if (IsAdjusting && ratio is { } r)
            {
                // Keep the current width, shape it to the ratio, keep the centre.
                int w = _selection.Width;
                // An 800×600 selection at 16/9 becomes 800×450, moved down by 75 to keep its
                // centre.
                int h = (int)Math.Round(w / r);
                // When the derived height exceeds the display, the height is pinned and the width
                // is derived from it instead.
                if (h > _bounds.Height)
                {
                    h = _bounds.Height;
                    w = (int)Math.Round(h * r);
                }

                int x = _selection.X + (_selection.Width - w) / 2;
                int y = _selection.Y + (_selection.Height - h) / 2;
                _selection = Fit(new Rectangle(x, y, w, h));
            }

            Render();
        }

        /// <summary>
        /// Tags are parsed with the invariant culture; a missing, non-numeric, zero or negative tag
        /// yields null, the free-form value that RenderToolbar checks when no ratio is set.
        /// </summary>
        private static double? ParseRatio(object? tag)
        {
            return double.TryParse(tag?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0
                ? v
                : null;
        }

        // ---- Webcam placement (surface pixels, inside the surface) ----

        /// <summary>Where the webcam cutout sits, in surface pixels; empty when it can't fit or is off.</summary>
        private Rectangle WebcamRectangle()
        {
            // No box while nothing is selected or the webcam is off.
            if (!IsAdjusting || !_settings.WebcamEnabled) return Rectangle.Empty;

            // WebcamLayout.Compute returns a box relative to the selection's top-left, and it is
            // shifted here into surface pixels.
            var r = WebcamLayout.Compute(_selection.Width, _selection.Height, 16, 9, _settings);
            if (r.IsEmpty) return r;

            return new Rectangle(_selection.X + r.X, _selection.Y + r.Y, r.Width, r.Height);
        }

        /// <summary>
        /// Stores the box's top-left as fractions of the selection; with the selection at x 100 and
        /// 800 wide, a box at x 500 gives 0.5. Render is not called here.
        /// </summary>
        private void PlaceWebcam(int x, int y)
        {
            if (!IsAdjusting) return;

            _settings.WebcamCustomX = (double)(x - _selection.X) / _selection.Width;
            _settings.WebcamCustomY = (double)(y - _selection.Y) / _selection.Height;
            _settings.WebcamPosition = WebcamPosition.Custom;
        }

        private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only the webcam properties trigger a redraw, which is queued on the dispatcher
            // rather than drawn inline.
            if (e.PropertyName is nameof(RecordingSettings.WebcamEnabled)
                               or nameof(RecordingSettings.WebcamPosition)
                               or nameof(RecordingSettings.WebcamScale)
                               or nameof(RecordingSettings.WebcamCustomX)
                               or nameof(RecordingSettings.WebcamCustomY))
            {
                Dispatcher.BeginInvoke(Render);
            }
        }

        private void CreateResizeTargets()
        {
            // Handles are inserted just before the webcam box, so it stays above all of them among
            // the surface's children.
            int i = Surface.Children.IndexOf(WebcamBox);

            // Edge strips go in first, so the handles inserted after them sit on top where the two
            // overlap.
            foreach (var z in new[] { Zone.N, Zone.S, Zone.E, Zone.W }) // Edges under corners
            {
                var l = new Border { Background = Brushes.Transparent, Tag = z, Cursor = CursorFor(z) };
                Surface.Children.Insert(i++, l);
                _resizeTargets.Add(l);
            }

            // Eight visible handles, four corners and four edge midpoints, each an 18-DIP
            // transparent hit area holding a 10-DIP white square.
            foreach (var z in new[] { Zone.NW, Zone.N, Zone.NE, Zone.E, Zone.SE, Zone.S, Zone.SW, Zone.W })
            {
                var corner = new Border
                {
                    Width = 18, Height = 18, Background = Brushes.Transparent,
                    Tag = z, Cursor = CursorFor(z),
                    Child = new System.Windows.Shapes.Rectangle
                    {
                        Width = 10, Height = 10, RadiusX = 2, RadiusY = 2,
                        Fill = Brushes.White, StrokeThickness = 1.5,
                        Stroke = (Brush)FindResource("Accent")
                    }
                };
                Surface.Children.Insert(i++, corner);
                _resizeTargets.Add(corner);
            }
        }

        private static Cursor CursorFor(Zone zone) => zone switch
        {
            Zone.N or Zone.S => Cursors.SizeNS,
            Zone.E or Zone.W => Cursors.SizeWE,
            Zone.NW or Zone.SE => Cursors.SizeNWSE,
            _ => Cursors.SizeNESW
        };

        // ---- Rendering ----

        private void Render()
        {
            // Skipped while closing and before load, when the surface has no size yet.
            if (_closing || !IsLoaded) return;

            var sizeDip = new Rect(0, 0, Surface.ActualWidth, Surface.ActualHeight);

            // True only once a new rectangle has really been dragged, not on the press itself.
            bool drawingNew = _dragZone == Zone.New && _dragMoved;
            bool adjusting = IsAdjusting;
            // Whole means the selection matches the display exactly, which changes the banner,
            // badge text and guides.
            bool whole = adjusting && _selection == _bounds;

            // ---- The dim, with a hole for the selection or the hovered window ----
            Rectangle? cutout = adjusting ? _selection : _hover is { } hover ? hover.Bounds : null;

            // The EvenOdd fill cuts the inner rectangle out of the full-surface dim, leaving the
            // selection or hovered window undimmed.
            var geometry = new GeometryGroup { FillRule = FillRule.EvenOdd };
            geometry.Children.Add(new RectangleGeometry(sizeDip));
            if (cutout is { } frame)
                geometry.Children.Add(new RectangleGeometry(ToDips(Rectangle.Intersect(frame, _bounds))));

            Dim.Data = geometry;

            RenderHover();
            RenderSelection(adjusting, drawingNew, whole);
            RenderBanner(adjusting, whole);
            RenderToolbar(adjusting, whole);
        }

        private void RenderHover()
        {
            if (_hover is not { } hover)
            {
                HoverBox.Visibility = HoverLabel.Visibility = Visibility.Collapsed;
                return;
            }

            // Clipped to the display, so a window partly off this display is framed only where it
            // shows.
            var r = ToDips(Rectangle.Intersect(hover.Bounds, _bounds));

            HoverBox.Visibility = HoverLabel.Visibility = Visibility.Visible;
            Canvas.SetLeft(HoverBox, r.X);
            Canvas.SetTop(HoverBox, r.Y);
            HoverBox.Width = r.Width;
            HoverBox.Height = r.Height;

            HoverTitle.Text = hover.Title;
            var clipped = Rectangle.Intersect(hover.Bounds, _bounds);
            HoverSize.Text = $"{clipped.Width} × {clipped.Height}";

            // Clear the banner when the window's top edge is under it.
            HoverLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The label prefers to sit 6 DIPs above the window, unless that would overlap the
            // banner plus an 8-DIP margin.
            double above = r.Y - HoverLabel.DesiredSize.Height - 6;
            double bannerBottom = Banner.Margin.Top + Banner.ActualHeight + 8;

            // When there's no room above, it moves 12 DIPs inside the window and below the banner,
            // and it is kept within the surface width.
            Canvas.SetLeft(HoverLabel, Math.Clamp(r.X + (above >= bannerBottom ? 0 : 12), 0,
                Math.Max(0, Surface.ActualWidth - HoverLabel.DesiredSize.Width)));
            Canvas.SetTop(HoverLabel, above >= bannerBottom ? above : Math.Max(r.Y + 12, bannerBottom));
        }

        private void RenderSelection(bool adjusting, bool drawingNew, bool whole)
        {
            var vis = adjusting ? Visibility.Visible : Visibility.Collapsed;
            SelectionFrame.Visibility = vis;
            Badges.Visibility = vis;

            // Handles are hidden while a new rectangle is being drawn and shown for any existing
            // selection.
            bool edit = adjusting && !drawingNew;
            foreach (var thumb in _resizeTargets) thumb.Visibility = edit ? Visibility.Visible : Visibility.Collapsed;
            if (!adjusting)
            {
                WebcamBox.Visibility = Visibility.Collapsed;
                return;
            }

            var r = ToDips(_selection);
            Canvas.SetLeft(SelectionFrame, r.X);
            Canvas.SetTop(SelectionFrame, r.Y);
            SelectionFrame.Width = r.Width;
            SelectionFrame.Height = r.Height;

            // Guides appear only on selections larger than 160×100 DIPs, and never for the whole
            // display.
            Guides.Visibility = r.Width > 160 && r.Height > 100 && !whole ? Visibility.Visible : Visibility.Collapsed;

            PlaceResizeTargets(r);

            // Don't stack a draggable object under a pointer that is only
            // *drawing* one end of a brand-new selection.
            var webcam = WebcamRectangle();
            // The box is hidden while drawing, but its position is still updated so it reappears
            // in place.
            WebcamBox.Visibility = webcam.IsEmpty || drawingNew ? Visibility.Collapsed : Visibility.Visible;
            if (!webcam.IsEmpty)
            {
                var w = ToDips(webcam);
                Canvas.SetLeft(WebcamBox, w.X);
                Canvas.SetTop(WebcamBox, w.Y);
                WebcamBox.Width = w.Width;
                WebcamBox.Height = w.Height;
            }

            SizeBadge.Text = $"{_selection.Width} × {_selection.Height}";
            // The whole display is named instead of showing position 0,0.
            PositionBadge.Text = whole ? "Whole " + _display.ShortName : $"x {_selection.X}  y {_selection.Y}";

            // Inside the selection when there's no room above it.
            Badges.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double above = r.Y - Badges.DesiredSize.Height - 6;
            // The badges move inside the selection when less than 4 DIPs would remain above them.
            bool inside = above < 4;

            Canvas.SetLeft(Badges, Math.Clamp(inside ? r.X + 12 : r.X, 4,
                Math.Max(4, Surface.ActualWidth - Badges.DesiredSize.Width - 4)));
            Canvas.SetTop(Badges, inside ? r.Y + 12 : above);
        }

        /// <summary>
        /// Edge strips are the Borders without a child: 8 DIPs thick, inset 10 from each corner and
        /// clamped onto the surface. Handles are centred by subtracting 9, half their 18-DIP size,
        /// and kept between −4 and 14 DIPs short of the far edges, so most of each stays on screen.
        /// </summary>
        private void PlaceResizeTargets(Rect r)
        {
            double sw = Surface.ActualWidth;
            double sh = Surface.ActualHeight;
            double cx = r.X + r.Width / 2;
            double cy = r.Y + r.Height / 2;

            foreach (var item in _resizeTargets)
            {
                var z = (Zone)item.Tag;
                if (item is Border { Child: null } line)
                {
                    var seg = z switch
                    {
                        Zone.N => new Rect(r.X + 10, r.Y - 4, Math.Max(0, r.Width - 20), 8),
                        Zone.S => new Rect(r.X + 10, r.Bottom - 4, Math.Max(0, r.Width - 20), 8),
                        Zone.W => new Rect(r.X - 4, r.Y + 10, 8, Math.Max(0, r.Height - 20)),
                        _ => new Rect(r.Right - 4, r.Y + 10, 8, Math.Max(0, r.Height - 20))
                    };
                    seg.X = Math.Clamp(seg.X, 0, Math.Max(0, sw - seg.Width));
                    seg.Y = Math.Clamp(seg.Y, 0, Math.Max(0, sh - seg.Height));
                    Canvas.SetLeft(line, seg.X);
                    Canvas.SetTop(line, seg.Y);
                    line.Width = seg.Width;
                    line.Height = seg.Height;
                    continue;
                }

                double x = z switch
                {
                    Zone.W or Zone.NW or Zone.SW => r.X,
                    Zone.N or Zone.S => cx,
                    _ => r.Right
                };
                double y = z switch
                {
                    Zone.N or Zone.NE or Zone.NW => r.Y,
                    Zone.E or Zone.W => cy,
                    _ => r.Bottom
                };

                Canvas.SetLeft(item, Math.Clamp(x - 9, -4, sw - 14));
                Canvas.SetTop(item, Math.Clamp(y - 9, -4, sh - 14));
            }
        }

        private void RenderBanner(bool adjusting, bool whole)
        {
            BannerChoose.Visibility = adjusting ? Visibility.Collapsed : Visibility.Visible;
            // Adjusting and whole are mutually exclusive banner texts; choose shows only before
            // any selection exists.
            BannerAdjust.Visibility = adjusting && !whole ? Visibility.Visible : Visibility.Collapsed;
            BannerWhole.Visibility = whole ? Visibility.Visible : Visibility.Collapsed;

            var camVis = _settings.WebcamEnabled ? Visibility.Visible : Visibility.Collapsed;
            BannerWebcamHint.Visibility = BannerWebcamDot.Visibility = camVis;
        }

        private void RenderToolbar(bool adjusting, bool whole)
        {
            bool drawing = _dragZone != Zone.None && _dragMoved;
            // Shown while a selection exists and hidden during any drag, unless the user has
            // pinned it.
            Toolbar.Visibility = adjusting && (!drawing || _toolbarPinned) ? Visibility.Visible : Visibility.Collapsed;
            if (!adjusting) return;

            // Reflect the selection back into the fields, except the one being typed in.
            if (!WidthBox.IsKeyboardFocused)
                WidthBox.Text = _selection.Width.ToString(CultureInfo.InvariantCulture);
            if (!HeightBox.IsKeyboardFocused)
                HeightBox.Text = _selection.Height.ToString(CultureInfo.InvariantCulture);

            WholeDisplayButton.IsChecked = whole;

            // Ratios are compared with a small tolerance, since tags parse to doubles; a button
            // without a numeric tag is checked when no ratio is set.
            foreach (var b in RatioButtons.Children.OfType<ToggleButton>())
            {
                double? value = ParseRatio(b.Tag);
                b.IsChecked = value is { } v
                    ? _ratio is { } cur && Math.Abs(cur - v) < 0.000001
                    : _ratio is null;
            }

            // Start is offered only for a selection of at least MinSize in both directions.
            StartButton.IsEnabled = _selection.Width >= MinSize && _selection.Height >= MinSize;

            // An unpinned toolbar follows the selection, while a pinned one stays where the user
            // dropped it.
            if (Toolbar.Visibility == Visibility.Visible && !_toolbarPinned)
                PlaceToolbar();
        }

        /// <summary>
        /// Prefers a spot 12 DIPs below the selection, then above it, and otherwise inside it near
        /// the foot, always within the work area with an 8-DIP margin.
        /// </summary>
        private void PlaceToolbar()
        {
            Toolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var size = Toolbar.DesiredSize;

            var r = ToDips(_selection);
            var area = ToDips(_workArea);
            double gap = 12;

            double x = r.X + r.Width / 2 - size.Width / 2;
            // Centred under the selection; the Max keeps the clamp range valid when the toolbar is
            // wider than the work area.
            x = Math.Clamp(x, area.X + 8, Math.Max(area.X + 8, area.Right - size.Width - 8));

            double y;
            if (r.Bottom + gap + size.Height <= area.Bottom - 8)
                y = r.Bottom + gap;
            else if (r.Y - gap - size.Height >= area.Y + 8)
                y = r.Y - gap - size.Height;
            else
                y = Math.Min(r.Bottom, area.Bottom) - size.Height - 24; // tall selection: inside at the foot

            Canvas.SetLeft(Toolbar, x);
            // Never above the work area's top margin, even for the inside-foot case on a short
            // work area.
            Canvas.SetTop(Toolbar, Math.Max(area.Y + 8, y));
        }

        private void OnGripMouseDown(object sender, MouseButtonEventArgs e)
        {
            _gripStart = e.GetPosition(ToolbarLayer);
            // Reads the toolbar's current Canvas position, which PlaceToolbar has set while it is
            // unpinned.
            _toolbarStart = new System.Windows.Point(Canvas.GetLeft(Toolbar), Canvas.GetTop(Toolbar));
            Grip.CaptureMouse();
            e.Handled = true;
        }

        private void OnGripMouseMove(object sender, MouseEventArgs e)
        {
            if (!Grip.IsMouseCaptured) return;

            var p = e.GetPosition(ToolbarLayer);
            // Any grip drag pins the toolbar, and the move keeps it inside the toolbar layer.
            _toolbarPinned = true;

            Canvas.SetLeft(Toolbar, Math.Clamp(_toolbarStart.X + p.X - _gripStart.X, 0,
                Math.Max(0, ToolbarLayer.ActualWidth - Toolbar.ActualWidth)));
            Canvas.SetTop(Toolbar, Math.Clamp(_toolbarStart.Y + p.Y - _gripStart.Y, 0,
                Math.Max(0, ToolbarLayer.ActualHeight - Toolbar.ActualHeight)));
        }

        private void OnGripMouseUp(object sender, MouseButtonEventArgs e)
        {
            Grip.ReleaseMouseCapture();
        }

        private void OnWholeDisplayClick(object sender, RoutedEventArgs e) => SelectWholeDisplay();

        private void OnRatioClick(object sender, RoutedEventArgs e)
        {
            // Each ratio button's Tag holds its ratio; a tag that doesn't parse switches to
            // free-form.
            ApplyRatio(ParseRatio(((FrameworkElement)sender).Tag));
        }

        private void OnSizeBoxKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                case Key.Tab:
                    CommitSize((TextBox)sender);
                    // Enter commits and moves focus to the window so the next Enter starts
                    // recording; Tab commits and lets focus move on.
                    if (e.Key == Key.Enter) { Keyboard.Focus(this); e.Handled = true; }
                    break;

                // Escape puts back the current size, leaves the field and redraws without
                // committing the typed text.
                case Key.Escape:
                    ((TextBox)sender).Text = (Equals(sender, WidthBox) ? _selection.Width : _selection.Height)
                        .ToString(CultureInfo.InvariantCulture);
                    Keyboard.Focus(this);
                    Render();
                    e.Handled = true;
                    break;
            }
        }

        private void OnSizeBoxLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            CommitSize((TextBox)sender);
        }

        /// <summary>
        /// Commits only while a selection exists; the position is kept and Fit applies the limits.
        /// </summary>
        private void CommitSize(TextBox box)
        {
            if (!IsAdjusting) return;

            // Unparseable text is dropped, and Render writes the actual size back into the field
            // once it no longer has focus.
            if (!int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                Render();
                return;
            }

            int w = _selection.Width, h = _selection.Height;
            if (Equals(box, WidthBox))
            {
                w = Math.Clamp(value, MinSize, _bounds.Width);
                // With a ratio the other side follows: a width of 1280 at 16/9 sets the height to
                // 720.
                if (_ratio is { } ratio) h = (int)Math.Round(w / ratio);
            }
            else
            {
                h = Math.Clamp(value, MinSize, _bounds.Height);
                if (_ratio is { } ratio) w = (int)Math.Round(h * ratio);
            }

            // Fit may shift the rectangle back onto the display if the new size pushes it over an
            // edge.
            _selection = Fit(new Rectangle(_selection.X, _selection.Y, w, h));
            Render();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e) => Cancel();
        private void OnStartClick(object sender, RoutedEventArgs e) => Start();

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Handled) return;
            // While a text field has focus, Enter, Escape, Space and the arrows stay with that
            // field.
            if (Keyboard.FocusedElement is TextBox) return; // keys belong to the field

            switch (e.Key)
            {
                case Key.Escape:
                    Cancel();
                    e.Handled = true;
                    break;

                case Key.Enter:
                    // Enter is swallowed even with nothing selected, so it never reaches other
                    // controls.
                    if (IsAdjusting) Start();
                    e.Handled = true;
                    break;

                case Key.Space:
                    // Space always selects the whole display and clears any ratio.
                    SelectWholeDisplay();
                    e.Handled = true;
                    break;

                case Key.Left:
                case Key.Right:
                case Key.Up:
                case Key.Down:
                    // Arrow keys move the selection by 1 pixel, or by 10 with Shift, only while
                    // one exists.
                    if (IsAdjusting)
                    {
                        // Shift steps 10.
                        int step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
                        int dx = e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0;
                        int dy = e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0;

                        // Fit, not just clamp, so a pinned ratio is kept.
                        _selection = Fit(new Rectangle(_selection.X + dx, _selection.Y + dy,
                                                       _selection.Width, _selection.Height));
                        Render();
                        e.Handled = true;
                    }
                    break;
            }
        }

        /// <summary>The global display hotkey confirms a selection in progress.</summary>
        public void StartFromHotkey()
        {
            // Ignored until a selection exists, so the hotkey can't confirm an empty overlay.
            if (IsAdjusting) Start();
        }

        private void Start()
        {
            // Rejects repeat calls after closing and selections under MinSize.
            if (_closing || !IsAdjusting || _selection.Width < MinSize || _selection.Height < MinSize) return;

            // A value still being typed is committed first, so the region matches what the field
            // shows.
            if (Keyboard.FocusedElement is TextBox box) CommitSize(box);

            // Back to absolute pixels by adding the display origin that the constructor
            // subtracted.
            SelectedRegion = new Rectangle(
                _display.Bounds.X + _selection.X,
                _display.Bounds.Y + _selection.Y,
                _selection.Width,
                _selection.Height);

            Finish(true);
        }

        private void Cancel()
        {
            SelectedRegion = null;
            Finish(false);
        }

        /// <summary>
        /// Unsubscribes from settings changes, and setting DialogResult closes a window opened with
        /// ShowDialog.
        /// </summary>
        private void Finish(bool result)
        {
            if (_closing) return;
            _closing = true;

            _settings.PropertyChanged -= OnSettingsChanged;
            DialogResult = result;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unsubscribes again for closes that bypass Finish; removing a handler that is no
            // longer attached does nothing.
            _settings.PropertyChanged -= OnSettingsChanged;
            base.OnClosed(e);
        }
    }
}
