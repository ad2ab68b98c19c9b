/*
 * Renders an audio document's peak envelope as a zoomable timeline with a time ruler, a
 * highlighted trim selection and a playhead, and turns mouse input into selection, seek and view
 * changes. Times are stored in seconds and mapped to pixels through the visible window by X and T,
 * so every drawing step and hit test depends on that window. SetSelection and SetView clamp what
 * they store, redraw, and raise SelectionChanged or ViewChanged; the mouse and wheel handlers go
 * through them. The envelope geometry is cached for one view window and size and rebuilt lazily
 * during OnRender. Assigning Doc resets the view, the selection and the playhead to cover the
 * whole track.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TripperSnipper;

/// <summary>
/// Waveform + ruler + draggable trim selection, drawn via DrawingContext.
/// The selection fills the full waveform height. Coordinates are in DIPs.
///
/// Layout:
///   0‥H-R   waveform area
///   H-R‥H   ruler
/// where H = ActualHeight and R = RulerHeight.
/// </summary>
public sealed class WaveformView : FrameworkElement {
    /// <summary>
    /// The flag is false for each intermediate change made through SetSelection and true once a
    /// drag ends, so listeners can defer costly work until release.
    /// </summary>
    public event Action<bool>? SelectionChanged;   // bool = drag finished?
    /// <summary>
    /// Raised with a time clamped to the track when a press and release stay within 4 px, i.e. a
    /// click rather than a drag.
    /// </summary>
    public event Action<double>? SeekRequested;
    /// <summary>
    /// Carries no arguments; listeners read ViewStart and ViewEnd after a reset or pan/zoom.
    /// </summary>
    public event Action? ViewChanged;

    /// <summary>
    /// While null, nothing beyond the frame is drawn and every mouse handler returns early.
    /// </summary>
    private AudioDoc? _doc;
    private double _selStart, _selEnd;   // seconds
    private double _playhead;            // seconds
    /// <summary>
    /// Starts at 0..1 so ViewLength is non-zero before a document arrives.
    /// </summary>
    private double _viewStart, _viewEnd = 1.0;      // visible time window
    /// <summary>
    /// Cached envelope plus the view start, view end, width and height it was built for; any
    /// mismatch triggers a rebuild.
    /// </summary>
    private Geometry? _wave; private (double s, double e, double w, double h) _waveKey;
    /// <summary>
    /// Current pointer gesture; it leaves None only between button down and button up or capture
    /// loss.
    /// </summary>
    private Drag _drag = Drag.None;
    /// <summary>
    /// Pointer x at button down, and the time a new-selection drag grows from.
    /// </summary>
    private double _downX, _anchor;

    // ───── Chrome ───────────────────────────────────────────────────────
    private const double RulerHeight = 22;   // time ruler strip (always visible)
    private const double GrabPixels = 8;     // hit distance for boundary grabs
    /// <summary>
    /// Shortest allowed selection in seconds, also the finest ruler interval.
    /// </summary>
    public const double MinLength = 0.01;

    /// <summary>
    /// Freezing makes these shared static brushes and pens immutable so WPF does not track changes
    /// to them.
    /// </summary>
    private static readonly Brush FieldBrush = Freeze(new SolidColorBrush(Color.FromRgb(15, 13, 12)));
    private static readonly Pen   BorderPen  = Freeze(new Pen(new SolidColorBrush(Color.FromRgb(58, 48, 42)), 1));
    private static readonly Pen   GridPen    = Freeze(new Pen(new SolidColorBrush(Color.FromArgb(80, 58, 48, 42)), 1));
    private static readonly Pen   TickPen    = Freeze(new Pen(new SolidColorBrush(Color.FromRgb(78, 64, 56)), 1));
    private static readonly Brush WaveDim    = Freeze(new SolidColorBrush(Color.FromRgb(74, 63, 54)));
    private static readonly Brush SelFill    = Freeze(new SolidColorBrush(Color.FromArgb(28, 255, 154, 46)));
    private static readonly Brush Shade      = Freeze(new SolidColorBrush(Color.FromArgb(85, 5, 4, 4)));
    private static readonly Brush AccentBrush= Freeze(new SolidColorBrush(Color.FromRgb(255, 154, 46)));
    private static readonly Brush HandleGlow = Freeze(new SolidColorBrush(Color.FromArgb(64, 255, 154, 46)));
    private static readonly Brush LabelBrush = Freeze(new SolidColorBrush(Color.FromRgb(122, 106, 94)));
    private static readonly Brush PlayheadBrush=Freeze(new SolidColorBrush(Color.FromRgb(127, 227, 194)));
    private static readonly Brush WaveLit    = Freeze(new LinearGradientBrush(new GradientStopCollection {
        new GradientStop(Color.FromRgb(255, 122, 26), 0.0),
        new GradientStop(Color.FromRgb(255, 208, 138), 0.5),
        new GradientStop(Color.FromRgb(255, 122, 26), 1.0),
    }, 90));
    private static readonly Typeface LabelFace = new Typeface("Consolas");

    public WaveformView() {
        // Focusable lets a click take keyboard focus; the null style hides the dashed focus
        // rectangle.
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
        SnapsToDevicePixels = true;
    }

    public AudioDoc? Doc {
        get => _doc;
        set {
            // Clearing _wave forces the envelope to be rebuilt from the new peaks.
            _doc = value;
            _wave = null;
            _viewStart = 0;
            // Math.Max keeps the view at least MinLength long even for a null or zero-length
            // track.
            _viewEnd = Math.Max(MinLength, value?.Seconds ?? 1.0);
            _selStart = 0;
            _selEnd = value?.Seconds ?? 0;
            _playhead = 0;
            InvalidateVisual();
            ViewChanged?.Invoke();
        }
    }

    public double Duration => _doc?.Seconds ?? 0;
    public double SelStart => _selStart;
    public double SelEnd => _selEnd;
    public double ViewStart => _viewStart;
    public double ViewEnd => _viewEnd;
    public double ViewLength => _viewEnd - _viewStart;

    /// <summary>
    /// Changes under a microsecond are ignored so tiny playback updates do not trigger redraws.
    /// </summary>
    public double Playhead { get => _playhead; set { if (Math.Abs(value - _playhead) < 1e-6) return; _playhead = value; InvalidateVisual(); } }

    public bool SetSelection(double start, double end) {
        double dur = Duration;
        // Start stays at least MinLength before the track end and end at least MinLength after
        // start; with a 10 s track, (-1, 12) becomes (0, 10) and (9.999, 9.999) becomes (9.99,
        // 10).
        start = Math.Clamp(start, 0, Math.Max(0, dur - MinLength));
        end = Math.Clamp(end, start + MinLength, Math.Max(start + MinLength, dur));
        // Returns false with no redraw or event when nothing moved, so callers can tell whether
        // the selection changed.
        if (Math.Abs(start - _selStart) < 1e-9 && Math.Abs(end - _selEnd) < 1e-9) return false;
        _selStart = start; _selEnd = end;
        InvalidateVisual();
        SelectionChanged?.Invoke(false);
        return true;
    }

    /// <summary>Pan / zoom. The visible window is clamped to the track so the
    /// ruler never shows labels for time the track doesn't have.</summary>
    public void SetView(double start, double length) {
        double dur = Math.Max(MinLength, Duration);
        // Length is kept between 0.05 s (or the track length if shorter) and the whole track;
        // start is then pulled back so the window ends inside the track, e.g. 10 s from 95 s in a
        // 100 s track becomes 90–100 s.
        length = Math.Clamp(length, Math.Min(0.05, dur), dur);
        start = Math.Clamp(start, 0, dur - length);
        _viewStart = start;
        _viewEnd = start + length;
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    /// <summary>Zoom by factor <paramref name="factor"/> around a time.</summary>
    public void ZoomAround(double time, double factor) {
        double len = ViewLength * factor;
        // ratio is the anchor time's position across the window; reusing it keeps that time under
        // the same pixel. Window 0–10 s, time 4, factor 0.8: length 8, start 4 − 0.4·8 = 0.8, and
        // 4 s stays 40 % across.
        double ratio = ViewLength > 0 ? (time - _viewStart) / ViewLength : 0.5;
        SetView(time - ratio * len, len);
    }

    public void ShowAll() => SetView(0, Duration);

    /// <summary>Zoom so the selection padded by 6 % on each side is visible.</summary>
    public void ShowSelection() {
        // A 10–20 s selection gives pad 0.6 and a view of 9.4–20.6 s before SetView clamping.
        double pad = (_selEnd - _selStart) * 0.06;
        SetView(_selStart - pad, (_selEnd - _selStart) + 2 * pad);
    }

    /// <summary>Scroll so the given time is visible.</summary>
    public void Reveal(double time) {
        // Only scrolls when the time is off screen, placing it 10 % in from the left edge at the
        // current zoom.
        if (time < _viewStart || time > _viewEnd) SetView(time - ViewLength * 0.1, ViewLength);
    }

    /// <summary>
    /// X maps seconds to pixels and T maps back; T uses Math.Max(1, …) so a zero width does not
    /// divide by zero.
    /// </summary>
    private double X(double t) => ViewLength > 0 ? (t - _viewStart) / ViewLength * ActualWidth : 0;
    private double T(double x) => _viewStart + x / Math.Max(1, ActualWidth) * ViewLength;

    protected override void OnRender(DrawingContext dc) {
        double w = ActualWidth, h = ActualHeight;
        // Too small to hold the ruler and a waveform, so nothing is drawn at all.
        if (w < 4 || h < 32) return;

        dc.DrawRoundedRectangle(FieldBrush, BorderPen, new Rect(0.5, 0.5, w - 1, h - 1), 6, 6);
        if (_doc is null) return;

        double waveH = h - RulerHeight;

        // Keeps everything below inside the rounded frame; the matching Pop closes OnRender.
        dc.PushClip(new RectangleGeometry(new Rect(1, 1, w - 2, h - 2), 6, 6));

        DrawRuler(dc, w, h, waveH);

        // centre line, faint
        dc.DrawLine(GridPen,
            new Point(0, Math.Round(waveH / 2) + 0.5),
            new Point(w, Math.Round(waveH / 2) + 0.5));

        Geometry wave = WaveGeometry(w, waveH);

        // The selection fills the full height, so it's a plain rectangle.
        double px0 = X(_selStart), px1 = X(_selEnd);
        // Boundaries can lie outside the control when zoomed in, so the rectangle is clamped to
        // [0, w] and has zero width when the selection is off screen.
        Rect sel = new(new Point(Math.Max(0, px0), 0), new Point(Math.Min(w, Math.Max(px0, px1)), waveH));

        // unselected waveform: dim sandstone
        dc.DrawGeometry(WaveDim, null, wave);

        // selection: orange fill + lit waveform
        if (sel.Width > 0) {
            dc.DrawRectangle(SelFill, null, sel);
            // Drawing the lit waveform again, clipped to the selection, leaves the dim copy
            // showing only outside it.
            dc.PushClip(new RectangleGeometry(sel));
            dc.DrawGeometry(WaveLit, null, wave);
            dc.Pop();
        }

        // shade outside the selection
        if (px0 > 0) dc.DrawRectangle(Shade, null, new Rect(0, 0, Math.Min(w, px0), waveH));
        // Each shade runs from its boundary to the control edge and is drawn only when that
        // boundary lies inside the view.
        if (px1 < w) dc.DrawRectangle(Shade, null, new Rect(Math.Max(0, px1), 0, w - Math.Max(0, px1), waveH));

        // full-height handle bars at both boundaries
        DrawHandle(dc, px0, waveH, true);
        DrawHandle(dc, px1, waveH, false);

        // playhead
        double x = X(_playhead);
        // The 2 px margin keeps a playhead at 0 or at the track end visible.
        if (x >= -2 && x <= w + 2) {
            double xr = Math.Round(x) + 0.5;
            dc.DrawLine(new Pen(PlayheadBrush, 1.5), new Point(xr, 0), new Point(xr, waveH));
            // Small downward triangle at the top of the playhead line.
            StreamGeometry tri = new();
            using (StreamGeometryContext c = tri.Open()) {
                c.BeginFigure(new Point(xr - 5, 0), true, true);
                c.LineTo(new Point(xr + 5, 0), true, false);
                c.LineTo(new Point(xr, 7), true, false);
            }
            dc.DrawGeometry(PlayheadBrush, null, tri);
        }

        // Pops the frame clip pushed before the ruler.
        dc.Pop();
    }

    /// <summary>Solid outline of the waveform envelope, filled dim or lit.</summary>
    private Geometry WaveGeometry(double w, double waveH) {
        var key = (_viewStart, _viewEnd, w, waveH);
        // The Doc setter and size changes also clear the cache.
        if (_wave is not null && key == _waveKey) return _wave;

        // Gain scales the loudest peak to full height; the 0.02 floor caps amplification at 50×
        // for near-silent tracks.
        float[] peaks = _doc!.Peaks; float gain = 1f / Math.Max(_doc.MaxPeak, 0.02f);
        // amp leaves 8 DIPs free above and below the envelope.
        double mid = waveH / 2, amp = waveH / 2 - 8;
        // first and last bound the pixel columns that lie over actual track time, clipped to the
        // control width.
        int first = (int)Math.Max(0, Math.Floor(X(0)));
        int last = (int)Math.Min(w, Math.Ceiling(X(Duration)));
        int n = Math.Max(0, last - first);
        double[] top = new double[n + 1];

        // Column i covers half a pixel either side of x = first + i and takes the maximum Peaks
        // entry in that span, each entry counted as 0.005 s; a column spanning 0.012–0.024 s reads
        // entries 2 to 4.
        for (int i = 0; i <= n; i++) {
            double t0 = T(first + i - 0.5), t1 = T(first + i + 0.5);
            int p0 = Math.Max(0, (int)(t0 / 0.005));
            // At least one entry is read per column, so when a column spans less than 5 ms it
            // still gets a height.
            int p1 = Math.Min(peaks.Length, Math.Max(p0 + 1, (int)Math.Ceiling(t1 / 0.005)));
            float m = 0; for (int p = p0; p < p1; p++) if (peaks[p] > m) m = peaks[p];
            // The 0.6 floor keeps silent stretches visible as a hairline; heights never exceed
            // amp.
            top[i] = Math.Max(0.6, Math.Min(1f, m * gain) * amp);
        }

        StreamGeometry geo = new();
        // One closed figure: left to right along the top edge, then back along the mirrored bottom
        // edge; with no columns the geometry stays empty.
        if (n > 0) using (StreamGeometryContext c = geo.Open()) {
            c.BeginFigure(new Point(first, mid - top[0]), true, true);
            for (int i = 1; i <= n; i++) c.LineTo(new Point(first + i, mid - top[i]), false, false);
            for (int i = n; i >= 0; i--) c.LineTo(new Point(first + i, mid + top[i]), false, false);
        }
        // A frozen geometry can be reused across renders without change tracking.
        geo.Freeze();
        _wave = geo; _waveKey = key;
        return geo;
    }

    private static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }

    /// <summary>Boundary handle: an accent bar that spans the full waveform
    /// height, with cap bars at top and bottom and a grip plate at mid-height.</summary>
    /// <param name="waveH">Waveform (non-ruler) height.</param>
    /// <param name="isStart">True → start handle, false → end handle.</param>
    private void DrawHandle(DrawingContext dc, double x, double waveH, bool isStart) {
        // Handles more than 12 px off either edge are skipped; closer ones are drawn because their
        // glow and caps can reach into view.
        if (x < -12 || x > ActualWidth + 12) return;  // clip
        x = Math.Round(x);
        // Shifting the bar one pixel inward keeps both handles just inside the selection.
        double line = isStart ? x + 1 : x - 1;

        dc.DrawRectangle(HandleGlow, null, new Rect(line - 3, 0, 6, waveH));
        dc.DrawRectangle(AccentBrush, null, new Rect(line - 1, 0, 2, waveH));

        // cap bars at the top and bottom of the waveform area
        double dir = isStart ? 1 : -1;
        // dir points the caps into the selection: rightward for the start handle, leftward for the
        // end handle.
        dc.DrawRectangle(AccentBrush, null, new Rect(Math.Min(line, line + dir * 10), 0, 10, 3));
        dc.DrawRectangle(AccentBrush, null, new Rect(Math.Min(line, line + dir * 10), waveH - 3, 10, 3));

        // grip plate at mid-height
        Rect grip = new(isStart ? line - 1 : line - 13, waveH / 2 - 16, 14, 32);
        // The grip plate sits on the inner side of the bar.
        dc.DrawRoundedRectangle(AccentBrush, null, grip, 3, 3);
        var bg = new Pen(FieldBrush, 1.2);
        // Three vertical grooves in the field colour, at the plate centre and 3 px either side.
        for (int i = -1; i <= 1; i++) {
            double gx = grip.X + 7 + i * 3;
            dc.DrawLine(bg, new Point(gx, grip.Y + 9), new Point(gx, grip.Bottom - 9));
        }
    }

    private void DrawRuler(DrawingContext dc, double w, double h, double waveH) {
        // divider above the ruler
        dc.DrawLine(BorderPen, new Point(0, waveH + 0.5), new Point(w, waveH + 0.5));

        // pick an interval that keeps ≥ 90 px between ticks
        double[] intervals = { MinLength, 0.02, 0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600 };
        // A 900 px control showing 10 s gives 90 px/s, so 1 s is the first interval reaching 90
        // px.
        double pxPerSecond = w / Math.Max(1e-9, ViewLength);
        // Falls back to 3600 s when even that interval is narrower than 90 px.
        double major = intervals.FirstOrDefault(s => s * pxPerSecond >= 90, intervals[^1]);

        double pxPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Ticks start at the first multiple of the interval at or after the view start; the 1e-9
        // tolerance keeps a tick exactly at the view end despite accumulated rounding.
        double start = Math.Ceiling(_viewStart / major) * major;
        for (double t = start; t <= _viewEnd + 1e-9; t += major) {
            double px = Math.Round(X(t)) + 0.5;
            dc.DrawLine(GridPen, new Point(px, 0), new Point(px, waveH));
            dc.DrawLine(TickPen, new Point(px, waveH), new Point(px, waveH + 5));
            // Sub-second intervals use the fractional Time.Format output with trailing zeros and a
            // dangling dot trimmed.
            string text = major >= 1 ? Time.Format(t, false) : Time.Format(t, true).TrimEnd('0').TrimEnd('.');
            var ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
                                       FlowDirection.LeftToRight, LabelFace, 10.5, LabelBrush, pxPerDip);
            dc.DrawText(ft, new Point(px + 4, waveH + (RulerHeight - ft.Height) / 2 + 1));
        }
    }

    // ───── Interaction ──────────────────────────────────────────────────

    private enum Drag { None, Pending, Start, End, New }

    /// <summary>Grab zone: GrabPixels around a boundary. When both boundaries
    /// are equally close, the side of the click decides.</summary>
    private Drag HandleAt(double x) {
        if (_doc is null) return Drag.None;
        double ds = Math.Abs(x - X(_selStart)), de = Math.Abs(x - X(_selEnd));
        if (ds > GrabPixels && de > GrabPixels) return Drag.None;
        // When both distances are within half a pixel, e.g. a selection narrower than a pixel, a
        // click left of the start grabs the start and any other grabs the end, so it can be
        // widened either way.
        if (Math.Abs(ds - de) < 0.5) return x < X(_selStart) ? Drag.Start : Drag.End;
        return ds < de ? Drag.Start : Drag.End;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
        if (_doc is null) return;
        Focus();
        double x = e.GetPosition(this).X;
        Drag grab = HandleAt(x);
        // A press away from both boundaries stays Pending until movement decides between a seek
        // and a new selection.
        _drag = grab == Drag.None ? Drag.Pending : grab;
        _downX = x;
        // Capture keeps move and up events arriving after the pointer leaves the control mid-drag.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        if (_doc is null) return;
        // t is clamped to the track, so dragging past either end pins the boundary there.
        double x = e.GetPosition(this).X, t = Math.Clamp(T(x), 0, Duration);
        switch (_drag) {
            case Drag.None:
                // With no button held, only the cursor changes, signalling a grabbable boundary.
                Cursor = HandleAt(x) != Drag.None ? Cursors.SizeWE : Cursors.Arrow;
                break;
            case Drag.Pending:
                // Under 4 px of travel the press still counts as a click; beyond that it becomes a
                // new selection anchored at the press position.
                if (Math.Abs(x - _downX) < 4) break;
                _drag = Drag.New; _anchor = Math.Clamp(T(_downX), 0, Duration);
                SetSelection(Math.Min(_anchor, t), Math.Max(_anchor, t));
                break;
            case Drag.New:
                SetSelection(Math.Min(_anchor, t), Math.Max(_anchor, t));
                break;
            // A boundary drag cannot cross the other boundary; it stops MinLength short of it.
            case Drag.Start: SetSelection(Math.Min(t, _selEnd - MinLength), _selEnd); break;
            case Drag.End:   SetSelection(_selStart, Math.Max(t, _selStart + MinLength)); break;
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
        if (_doc is null) return;
        // _drag is cleared before releasing capture so OnLostMouseCapture, which the release
        // raises, does not report the drag a second time.
        Drag was = _drag; _drag = Drag.None;
        ReleaseMouseCapture();
        // A press that never travelled 4 px seeks to the release point.
        if (was == Drag.Pending) SeekRequested?.Invoke(Math.Clamp(T(e.GetPosition(this).X), 0, Duration));
        else if (was != Drag.None) SelectionChanged?.Invoke(true);
    }

    protected override void OnLostMouseCapture(MouseEventArgs e) {
        // Losing capture mid-drag still ends the drag with a finished notification; a pending
        // click is dropped without seeking.
        if (_drag is Drag.New or Drag.Start or Drag.End) SelectionChanged?.Invoke(true);
        _drag = Drag.None;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e) {
        if (_doc is null) return;
        // 120 is one standard wheel notch; smaller deltas still count as one notch.
        int notches = Math.Max(1, Math.Abs(e.Delta) / 120);
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) {
            // Pan: 12 % of the view per notch. Positive delta (wheel up) moves
            // the view toward the start of the track.
            SetView(_viewStart - Math.Sign(e.Delta) * ViewLength * 0.12 * notches, ViewLength);
        } else {
            // Zoom — 1.25× per notch. Positive delta zooms in, negative zooms out.
            double factor = Math.Pow(e.Delta > 0 ? 0.8 : 1.25, notches);
            // Two notches in give 0.8² = 0.64 of the current length, zoomed around the time under
            // the pointer.
            ZoomAround(T(e.GetPosition(this).X), factor);
        }
        e.Handled = true;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info) {
        base.OnRenderSizeChanged(info);
        _wave = null;    // waveform geometry spans the old width
    }
}
