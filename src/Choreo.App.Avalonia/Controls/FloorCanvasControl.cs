/*
 * Draws a top-down plan of a 54 by 42 foot mat for one count of a Routine, and lets the user
 * select, drag, pan, zoom and rearrange performers with the pointer and with public commands.
 * Render paints the mat and grid, transition lines toward the formation eight counts ahead,
 * translucent ghosts at that later count, the solid performers at CurrentCount, the marquee and an
 * athlete legend. Positions are world feet that are mapped to pixels through the shared _zoom and
 * _pan fields, so every drawing and hit test passes through WorldToScreen or ScreenToWorld. Reads
 * come from GetVisibleFormation, which falls back to the latest earlier formation, while each edit
 * method clamps to the mat, snaps, and writes through SetPose into the formation for CurrentCount.
 * Selection lives in _selected and is reported through SelectionChanged, and a drag raises
 * EditGestureBegan on its first movement and EditGestureEnded on left release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Choreo.Core;

namespace Choreo.App.Avalonia.Controls
{
    public sealed class FloorCanvasControl : Control
    {
        /// <summary>
        /// World bounds of the mat in feet: X runs from 0 to 54 and Y from 0 to 42, and ClampToMat,
        /// DrawMat and the legend placement all rely on these two values.
        /// </summary>
        private const double MatW = 54.0;
        private const double MatH = 42.0;

        private const double DefaultSnap = 0.25;
        /// <summary>
        /// Radius in feet used both for drawing and for click hit testing, so at the default zoom
        /// of 20 a performer is drawn with an 11 pixel radius.
        /// </summary>
        private const double PerformerRadiusWorld = 0.55;
        /// <summary>
        /// Pixels trimmed from the bottom of the control when building the clip rectangle for floor
        /// drawing.
        /// </summary>
        private const double FloorViewportBottomPaddingPx = 1.0;

        // Routine context
        public Routine? Routine { get; set; }

        /// <summary>
        /// The count whose formation is drawn solid and edited; the ghosts and transition lines
        /// look eight counts past this value.
        /// </summary>
        public int CurrentCount { get; set; }

        /// <summary>
        /// Snap step in world feet applied by drags and the arrange commands; a value of zero or
        /// less turns snapping off through GetSnapStep.
        /// </summary>
        public double SnapStep { get; set; } = 0.5;

        /// <summary>
        /// Each gesture and selection event passes a fresh array copy of the selected ids, so
        /// handlers can keep it without seeing later changes.
        /// </summary>
        public event Action<IReadOnlyList<Guid>>? EditGestureEnded;

        public event Action<IReadOnlyList<Guid>>? SelectionChanged;
        public event Action<IReadOnlyList<Guid>>? EditGestureBegan;
        /// <summary>
        /// These flags are read on each Render; the setters do not call InvalidateVisual, so a
        /// change appears on the next repaint.
        /// </summary>
        public bool ShowGhosts { get; set; } = true;
        public bool ShowTransitionLines { get; set; } = true;
        public bool ShowLegend { get; set; } = true;
        /// <summary>
        /// Pixels per world foot; the wheel handler keeps it between 6 and 80.
        /// </summary>
        private double _zoom = 20;      // pixels per foot
        /// <summary>
        /// Pixel position of the world origin, so with the defaults the mat's top-left corner sits
        /// 40 pixels in from each edge.
        /// </summary>
        private Vector _pan = new(40, 40); // screen offset

        /// <summary>
        /// Ids of the selected performers; its enumeration order decides the primary id after
        /// marquee or SetSelectedIds and the slot order used by the arrange commands.
        /// </summary>
        private readonly HashSet<Guid> _selected = new();
        private bool _panning;
        /// <summary>
        /// Pointer position and pan captured at press time, so each move sets the pan from the
        /// total mouse travel instead of adding small increments.
        /// </summary>
        private Point _panStartMouse;
        private Vector _panStart;

        /// <summary>
        /// Set on click to the performer just hit, or to the first id in the set after marquee,
        /// toggle or SetSelectedIds.
        /// </summary>
        private Guid? _primarySelected;

        // marquee
        private bool _marquee;
        /// <summary>
        /// Marquee corners are kept in screen pixels because HitTestMarquee compares performer
        /// centers after converting them to screen space.
        /// </summary>
        private Point _marqueeStartScreen;
        private Point _marqueeCurrentScreen;

        // drag
        private bool _dragging;
        /// <summary>
        /// World point under the pointer when the drag began; each move measures the total offset
        /// from here.
        /// </summary>
        private Vector _dragStartWorld;
        /// <summary>
        /// Pose of each dragged performer at drag start, so every move is applied from the original
        /// position and snapping never accumulates.
        /// </summary>
        private readonly Dictionary<Guid, Vector> _dragStartPoseById = new();
        /// <summary>
        /// Ensures EditGestureBegan fires at most once per drag, and lets release raise
        /// EditGestureEnded only when a begin was sent.
        /// </summary>
        private bool _sentEditBegin;

        /// <summary>
        /// Raised on every pointer move, before pan or drag handling, with the world feet under the
        /// pointer.
        /// </summary>
        public event Action<Vector>? MouseWorldPositionChanged;

        /// <summary>
        /// Returns a new array each time, so callers cannot change the internal set through it.
        /// </summary>
        public IReadOnlyList<Guid> SelectedIds => _selected.ToArray();

        public FloorCanvasControl()
        {
            // Focusable lets the Focus call in OnPointerPressed route key presses here, which the
            // Escape handling in OnKeyDown needs.
            Focusable = true;

            PointerPressed += OnPointerPressed;
            PointerMoved += OnPointerMoved;
            PointerReleased += OnPointerReleased;
            PointerWheelChanged += OnPointerWheelChanged;
            KeyDown += OnKeyDown;
        }

        /// <summary>
        /// Maps any non-positive SnapStep to 0, which SnapToGrid treats as no snapping; for example
        /// -1 becomes 0 and positions pass through unchanged.
        /// </summary>
        private double GetSnapStep()
        {
            return SnapStep > 0 ? SnapStep : 0.0;
        }

        // -------------------------
        // Rendering
        // -------------------------

        public override void Render(DrawingContext ctx)
        {
            // Draw order sets stacking: lines and ghosts go down first, performers cover them, and
            // the marquee is drawn last inside the clip so it sits on top. The legend is drawn
            // after the clip is popped so it may sit outside the floor viewport.
            base.Render(ctx);

            // Paint the entire canvas background.
            ctx.FillRectangle(Brushes.DimGray, new Rect(Bounds.Size));

            // Clip the floor drawing to the floor viewport.
            using (ctx.PushClip(GetFloorViewport()))
            {
                // The mat and grid come first because everything else is drawn over them.
                DrawMat(ctx);

                if (ShowTransitionLines)
                    DrawTransitionLines(ctx);

                if (ShowGhosts)
                    DrawGhostPerformers(ctx);

                DrawPerformers(ctx);
                DrawMarquee(ctx);
            }

            // The legend is placed to the right of the mat and is not limited to the floor
            // viewport.
            DrawLegend(ctx);
        }

        private void DrawTransitionLines(DrawingContext ctx)
        {
            // Transition lines need both the cast list and two formations, so nothing is drawn
            // without a routine.
            if (Routine == null || Routine.Cast == null) return;

            // Lines run from each performer's pose at CurrentCount to the pose eight counts later,
            // matching the ghost positions.
            var curr = GetVisibleFormation(CurrentCount);
            var next = GetVisibleFormation(CurrentCount + 8);
            if (curr == null || next == null) return;

            var pen = new Pen(new SolidColorBrush(Color.FromArgb(120, 120, 200, 255), 1.0), 1.5)
            {
                LineCap = PenLineCap.Round
            };

            var penConflict = new Pen(new SolidColorBrush(Color.FromArgb(190, 255, 110, 80), 1.0), 2.5)
            {
                LineCap = PenLineCap.Round
            };

            var segments = new List<TransitionSegment>();

            foreach (var perf in Routine.Cast)
            {
                if (!curr.PosesByPerformerId.TryGetValue(perf.Id, out var currPose)) continue;
                if (!next.PosesByPerformerId.TryGetValue(perf.Id, out var nextPose)) continue;

                var aS = WorldToScreen(new Vector(currPose.X, currPose.Y));
                var bS = WorldToScreen(new Vector(nextPose.X, nextPose.Y));

                var dx = bS.X - aS.X;
                var dy = bS.Y - aS.Y;
                // Skips moves shorter than one pixel on screen (squared length below 1), so
                // performers that stay put draw no line and never count as colliding.
                if ((dx * dx + dy * dy) < 1.0) continue;

                segments.Add(new TransitionSegment(perf.Id, aS, bS));
            }

            // Ids of performers whose path comes too close to another path; both members of a pair
            // are added.
            var colliding = new HashSet<Guid>();

            // Checks each unordered pair of segments once, so ten moving performers give 45 pair
            // checks.
            for (int i = 0; i < segments.Count; i++)
            {
                for (int j = i + 1; j < segments.Count; j++)
                {
                    var p = segments[i];
                    var q = segments[j];

                    // Performers moving together on the same path are not collisions.
                    if (AreMovingTogether(p.From, p.To, q.From, q.To))
                        continue;

                    // The 18 pixel threshold is in screen space, so the distance it stands for in
                    // feet depends on zoom: 0.9 feet at zoom 20 and 0.45 feet at zoom 40.
                    if (SegmentsIntersect(p.From, p.To, q.From, q.To) ||
                        SegmentDistanceSquared(p.From, p.To, q.From, q.To) <= (18.0 * 18.0))
                    {
                        colliding.Add(p.PerformerId);
                        colliding.Add(q.PerformerId);
                    }
                }
            }

            foreach (var segment in segments)
            {
                // Any performer in at least one close pair is drawn with the thicker, warmer pen.
                var activePen = colliding.Contains(segment.PerformerId) ? penConflict : pen;
                ctx.DrawLine(activePen, segment.From, segment.To);
            }
        }

        // Measure the actual floor viewport instead of using the whole control box.
        private Rect GetFloorViewport()
        {
            // Math.Max keeps the height at zero instead of negative when the control is less than
            // one pixel tall.
            var bottom = Math.Max(0.0, Bounds.Height - FloorViewportBottomPaddingPx);
            return new Rect(0, 0, Bounds.Width, bottom);
        }

        // Keep this static to avoid unnecessary 'this' captures
        private static bool AreMovingTogether(Point a1, Point a2, Point b1, Point b2)
        {
            // Treats two paths as one group move when their directions differ by about 18 degrees
            // or less (unit dot product at least 0.95) and their gap at the end differs from their
            // gap at the start by under 5 pixels. Example: (0,0) to (100,0) against (0,20) to
            // (100,22) gives a dot product of about 0.9998, gaps 20 and 22, a change of 2, so they
            // move together.
            var vA = new Vector(a2.X - a1.X, a2.Y - a1.Y);
            var vB = new Vector(b2.X - b1.X, b2.Y - b1.Y);

            var lenA = Math.Sqrt(vA.X * vA.X + vA.Y * vA.Y);
            var lenB = Math.Sqrt(vB.X * vB.X + vB.Y * vB.Y);

            // Guards the division that normalizes the vectors; a path shorter than 0.001 pixels is
            // never treated as moving together.
            if (lenA < 0.001 || lenB < 0.001)
                return false;

            var ux = vA.X / lenA;
            var uy = vA.Y / lenA;

            var vx = vB.X / lenB;
            var vy = vB.Y / lenB;

            var dot = ux * vx + uy * vy;
            // Paths heading in different directions can still be flagged by the intersection and
            // distance tests in the caller.
            if (dot < 0.95)
                return false;

            // Separation is measured between matching endpoints: start to start and end to end.
            var sepStartX = a1.X - b1.X;
            var sepStartY = a1.Y - b1.Y;

            var sepEndX = a2.X - b2.X;
            var sepEndY = a2.Y - b2.Y;

            var sepStart = Math.Sqrt(sepStartX * sepStartX + sepStartY * sepStartY);
            var sepEnd = Math.Sqrt(sepEndX * sepEndX + sepEndY * sepEndY);

            return Math.Abs(sepStart - sepEnd) < 5.0;
        }

        /// <summary>
        /// Standard orientation test: the segments cross when each one's endpoints lie on opposite
        /// sides of the other, with a tolerance of 0.001 for touching and collinear cases.
        /// </summary>
        private static bool SegmentsIntersect(Point a1, Point a2, Point b1, Point b2)
        {
            // Signed area of the triangle o, a, b; its sign tells which side of line o to a the
            // point b lies on, and zero means collinear.
            static double Cross(Point o, Point a, Point b)
                => ((a.X - o.X) * (b.Y - o.Y)) - ((a.Y - o.Y) * (b.X - o.X));

            // Bounding box check with a 0.001 tolerance, used only after a point is known to be
            // collinear with the segment.
            static bool OnSegment(Point a, Point b, Point p)
                => p.X >= Math.Min(a.X, b.X) - 0.001 && p.X <= Math.Max(a.X, b.X) + 0.001 &&
                   p.Y >= Math.Min(a.Y, b.Y) - 0.001 && p.Y <= Math.Max(a.Y, b.Y) + 0.001;

            // d1 and d2 place b's endpoints against line a, and d3 and d4 place a's endpoints
            // against line b.
            var d1 = Cross(a1, a2, b1);
            var d2 = Cross(a1, a2, b2);
            var d3 = Cross(b1, b2, a1);
            var d4 = Cross(b1, b2, a2);

            // A strict sign change on both lines is a proper crossing; a zero on either side falls
            // through to the touching checks below.
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
                ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
            {
                return true;
            }

            // Handles an endpoint lying on the other segment, including shared endpoints and
            // overlapping collinear segments.
            if (Math.Abs(d1) < 0.001 && OnSegment(a1, a2, b1)) return true;
            if (Math.Abs(d2) < 0.001 && OnSegment(a1, a2, b2)) return true;
            if (Math.Abs(d3) < 0.001 && OnSegment(b1, b2, a1)) return true;
            if (Math.Abs(d4) < 0.001 && OnSegment(b1, b2, a2)) return true;

            return false;
        }

        /// <summary>
        /// For two segments that do not cross, the closest pair of points always includes an
        /// endpoint of one of them, so the smallest of the four endpoint-to-segment distances is
        /// the answer.
        /// </summary>
        private static double SegmentDistanceSquared(Point a1, Point a2, Point b1, Point b2)
        {
            // Crossing segments have distance zero, which is less than any threshold the caller
            // uses.
            if (SegmentsIntersect(a1, a2, b1, b2))
                return 0.0;

            var d1 = PointToSegmentDistanceSquared(a1, b1, b2);
            var d2 = PointToSegmentDistanceSquared(a2, b1, b2);
            var d3 = PointToSegmentDistanceSquared(b1, a1, a2);
            var d4 = PointToSegmentDistanceSquared(b2, a1, a2);

            return Math.Min(Math.Min(d1, d2), Math.Min(d3, d4));
        }

        /// <summary>
        /// Projects p onto the line through a and b, clamps the projection to the segment, and
        /// returns the squared distance to that point.
        /// </summary>
        private static double PointToSegmentDistanceSquared(Point p, Point a, Point b)
        {
            var abX = b.X - a.X;
            var abY = b.Y - a.Y;
            var abLenSq = abX * abX + abY * abY;

            // A segment shorter than 0.01 (squared length below 0.0001) is treated as the single
            // point a, which also avoids dividing by a tiny length.
            if (abLenSq < 0.0001)
            {
                var dx0 = p.X - a.X;
                var dy0 = p.Y - a.Y;
                return dx0 * dx0 + dy0 * dy0;
            }

            // Example: p (5,5) on segment (0,0) to (10,0) gives t = 50/100 = 0.5, projection
            // (5,0), squared distance 25.
            var t = ((p.X - a.X) * abX + (p.Y - a.Y) * abY) / abLenSq;
            // Clamping to 0..1 makes points beyond an end measure to that endpoint instead of to
            // the infinite line.
            t = Math.Clamp(t, 0.0, 1.0);

            var projX = a.X + t * abX;
            var projY = a.Y + t * abY;

            var dx = p.X - projX;
            var dy = p.Y - projY;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// One performer's on-screen move between the two counts, in pixels.
        /// </summary>
        private readonly record struct TransitionSegment(Guid PerformerId, Point From, Point To);

        /// <summary>
        /// Draws where each performer will stand eight counts later, as smaller translucent circles
        /// under the solid performers.
        /// </summary>
        private void DrawGhostPerformers(DrawingContext ctx)
        {
            if (Routine == null || Routine.Cast == null)
                return;

            // The same look-ahead count as the transition lines, so the lines end at the ghost
            // centers.
            var next = GetVisibleFormation(CurrentCount + 8);
            if (next == null)
                return;

            var ghostFill = new SolidColorBrush(Color.FromArgb(70, 180, 220, 255));
            var ghostStroke = new Pen(
                new SolidColorBrush(Color.FromArgb(150, 210, 240, 255)),
                2.0);

            var ghostText = new SolidColorBrush(Color.FromArgb(185, 225, 235, 245));

            foreach (var perf in Routine.Cast)
            {
                if (!next.PosesByPerformerId.TryGetValue(perf.Id, out var pose))
                    continue;

                var world = new Vector(pose.X, pose.Y);
                var center = WorldToScreen(world);

                // Ghosts are 85 percent of a performer's size, so at zoom 20 the radius is 11 ×
                // 0.85 = 9.35 pixels.
                double r = PerformerRadiusWorld * _zoom;
                r *= 0.85;

                ctx.DrawEllipse(
                    ghostFill,
                    ghostStroke,
                    center,
                    r, r);

                // Blank names show as "?"; names longer than three characters keep only their
                // first word, so "Base A" becomes "Base".
                var label = string.IsNullOrWhiteSpace(perf.Name) ? "?" : perf.Name.Trim();
                if (label.Length > 3)
                    label = label.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? label;

                // Below zoom 22 a leading P is dropped when more characters follow, so "P12" shows
                // as "12", while "P" alone is kept.
                if (_zoom < 22 && label.StartsWith("P", StringComparison.OrdinalIgnoreCase) && label.Length > 1)
                    label = label[1..];

                // Font follows the ghost radius but stays within 7 to 12 points; at zoom 20 it is
                // 9.35 × 0.9 ≈ 8.4.
                var fontSize = Math.Clamp(r * 0.9, 7.0, 12.0);

                // Labels are skipped entirely below zoom 14, when circles are too small to hold
                // text.
                if (_zoom >= 14)
                {
                    var ft = new FormattedText(
                        label,
                        System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"),
                        fontSize,
                        ghostText);

                    var textSize = new Size(ft.Width, ft.Height);
                    // Centers the text box on the circle by offsetting half its measured width and
                    // height.
                    ctx.DrawText(ft, new Point(center.X - textSize.Width / 2, center.Y - textSize.Height / 2));
                }
            }
        }

        /// <summary>
        /// Builds the key used to match cast labels to athlete numbers: if any digits are present
        /// only the digits are kept, otherwise the trimmed text is upper-cased. Examples: " P7 "
        /// becomes "7", "P07" becomes "07" (so it does not match "7"), and "ab" becomes "AB".
        /// </summary>
        private static string NormalizeAthleteKey(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            value = value.Trim();

            var digitsOnly = new string(value.Where(char.IsDigit).ToArray());
            if (!string.IsNullOrWhiteSpace(digitsOnly))
                return digitsOnly;

            return value.ToUpperInvariant();
        }

        /// <summary>
        /// Lists every cast member beside the mat as a marker and a label, highlighting selected
        /// ones.
        /// </summary>
        private void DrawLegend(DrawingContext ctx)
        {
            if (!ShowLegend)
                return;

            // Nothing is drawn when the routine has no cast, because GetLegendEntries returns an
            // empty list.
            var entries = GetLegendEntries();
            if (entries == null || entries.Count == 0)
                return;

            // Clips to the whole control, so the legend is limited only by the control edges.
            using (ctx.PushClip(new Rect(Bounds.Size)))
            {
                var matWorldRect = new Rect(0, 0, MatW, MatH);
                var matScreenRect = WorldRectToScreen(matWorldRect);

                // Adaptive sizing
                double gap = Math.Max(18.0, matScreenRect.Width * 0.02);
                // The legend starts right of the mat with a gap of at least 18 pixels or 2 percent
                // of the mat width; at zoom 20 the mat is 1080 pixels wide, giving a 21.6 pixel
                // gap.
                double x = matScreenRect.Right + gap;
                // Aligns with the mat top but never above 8 pixels from the control top, so it
                // stays visible when the mat is panned upward.
                double y = Math.Max(8.0, matScreenRect.Top + 8.0);

                // If fewer than 80 pixels remain to the right of the legend start (keeping a 12
                // pixel margin), the whole legend is skipped.
                double remainingWidth = Bounds.Width - x - 12.0;
                if (remainingWidth < 80.0)
                    return;

                // Better visual hierarchy / proportions
                double headerFont = Math.Clamp(matScreenRect.Height * 0.035, 14.0, 28.0);
                double itemFont = Math.Clamp(matScreenRect.Height * 0.026, 11.0, 22.0);
                double itemSpacing = Math.Max(4.0, itemFont * 0.35);
                double markerRadius = Math.Max(4.0, itemFont * 0.33);

                // The marker column is wide enough for either a line of text plus spacing or the
                // marker diameter plus 6 pixels, whichever is wider.
                double columnWidth = Math.Max(itemFont + itemSpacing, (markerRadius * 2.0) + 6.0);
                double numberColumnLeft = x + columnWidth;

                var header = new FormattedText(
                    "ATHLETES",
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Segoe UI", weight: FontWeight.Bold),
                    headerFont,
                    Brushes.White);

                ctx.DrawText(header, new Point(x, y));
                // Items start 10 pixels below the header.
                y += header.Height + 10.0;

                foreach (var e in entries)
                {
                    // Entries without a usable id (Guid.Empty) are never highlighted, even if the
                    // selection contains that value.
                    bool selected = e.Id != Guid.Empty && _selected.Contains(e.Id);

                    var line = new FormattedText(
                        e.Display,
                        System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        new Typeface(
                            "Segoe UI",
                            weight: selected ? FontWeight.SemiBold : FontWeight.Normal),
                        itemFont,
                        selected ? Brushes.White : Brushes.Gainsboro);

                    double rowHeight = Math.Max(itemFont + itemSpacing, (markerRadius * 2.0) + 6.0);
                    double rowTop = y - Math.Max(2.0, itemSpacing * PerformerRadiusWorld);

                    // The highlight box covers the marker column and the text plus 12 pixels, but
                    // never more than the space left to the right.
                    double rowWidth = Math.Min(
                        remainingWidth,
                        (numberColumnLeft - x) + line.Width + 12.0);

                    if (selected)
                    {
                        var rowRect = new Rect(x - 4.0, rowTop, rowWidth, rowHeight);

                        ctx.DrawRectangle(
                            new SolidColorBrush(Color.FromArgb(90, 75, 175, 255)),
                            new Pen(
                                new SolidColorBrush(Color.FromArgb(160, 140, 210, 255)),
                                1.0),
                            rowRect,
                            6.0,
                            6.0);
                    }

                    // Marker
                    IBrush markerColor = selected
                        ? new SolidColorBrush(Color.FromArgb(255, 80, 190, 255))
                        : Brushes.Gainsboro;

                    var markerStroke = selected
                        ? new Pen(Brushes.White, 1.5)
                        : new Pen(Brushes.Black, 1.0);

                    var markerCenter = new Point(x + markerRadius, y + (markerRadius * PerformerRadiusWorld));

                    ctx.DrawEllipse(
                        markerColor,
                        markerStroke,
                        markerCenter,
                        markerRadius,
                        markerRadius);

                    // Labels share one left edge after the marker column, so numbers line up.
                    ctx.DrawText(line, new Point(numberColumnLeft, y));

                    // Rows advance by item font size plus spacing, not by the measured text
                    // height.
                    y += itemFont + itemSpacing;

                    // Stops adding rows once the next one would start within 10 pixels of the
                    // control's bottom edge.
                    if (y > Bounds.Height - 10.0)
                        break;
                }
            }
        }

        /// <summary>
        /// Number and name read from one athlete object found by reflection.
        /// </summary>
        private sealed class AthleteLegendInfo
        {
            public string Number { get; init; } = string.Empty;
            public string Name { get; init; } = string.Empty;
        }

        /// <summary>
        /// One legend row: the cast id, the resolved number and name, and the text actually drawn.
        /// </summary>
        private sealed record LegendEntry(Guid Id, string Number, string Name, string Display);

        /// <summary>
        /// Builds one row per cast member. It first reads an "Athletes" collection from the routine
        /// by reflection and indexes it by id and by normalized number. Each cast member's Name is
        /// then taken as its number label and matched, by id first and by number key second, to
        /// pick up a better number and a full name. Rows are sorted so P-prefixed numbers come in
        /// numeric order.
        /// </summary>
        private List<LegendEntry> GetLegendEntries()
        {
            // Lookups into athlete info by id and by normalized number key; a later athlete with
            // the same key replaces an earlier one.
            var byId = new Dictionary<Guid, AthleteLegendInfo>();
            var byNumber = new Dictionary<string, AthleteLegendInfo>(StringComparer.OrdinalIgnoreCase);

            // Any exception thrown while reflecting is swallowed, leaving whatever was indexed so
            // far, and rows still fall back to the cast names.
            try
            {
                // The routine's type is probed for an "Athletes" property at run time, so a
                // routine without one simply yields empty lookups.
                var athletesProp = Routine?.GetType().GetProperty("Athletes");
                var athletesObj = athletesProp?.GetValue(Routine);

                // Only an IEnumerable value is walked; any other value or a null one leaves both
                // lookups empty.
                if (athletesObj is System.Collections.IEnumerable athletes)
                {
                    foreach (var athlete in athletes)
                    {
                        if (athlete is null) continue;

                        var t = athlete.GetType();

                        // Tries property names in order and returns the first value whose trimmed
                        // text is not blank, or an empty string when none match.
                        string GetStringProp(params string[] names)
                        {
                            foreach (var name in names)
                            {
                                var prop = t.GetProperty(name);
                                var raw = prop?.GetValue(athlete)?.ToString()?.Trim();
                                if (!string.IsNullOrWhiteSpace(raw))
                                    return raw;
                            }

                            return string.Empty;
                        }

                        Guid id;
                        var idVal = t.GetProperty("Id")?.GetValue(athlete);
                        // Accepts an Id that is a Guid or a string that parses as one; anything
                        // else gives Guid.Empty, which keeps the athlete out of the id lookup.
                        switch (idVal)
                        {
                            case Guid guid:
                                id = guid;
                                break;

                            case string idStr when Guid.TryParse(idStr, out var parsed):
                                id = parsed;
                                break;

                            default:
                                id = Guid.Empty;
                                break;
                        }

                        // Number candidates are tried in this order, so NumberOrLabel wins over
                        // Number when both are set.
                        var number = GetStringProp(
                            "NumberOrLabel",
                            "Number",
                            "Label",
                            "DisplayNumber",
                            "ShortName");

                        var name = GetStringProp(
                            "Name",
                            "DisplayName",
                            "FullName");

                        var info = new AthleteLegendInfo
                        {
                            Number = number,
                            Name = name
                        };

                        // Athletes without an id can still be found through their number key.
                        if (id != Guid.Empty)
                        {
                            byId[id] = info;
                        }

                        // Example: a number of "P3" is stored under "3", so a cast label "3" or
                        // "p3" finds it.
                        var key = NormalizeAthleteKey(number);
                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            byNumber[key] = info;
                        }
                    }
                }
            }
            catch
            {
                // Ignore reflection/runtime shape issues.
            }

            // Viewing the cast as plain objects lets the lambda read Name and Id through dynamic,
            // resolved at run time.
            IEnumerable<object>? cast = Routine?.Cast;

            return (cast ?? Enumerable.Empty<object>())
                .Select(perf =>
                {
                    // The cast member's Name is used as its number label; a non-string value gives
                    // an empty label.
                    object? rawName = perf == null ? null : ((dynamic)perf).Name;
                    var number = (rawName as string)?.Trim() ?? string.Empty;
                    var resolvedNumber = number;
                    var resolvedName = string.Empty;
                    var resolvedId = Guid.Empty;

                    // The dynamic reads of Id are wrapped in try so a cast object without an Id
                    // keeps Guid.Empty instead of throwing.
                    dynamic dyn = perf;
                    if (dyn != null)
                    {
                        Guid id = Guid.Empty;
                        try
                        {
                            object rawId = dyn.Id;
                            if (rawId is Guid g)
                                id = g;
                            else if (dyn.Id is string idStr && Guid.TryParse(idStr, out var parsed))
                                id = parsed;
                        }
                        catch
                        {
                            // Keep fallback values if runtime shape differs.
                        }

                        // The resolved id, even when empty, is what the legend uses to decide
                        // highlighting.
                        resolvedId = id;

                        AthleteLegendInfo? info = null;

                        // An id match takes priority; the number key is only consulted when there
                        // is no id or no athlete with that id.
                        if (id != Guid.Empty && byId.TryGetValue(id, out var byIdInfo))
                        {
                            info = byIdInfo;
                        }
                        else
                        {
                            var lookupKey = NormalizeAthleteKey(number);
                            if (!string.IsNullOrWhiteSpace(lookupKey) && byNumber.TryGetValue(lookupKey, out var byNumberInfo))
                            {
                                info = byNumberInfo;
                            }
                        }

                        // Athlete values only replace the defaults when they are not blank, so an
                        // athlete with no name keeps the row short.
                        if (info is not null)
                        {
                            if (!string.IsNullOrWhiteSpace(info.Number))
                            {
                                resolvedNumber = info.Number;
                            }

                            if (!string.IsNullOrWhiteSpace(info.Name))
                            {
                                resolvedName = info.Name;
                            }
                        }
                    }

                    // Rows with no label at all display "?".
                    if (string.IsNullOrWhiteSpace(resolvedNumber))
                    {
                        resolvedNumber = "?";
                    }

                    // A name equal to the number, such as both "P3", is dropped so the row does
                    // not read "P3 - P3".
                    if (string.Equals(resolvedName, resolvedNumber, StringComparison.OrdinalIgnoreCase))
                    {
                        resolvedName = string.Empty;
                    }

                    // With a name the row reads like "P3 - Name"; without one it is just the
                    // number.
                    var display = string.IsNullOrWhiteSpace(resolvedName)
                        ? resolvedNumber
                        : $"{resolvedNumber} - {resolvedName}";

                    // After mapping, rows sort by numeric P value, then by number text, then by
                    // name, all ignoring case.
                    return new LegendEntry(resolvedId, resolvedNumber, resolvedName, display);
                })
                .OrderBy(x => AthleteSortKey(x.Number))
                .ThenBy(x => x.Number, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Sort key for legend rows: "P" or "p" followed by an integer gives that integer, so "P2"
        /// sorts before "P10". Everything else, such as "12", "P", "Pa" or a blank label, gets
        /// int.MaxValue and is ordered after them by text.
        /// </summary>
        private static int AthleteSortKey(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
                return int.MaxValue;

            label = label.Trim();

            // Labels need at least two characters, so a lone "P" never parses.
            if ((label.Length >= 2) && (label[0] == 'P' || label[0] == 'p'))
            {
                if (int.TryParse(label[1..], out var n))
                    return n;
            }

            // Non-matching labels all share the same key and fall through to the text comparisons
            // in the caller.
            return int.MaxValue;
        }

        /// <summary>
        /// Paints the mat rectangle, a one-foot grid, heavier tick lines, a center line and an
        /// audience label under the mat.
        /// </summary>
        private void DrawMat(DrawingContext ctx)
        {
            // Mat bounds in world feet
            var matWorldRect = new Rect(0, 0, MatW, MatH);

            // Convert to screen
            var matScreenRect = WorldRectToScreen(matWorldRect);

            // Mat fill
            var matFill = new SolidColorBrush(Color.Parse("#2B2F33"));
            // The border is drawn after the fill in one call, and the grid drawn next sits on top
            // of both.
            var matStroke = new Pen(new SolidColorBrush(Color.FromArgb(230, 235, 240, 245), 1.0), 2.0);
            ctx.DrawRectangle(matFill, matStroke, matScreenRect);

            // Minor grid: 1 ft
            DrawGrid(ctx, widthFt: MatW, heightFt: MatH);

            // Tick marks every 6 feet across the side, 7 feet down the side
            var tickPen = new Pen(new SolidColorBrush(Color.FromArgb(110, 170, 180, 205), 1.0), 1.0);

            // Every 6 ft across
            for (double x = 6; x < MatW; x += 6)
            {
                // Lines run at x = 6, 12, ... 48, eight lines; 54 is excluded because the mat
                // border already marks it.
                var pTop = WorldToScreen(new Vector(x, 0));
                var pBot = WorldToScreen(new Vector(x, MatH));
                ctx.DrawLine(tickPen, pTop, pBot);
            }

            // Every 7 ft down
            var tickPen2 = new Pen(new SolidColorBrush(Color.FromArgb(80, 155, 165, 190), 1.0), 1.0);
            // Horizontal lines at y = 7, 14, 21, 28 and 35, five lines, stopping before the bottom
            // edge at 42.
            for (double y = 7; y < MatH; y += 7)
            {
                var pLeft = WorldToScreen(new Vector(0, y));
                var pRight = WorldToScreen(new Vector(MatW, y));
                ctx.DrawLine(tickPen2, pLeft, pRight);
            }

            // Midline: 27 across
            var midPen = new Pen(new SolidColorBrush(Color.FromArgb(220, 210, 220, 255), 1.0), 2.5);
            // The center line sits at half the mat width, 54 / 2 = 27 feet, and is a literal, so
            // it does not follow a change to MatW.
            ctx.DrawLine(midPen,
                WorldToScreen(new Vector(27, 0)),
                WorldToScreen(new Vector(27, MatH)));

            // "AUDIENCE" label under the mat
            var audienceText = new FormattedText(
                "AUDIENCE",
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                18,
                Brushes.White);

            // Centers the label under the mat, 10 pixels below its bottom edge, so the audience
            // side is the high-Y side of the world.
            var textPos = new Point(
                matScreenRect.X + (matScreenRect.Width - audienceText.Width) / 2.0,
                matScreenRect.Bottom + 10.0);

            ctx.DrawText(audienceText, textPos);
        }

        /// <summary>
        /// Draws lines at every whole foot including both edges, which is 55 vertical and 43
        /// horizontal lines for the full mat.
        /// </summary>
        private void DrawGrid(DrawingContext ctx, double widthFt, double heightFt)
        {
            var pen = new Pen(new SolidColorBrush(Color.Parse("#3C434A"), 1.0), 1.0);

            // The inclusive bound draws the last line at exactly widthFt; the step of 1.0 keeps
            // the double counter exact for whole-number sizes.
            for (double x = 0; x <= widthFt; x += 1.0)
            {
                var p1 = WorldToScreen(new Vector(x, 0));
                var p2 = WorldToScreen(new Vector(x, heightFt));
                ctx.DrawLine(pen, p1, p2);
            }
            for (double y = 0; y <= heightFt; y += 1.0)
            {
                var p1 = WorldToScreen(new Vector(0, y));
                var p2 = WorldToScreen(new Vector(widthFt, y));
                ctx.DrawLine(pen, p1, p2);
            }
        }

        /// <summary>
        /// Draws the solid performers at CurrentCount in cast order, so a performer later in the
        /// cast covers an earlier one where they overlap.
        /// </summary>
        private void DrawPerformers(DrawingContext ctx)
        {
            if (Routine == null) return;

            // An inherited formation is drawn the same as one stored at this count.
            var f = GetVisibleFormation(CurrentCount);
            if (f == null)
                return;

            foreach (var perf in Routine.Cast)
            {
                if (!f.PosesByPerformerId.TryGetValue(perf.Id, out var pose))
                    continue;

                var world = new Vector(pose.X, pose.Y);
                var center = WorldToScreen(world);

                // Radius in pixels scales with zoom: 0.55 feet at zoom 20 is 11 pixels.
                double r = PerformerRadiusWorld * _zoom;

                // Selected performers are filled light blue and others light gray, the only visual
                // marker of selection on the floor.
                var fill = _selected.Contains(perf.Id)
                    ? new SolidColorBrush(Color.Parse("#4CC3FF"))
                    : new SolidColorBrush(Color.Parse("#D7D7D7"));

                var stroke = new Pen(Brushes.Black, 2.0);

                ctx.DrawEllipse(fill, stroke, center, r, r);

                // Label logic
                var label = string.IsNullOrWhiteSpace(perf.Name) ? "?" : perf.Name.Trim();
                if (label.Length > 3)
                    label = label.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? label;

                // When zoomed out, P1 over and over becomes unreadable; use number only
                if (_zoom < 22 && label.StartsWith("P", StringComparison.OrdinalIgnoreCase) && label.Length > 1)
                    label = label[1..];

                // Text size relative to performer radius
                var fontSize = Math.Clamp(r * 0.9, 7.0, 14.0);

                // As with ghosts, labels are hidden below zoom 14; the font here can grow to 14
                // points, with 0.9 of the radius giving 9.9 at zoom 20.
                if (_zoom >= 14)
                {
                    var ft = new FormattedText(
                        label,
                        System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"),
                        fontSize,
                        Brushes.Black);

                    var textSize = new Size(ft.Width, ft.Height);
                    ctx.DrawText(ft, new Point(center.X - textSize.Width / 2, center.Y - textSize.Height / 2));
                }
            }
        }

        /// <summary>
        /// Draws the drag rectangle in screen space from the press point to the current pointer
        /// point.
        /// </summary>
        private void DrawMarquee(DrawingContext ctx)
        {
            if (!_marquee) return;

            var a = _marqueeStartScreen;
            var b = _marqueeCurrentScreen;

            // Uses min and abs so a drag up or to the left still gives a positive size.
            var x = Math.Min(a.X, b.X);
            var y = Math.Min(a.Y, b.Y);
            var w = Math.Abs(a.X - b.X);
            var h = Math.Abs(a.Y - b.Y);

            var fill = new SolidColorBrush(Color.FromArgb(60, 100, 200, 255));
            var stroke = new Pen(new SolidColorBrush(Color.Parse("#66B2FF")), 2.0);

            var r = new Rect(x, y, w, h);
            ctx.FillRectangle(fill, r);
            ctx.DrawRectangle(stroke, r);
        }

        // -------------------------
        // Input: Select / Move / Pan
        // -------------------------

        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Avalonia 11: need current button via GetCurrentPoint
            Focus();

            // The press event's point properties tell which buttons are down, which picks pan,
            // select or marquee.
            var props = e.GetCurrentPoint(this);
            var pos = props.Position;
            var world = ScreenToWorld(pos);

            // Pan: right or middle
            if (props.Properties.IsRightButtonPressed || props.Properties.IsMiddleButtonPressed)
            {
                // Right or middle press starts panning whatever is under the pointer, and capture
                // keeps move and release events coming while the pointer leaves the control.
                _panning = true;
                _panStartMouse = pos;
                _panStart = _pan;
                e.Pointer.Capture(this);
                e.Handled = true;
                return;
            }

            // Only the left button selects, drags or starts a marquee.
            if (!props.Properties.IsLeftButtonPressed)
                return;

            if (Routine == null)
                return;

            // Shift is checked before Ctrl, so Shift and Ctrl together act as add.
            bool toggle = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            bool add = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

            // Hit testing uses world feet, so the clickable radius grows on screen as zoom
            // increases.
            var hit = HitTestPerformer(world);
            if (hit != null)
            {
                // selection rules
                if (add)
                {
                    _selected.Add(hit.Value);
                    _primarySelected = hit.Value;
                }
                else if (toggle)
                {
                    if (_selected.Contains(hit.Value)) _selected.Remove(hit.Value);
                    else _selected.Add(hit.Value);

                    _primarySelected = _selected.Contains(hit.Value) ? hit.Value : _selected.FirstOrDefault();
                }
                else
                {
                    // Clicking a performer that is already selected keeps the whole group, so a
                    // plain drag moves every selected performer together.
                    if (!_selected.Contains(hit.Value))
                    {
                        _selected.Clear();
                        _selected.Add(hit.Value);
                    }
                    _primarySelected = hit.Value;
                }

                // Raised on every hit click, even when the set did not change.
                SelectionChanged?.Invoke(_selected.ToArray());

                // begin drag; the edit gesture starts once movement occurs
                BeginDrag(world);

                // Capture keeps drag moves arriving after the pointer leaves the control.
                e.Pointer.Capture(this);
                InvalidateVisual();
                e.Handled = true;
                return;
            }

            // start marquee
            _marquee = true;
            // Clicking empty floor starts a marquee; the selection is not changed until the button
            // is released.
            _marqueeStartScreen = pos;
            _marqueeCurrentScreen = pos;

            e.Pointer.Capture(this);
            InvalidateVisual();
            e.Handled = true;
        }

        /// <summary>
        /// Records the drag start point and each selected performer's pose so moves can be applied
        /// from the start.
        /// </summary>
        private void BeginDrag(Vector worldAtMouse)
        {
            if (Routine == null) return;
            // With no selection no drag starts, though OnPointerPressed calls this only after
            // adding the hit performer.
            if (_selected.Count == 0) return;

            _dragging = true;
            _dragStartWorld = worldAtMouse;

            // Resetting the flag here means a click with no movement never raises EditGestureBegan
            // or EditGestureEnded.
            _dragStartPoseById.Clear();
            _sentEditBegin = false;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                // Selected performers without a pose at this count are left out of the drag and do
                // not move.
                if (p == null) continue;
                _dragStartPoseById[id] = new Vector(p.X, p.Y);
            }
        }

        /// <summary>
        /// Handles pan, drag and marquee in that priority; only one of them runs per move.
        /// </summary>
        private void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            var pos = e.GetPosition(this);
            // The world point is computed before any pan change, so it reflects the view the user
            // currently sees.
            var world = ScreenToWorld(pos);

            // Emit mouse world position for UI readout
            MouseWorldPositionChanged?.Invoke(world);

            if (_panning)
            {
                var delta = pos - _panStartMouse;
                // The new pan is the pan at press plus the total pointer travel, so the world
                // point under the pointer stays put.
                _pan = _panStart + new Vector(delta.X, delta.Y);
                InvalidateVisual();
                e.Handled = true;
                return;
            }

            // A drag whose snapshot is empty (no poses found) does nothing and lets the move fall
            // through to the marquee check.
            if (_dragging && Routine != null && _dragStartPoseById.Count > 0)
            {
                // Total world offset since press; at zoom 20 a 40 pixel move is 2 feet.
                var deltaWorld = world - _dragStartWorld;
                // The begin event waits for the first real move, so a simple click never opens an
                // edit gesture.
                if (!_sentEditBegin)
                {
                    _sentEditBegin = true;
                    EditGestureBegan?.Invoke(_selected.ToArray());
                }

                // apply to all selected from their starting positions
                foreach (var (id, start) in _dragStartPoseById)
                {
                    // Each move starts from the saved pose: with snap 0.5, a start of 10 and a
                    // total offset of 0.3 gives 10.3, which snaps to 10.5.
                    var next = start + deltaWorld;

                    // clamp to mat
                    next = ClampToMat(next);

                    // snap
                    next = SnapToGrid(next, GetSnapStep());

                    // Writes through SetPose, which stores into the formation for CurrentCount.
                    SetPose(id, new Pose(next.X, next.Y, 0.0));
                }

                InvalidateVisual();
                e.Handled = true;
                return;
            }

            if (_marquee)
            {
                _marqueeCurrentScreen = pos;
                InvalidateVisual();
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Ends only the gesture that matches the released button; releasing another button leaves
        /// the current gesture running.
        /// </summary>
        private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            var props = e.GetCurrentPoint(this);

            // A left release during a pan does not stop the pan.
            if (_panning)
            {
                // only stop panning when right/middle released
                if (props.Properties.PointerUpdateKind == PointerUpdateKind.RightButtonReleased ||
                    props.Properties.PointerUpdateKind == PointerUpdateKind.MiddleButtonReleased)
                {
                    _panning = false;
                    e.Pointer.Capture(null);
                    e.Handled = true;
                    return;
                }
            }

            // A right or middle release during a drag does not end it; only the left release does.
            if (_dragging)
            {
                if (props.Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonReleased)
                {
                    _dragging = false;
                    _dragStartPoseById.Clear();
                    // The end event pairs with the begin event; a drag that never moved raises
                    // neither.
                    if (_sentEditBegin)
                    {
                        EditGestureEnded?.Invoke(_selected.ToArray());
                    }
                    _sentEditBegin = false;
                    e.Pointer.Capture(null);
                    e.Handled = true;
                    return;
                }
            }

            // Releasing the left button applies the marquee to the selection using the modifiers
            // held at release time, not at press time.
            if (_marquee)
            {
                if (props.Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonReleased)
                {
                    _marquee = false;
                    e.Pointer.Capture(null);

                    bool toggle = e.KeyModifiers.HasFlag(KeyModifiers.Control);
                    bool add = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

                    var rect = GetMarqueeRectScreen();
                    var ids = HitTestMarquee(rect);

                    // Without modifiers the marquee replaces the selection, so a click on empty
                    // floor with no drag clears it.
                    if (!toggle && !add)
                        _selected.Clear();

                    // Shift adds each enclosed id, and Ctrl flips each enclosed id in or out of
                    // the selection.
                    foreach (var id in ids)
                    {
                        if (toggle)
                        {
                            if (_selected.Contains(id)) _selected.Remove(id);
                            else _selected.Add(id);
                        }
                        else
                        {
                            _selected.Add(id);
                        }
                    }

                    // When the set is empty FirstOrDefault gives Guid.Empty rather than null.
                    _primarySelected = _selected.FirstOrDefault();
                    SelectionChanged?.Invoke(_selected.ToArray());

                    InvalidateVisual();
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Zooms by 10 percent per wheel step and changes the pan so the world point under the
        /// pointer stays under it.
        /// </summary>
        private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            // Horizontal-only scrolling is ignored.
            if (e.Delta.Y == 0)
                return;

            // zoom around mouse position
            var mouse = e.GetPosition(this);

            // World point under the pointer before the zoom changes.
            var before = ScreenToWorld(mouse);

            // The factor ignores the size of the delta; any positive value zooms in by 1.1 and any
            // negative value zooms out by 0.9.
            var factor = e.Delta.Y > 0 ? 1.1 : 0.9;
            // The clamp can leave zoom unchanged at a limit, which makes the pan correction below
            // zero.
            _zoom = Math.Clamp(_zoom * factor, 6.0, 80.0);

            // Example: zoom 20, pan (40,40), pointer (240,140) gives before (10,5); at zoom 22 the
            // same pointer maps to about (9.09,4.55), a shift of about (-0.91,-0.45) feet.
            var after = ScreenToWorld(mouse);
            var deltaWorld = after - before;

            // keep mouse anchored
            _pan += new Vector(deltaWorld.X * _zoom, deltaWorld.Y * _zoom);

            // Continuing the example, the pan moves by (-20,-10) pixels to (20,30), and 10 × 22 +
            // 20 = 240 puts the original point back under the pointer.
            InvalidateVisual();
            e.Handled = true;
        }

        /// <summary>
        /// Escape clears the selection; other keys are left unhandled for the rest of the window.
        /// </summary>
        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Without a routine even Escape is left unhandled.
            if (Routine == null)
                return;

            if (e.Key == Key.Escape)
            {
                _selected.Clear();
                _primarySelected = null;
                SelectionChanged?.Invoke(Array.Empty<Guid>());
                InvalidateVisual();
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Replaces the selection from outside; duplicate ids collapse in the set and a null list
        /// clears it.
        /// </summary>
        public void SetSelectedIds(IReadOnlyList<Guid>? ids)
        {
            _selected.Clear();

            if (ids != null)
            {
                foreach (var id in ids)
                    _selected.Add(id);
            }

            // The primary id becomes the first id in set order, or Guid.Empty when the list is
            // empty.
            _primarySelected = _selected.FirstOrDefault();
            SelectionChanged?.Invoke(_selected.ToArray());
            InvalidateVisual();
        }

        /// <summary>
        /// Same as passing an empty list, so SelectionChanged is raised with an empty array.
        /// </summary>
        public void ClearSelection()
        {
            SetSelectedIds(Array.Empty<Guid>());
        }

        /// <summary>
        /// Positive degrees turn clockwise on screen because world Y grows downward.
        /// </summary>
        public void RotateSelectionCW45() => RotateSelectionDeg(45);
        public void RotateSelectionCCW45() => RotateSelectionDeg(-45);

        /// <summary>
        /// Rotates each selected pose around the selection centroid by the given degrees, then
        /// clamps and snaps it.
        /// </summary>
        private void RotateSelectionDeg(double deg)
        {
            if (Routine == null)
                return;
            if (_selected.Count == 0)
                return;

            // The centroid averages only the selected performers that have a pose at this count.
            var centroid = GetSelectionCentroid();
            if (centroid == null)
                return;

            // Example: at 45 degrees, an offset of (1,0) from the centroid becomes about
            // (0.707,0.707), which is right and down on screen, a clockwise turn.
            var rad = deg * Math.PI / 180.0;
            var cos = Math.Cos(rad);
            var sin = Math.Sin(rad);

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                var dx = p.X - centroid.Value.X;
                var dy = p.Y - centroid.Value.Y;

                // Rotate around centroid
                var rx = (dx * cos) - (dy * sin);
                // Standard two-dimensional rotation of the offset from the centroid.
                var ry = (dx * sin) + (dy * cos);

                var nx = centroid.Value.X + rx;
                var ny = centroid.Value.Y + ry;

                // Clamping and snapping each time means rotating back by the same angle may not
                // restore the exact starting positions, most of all near the mat edges.
                var next = ClampToMat(new Vector(nx, ny));

                // Snap after rotate as well (nice feel)
                next = SnapToGrid(next, GetSnapStep());

                SetPose(id, new Pose(next.X, next.Y, 0.0));
            }

            InvalidateVisual();
        }
        /// <summary>
        /// Places the selected performers on a square-ish grid with the given spacing in feet,
        /// centered on their centroid, filling each row left to right.
        /// </summary>
        public void ArrangeSelectionGrid(double spacingFeet = 6.0)
        {
            if (Routine == null)
                return;
            if (_selected.Count == 0)
                return;

            var centroid = GetSelectionCentroid();
            if (centroid == null)
                return;

            // Slot order follows the set's enumeration order, not the performers' current
            // positions.
            var ids = _selected.ToArray();
            var n = ids.Length;

            // choose a square-ish grid: cols = ceil(sqrt(n))
            var cols = (int)Math.Ceiling(Math.Sqrt(n));
            // Example: five performers give ceil(sqrt(5)) = 3 columns and ceil(5 / 3) = 2 rows,
            // with the last row holding two.
            var rows = (int)Math.Ceiling((double)n / cols);

            // With spacing 6 this grid spans 12 feet wide and 6 feet tall.
            var totalW = (cols - 1) * spacingFeet;
            var totalH = (rows - 1) * spacingFeet;

            // center the grid around the selection centroid
            var startX = centroid.Value.X - (totalW / 2.0);
            // The grid is centered on the centroid, so for that example it starts 6 feet left and
            // 3 feet above it.
            var startY = centroid.Value.Y - (totalH / 2.0);

            int i = 0;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    // Stops filling once every performer has a slot, leaving the rest of the last
                    // row empty.
                    if (i >= n)
                        break;

                    var id = ids[i++];
                    var nx = startX + (c * spacingFeet);
                    var ny = startY + (r * spacingFeet);

                    var next = ClampToMat(new Vector(nx, ny));
                    next = SnapToGrid(next, GetSnapStep());

                    SetPose(id, new Pose(next.X, next.Y, 0.0));
                }
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Lines the selection up along the centroid's Y, evenly spaced and centered on the
        /// centroid's X; for example three performers at spacing 6 around x = 20 land at 14, 20 and
        /// 26.
        /// </summary>
        public void ArrangeSelectionLineHorizontal(double spacingFeet = 6.0)
        {
            if (Routine == null)
                return;
            if (_selected.Count == 0)
                return;

            var centroid = GetSelectionCentroid();
            if (centroid == null)
                return;

            // Order along the line follows the set's enumeration order.
            var ids = _selected.ToArray();
            var n = ids.Length;

            // A single performer gives zero width and moves straight to the centroid.
            var totalW = (n - 1) * spacingFeet;
            var startX = centroid.Value.X - (totalW / 2.0);

            for (int i = 0; i < n; i++)
            {
                var nx = startX + (i * spacingFeet);
                var ny = centroid.Value.Y;

                var next = ClampToMat(new Vector(nx, ny));
                next = SnapToGrid(next, GetSnapStep());

                SetPose(ids[i], new Pose(next.X, next.Y, 0.0));
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Same as the horizontal line but along the centroid's X, spreading the performers
        /// downward from above the centroid.
        /// </summary>
        public void ArrangeSelectionLineVertical(double spacingFeet = 6.0)
        {
            if (Routine == null)
                return;
            if (_selected.Count == 0)
                return;

            var centroid = GetSelectionCentroid();
            if (centroid == null)
                return;

            var ids = _selected.ToArray();
            var n = ids.Length;

            // Total span is spacing times (count - 1), centered on the centroid's Y.
            var totalH = (n - 1) * spacingFeet;
            var startY = centroid.Value.Y - (totalH / 2.0);

            for (int i = 0; i < n; i++)
            {
                var nx = centroid.Value.X;
                var ny = startY + (i * spacingFeet);

                var next = ClampToMat(new Vector(nx, ny));
                next = SnapToGrid(next, GetSnapStep());

                SetPose(ids[i], new Pose(next.X, next.Y, 0.0));
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Moves every selected performer to the smallest X in the selection, keeping each Y.
        /// </summary>
        public void AlignSelectionLeft()
        {
            if (Routine == null)
                return;
            if (_selected.Count == 0)
                return;

            // Starting at positive infinity means the first pose found always becomes the minimum.
            double minX = double.PositiveInfinity;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                if (p.X < minX)
                    minX = p.X;
            }

            // Still infinite only when no selected performer has a pose at this count, in which
            // case nothing moves.
            if (double.IsInfinity(minX))
                return;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                // Because the target came from existing poses it is already on the mat, but it is
                // still snapped, so an off-grid minimum moves to the nearest step.
                var next = ClampToMat(new Vector(minX, p.Y));
                next = SnapToGrid(next, GetSnapStep());
                SetPose(id, new Pose(next.X, next.Y, 0.0));
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Mirror of AlignSelectionLeft using the largest X.
        /// </summary>
        public void AlignSelectionRight()
        {
            if (Routine == null)
                return;
            if (_selected.Count == 0)
                return;

            double maxX = double.NegativeInfinity;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                if (p.X > maxX)
                    maxX = p.X;
            }

            if (double.IsInfinity(maxX))
                return;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                var next = ClampToMat(new Vector(maxX, p.Y));
                next = SnapToGrid(next, GetSnapStep());
                SetPose(id, new Pose(next.X, next.Y, 0.0));
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Moves every selected performer to the smallest Y, the edge drawn nearest the top of the
        /// screen.
        /// </summary>
        public void AlignSelectionTop()
        {
            if (Routine == null)
                return;
            if (_selected.Count == 0)
                return;

            double minY = double.PositiveInfinity;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                if (p.Y < minY)
                    minY = p.Y;
            }

            if (double.IsInfinity(minY))
                return;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                var next = ClampToMat(new Vector(p.X, minY));
                next = SnapToGrid(next, GetSnapStep());
                SetPose(id, new Pose(next.X, next.Y, 0.0));
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Moves every selected performer to the largest Y, the edge nearest the audience label.
        /// </summary>
        public void AlignSelectionBottom()
        {
            if (Routine == null)
                return;
            if (_selected.Count == 0)
                return;

            double maxY = double.NegativeInfinity;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                if (p.Y > maxY)
                    maxY = p.Y;
            }

            if (double.IsInfinity(maxY))
                return;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                var next = ClampToMat(new Vector(p.X, maxY));
                next = SnapToGrid(next, GetSnapStep());
                SetPose(id, new Pose(next.X, next.Y, 0.0));
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Uses the middle of the selection's X bounding box, not the centroid; for X values 2, 3
        /// and 10 the target is 6 while the centroid would be 5.
        /// </summary>
        public void AlignSelectionCenterX()
        {
            if (Routine == null)
                return;
            if (_selected.Count == 0)
                return;

            double minX = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
            }

            if (double.IsInfinity(minX) || double.IsInfinity(maxX))
                return;

            // The midpoint of the extremes, so a single outlier pulls the target toward itself.
            var centerX = (minX + maxX) / 2.0;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                var next = ClampToMat(new Vector(centerX, p.Y));
                next = SnapToGrid(next, GetSnapStep());
                SetPose(id, new Pose(next.X, next.Y, 0.0));
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Same as AlignSelectionCenterX along Y: every selected performer moves to the middle of
        /// the Y extent.
        /// </summary>
        public void AlignSelectionCenterY()
        {
            if (Routine == null)
                return;
            if (_selected.Count == 0)
                return;

            double minY = double.PositiveInfinity;
            double maxY = double.NegativeInfinity;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }

            if (double.IsInfinity(minY) || double.IsInfinity(maxY))
                return;

            var centerY = (minY + maxY) / 2.0;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                var next = ClampToMat(new Vector(p.X, centerY));
                next = SnapToGrid(next, GetSnapStep());
                SetPose(id, new Pose(next.X, next.Y, 0.0));
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Keeps the leftmost and rightmost selected performers in place and spaces the rest evenly
        /// between them in X order.
        /// </summary>
        public void DistributeSelectionHorizontally()
        {
            if (Routine == null)
                return;
            // Needs at least three performers, since two already define both ends.
            if (_selected.Count < 3)
                return;

            var ids = _selected.ToArray();

            // Sorts by current X, placing ids without a pose first.
            Array.Sort(ids, (a, b) =>
            {
                var pa = GetPose(a);
                var pb = GetPose(b);

                if (pa == null && pb == null) return 0;
                if (pa == null) return -1;
                if (pb == null) return 1;

                return pa.X.CompareTo(pb.X);
            });

            // If the first sorted id has no pose the whole call does nothing, since ids without a
            // pose sort to the front.
            var first = GetPose(ids[0]);
            var last = GetPose(ids[^1]);

            if (first == null || last == null)
                return;

            double minX = first.X;
            double maxX = last.X;

            // All performers at the same X leave nothing to spread, so the call returns.
            if (Math.Abs(maxX - minX) < 0.000000001)
                return;

            // Example: four performers with X from 0 to 12 give a step of 4 and targets 0, 4, 8
            // and 12.
            double step = (maxX - minX) / (ids.Length - 1);

            for (int i = 0; i < ids.Length; i++)
            {
                var p = GetPose(ids[i]);
                if (p == null)
                    continue;

                var nextX = minX + (step * i);
                var next = ClampToMat(new Vector(nextX, p.Y));
                next = SnapToGrid(next, GetSnapStep());

                SetPose(ids[i], new Pose(next.X, next.Y, 0.0));
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Same as DistributeSelectionHorizontally but along Y, keeping the topmost and bottommost
        /// performers fixed.
        /// </summary>
        public void DistributeSelectionVertically()
        {
            if (Routine == null)
                return;
            if (_selected.Count < 3)
                return;

            var ids = _selected.ToArray();

            Array.Sort(ids, (a, b) =>
            {
                var pa = GetPose(a);
                var pb = GetPose(b);

                if (pa == null && pb == null) return 0;
                if (pa == null) return -1;
                if (pb == null) return 1;

                return pa.Y.CompareTo(pb.Y);
            });

            var first = GetPose(ids[0]);
            var last = GetPose(ids[^1]);

            if (first == null || last == null)
                return;

            double minY = first.Y;
            double maxY = last.Y;

            if (Math.Abs(maxY - minY) < 0.000000001)
                return;

            double step = (maxY - minY) / (ids.Length - 1);

            for (int i = 0; i < ids.Length; i++)
            {
                var p = GetPose(ids[i]);
                if (p == null)
                    continue;

                var nextY = minY + (step * i);
                var next = ClampToMat(new Vector(p.X, nextY));
                next = SnapToGrid(next, GetSnapStep());

                SetPose(ids[i], new Pose(next.X, next.Y, 0.0));
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Flips the selection left to right within its own X extent, keeping each Y.
        /// </summary>
        public void MirrorSelectionHorizontal()
        {
            if (Routine == null)
                return;
            if (_selected.Count == 0)
                return;

            // Mirror across the selection's bounding box center X
            double minX = double.PositiveInfinity;
            // The mirror line is the middle of the X bounding box, so the left and right extremes
            // swap places.
            double maxX = double.NegativeInfinity;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
            }

            if (double.IsInfinity(minX) || double.IsInfinity(maxX))
                return;

            // Example: X from 2 to 10 gives a center of 6.
            var centerX = (minX + maxX) / 2.0;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                // Reflects across the center as 2 × center - x, so with center 6 a performer at 3
                // moves to 9.
                var nx = centerX + (centerX - p.X);
                var next = ClampToMat(new Vector(nx, p.Y));
                next = SnapToGrid(next, GetSnapStep());
                SetPose(id, new Pose(next.X, next.Y, 0.0));
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Flips the selection top to bottom within its own Y extent, keeping each X.
        /// </summary>
        public void MirrorSelectionVertical()
        {
            if (Routine == null)
                return;
            if (_selected.Count == 0)
                return;

            // Mirror across the selection's bounding box center Y
            double minY = double.PositiveInfinity;
            double maxY = double.NegativeInfinity;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }

            if (double.IsInfinity(minY) || double.IsInfinity(maxY))
                return;

            var centerY = (minY + maxY) / 2.0;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                // Reflects across the middle of the Y extent, so the top and bottom extremes swap.
                var ny = centerY + (centerY - p.Y);
                var next = ClampToMat(new Vector(p.X, ny));
                next = SnapToGrid(next, GetSnapStep());
                SetPose(id, new Pose(next.X, next.Y, 0.0));
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Snaps each selected pose using the step passed in, not SnapStep.
        /// </summary>
        public void SnapSelectionToGrid(double stepFeet)
        {
            if (Routine == null)
                return;
            if (_selected.Count == 0)
                return;
            // A zero or negative step returns early instead of passing the selection through
            // unchanged.
            if (stepFeet <= 0)
                return;

            foreach (var id in _selected)
            {
                var p = GetPose(id);
                if (p == null)
                    continue;

                // Clamping first keeps the snapped position tied to the mat bounds.
                var next = ClampToMat(new Vector(p.X, p.Y));
                next = SnapToGrid(next, stepFeet);

                SetPose(id, new Pose(next.X, next.Y, 0.0));
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Returns the formation to show at a count: the stored one for that exact count, else a
        /// copy of the latest earlier formation carrying the asked-for count, else an empty
        /// formation. Example: with formations at counts 0 and 16, count 10 shows the poses from 0,
        /// and the ghosts at 18 show the poses from 16.
        /// </summary>
        private Formation? GetVisibleFormation(int count)
        {
            if (Routine == null)
                return null;

            // An exact match is returned as the stored object itself.
            var exact = Routine.Formations.FirstOrDefault(f => f.CountIndex == count);
            if (exact != null)
                return exact;

            // Only earlier counts are used; a later formation never fills in for a count before
            // it.
            var prev = Routine.Formations
                .Where(f => f.CountIndex < count)
                .OrderByDescending(f => f.CountIndex)
                .FirstOrDefault();

            if (prev != null)
            {
                // The pose dictionary is copied with ToDictionary, so adding or replacing entries
                // in the result does not change the earlier formation's dictionary.
                return new Formation(
                    count,
                    prev.PosesByPerformerId.ToDictionary(
                        kvp => kvp.Key,
                        kvp => kvp.Value));
            }

            // With no earlier formation the result is empty, so nothing is drawn and hit tests
            // find nothing.
            return new Formation(count, new Dictionary<Guid, Pose>());
        }

        // -------------------------
        // Data access
        // -------------------------

        private Pose? GetPose(Guid id)
        {
            // Reads from the visible formation, which may be inherited from an earlier count.
            if (Routine == null) return null;
            var f = GetVisibleFormation(CurrentCount);
            if (f == null) return null;

            return f.PosesByPerformerId.TryGetValue(id, out var p) ? p : null;
        }

        /// <summary>
        /// Stores a pose into the formation that the routine's GetOrCreateFormation returns for
        /// CurrentCount, never into an inherited earlier formation.
        /// </summary>
        private void SetPose(Guid id, Pose pose)
        {
            if (Routine == null) return;

            // Writes the routine's formation for CurrentCount, while GetPose reads the visible
            // one, which may be a copy of an earlier count.
            var f = Routine.GetOrCreateFormation(CurrentCount);
            f.PosesByPerformerId[id] = pose;
        }

        // -------------------------
        // Hit testing
        // -------------------------

        private Guid? HitTestPerformer(Vector world)
        {
            // Finds the first performer, in cast order, whose center lies within 0.55 feet of the
            // world point.
            if (Routine == null) return null;

            var f = GetVisibleFormation(CurrentCount);
            if (f == null)
                return null;

            // When circles overlap, the performer earlier in the cast wins.
            foreach (var perf in Routine.Cast)
            {
                if (!f.PosesByPerformerId.TryGetValue(perf.Id, out var pose))
                    continue;

                var p = new Vector(pose.X, pose.Y);
                // The distance is in world feet, so at zoom 20 a click must land within 11 pixels
                // of the center.
                if ((p - world).Length <= PerformerRadiusWorld)
                    return perf.Id;
            }

            return null;
        }

        /// <summary>
        /// Returns the performers whose center, converted to screen pixels, lies inside the marquee
        /// rectangle; a circle only partly inside does not count unless its center is.
        /// </summary>
        private IReadOnlyList<Guid> HitTestMarquee(Rect rectScreen)
        {
            if (Routine == null) return Array.Empty<Guid>();

            var f = GetVisibleFormation(CurrentCount);
            if (f == null)
                return Array.Empty<Guid>();

            var list = new List<Guid>();

            foreach (var perf in Routine.Cast)
            {
                if (!f.PosesByPerformerId.TryGetValue(perf.Id, out var pose))
                    continue;

                var sp = WorldToScreen(new Vector(pose.X, pose.Y));
                // Performers are tested in cast order, so the result follows cast order.
                if (rectScreen.Contains(sp))
                    list.Add(perf.Id);
            }

            return list;
        }

        /// <summary>
        /// Builds the same normalized rectangle that DrawMarquee shows, so what is drawn matches
        /// what is selected.
        /// </summary>
        private Rect GetMarqueeRectScreen()
        {
            var a = _marqueeStartScreen;
            var b = _marqueeCurrentScreen;

            var x = Math.Min(a.X, b.X);
            var y = Math.Min(a.Y, b.Y);
            var x2 = Math.Max(a.X, b.X);
            var y2 = Math.Max(a.Y, b.Y);

            // The two-corner Rect constructor gives a non-negative size because the corners are
            // already ordered.
            return new Rect(new Point(x, y), new Point(x2, y2));
        }

        /// <summary>
        /// Returns the average position of the selected performers that have a pose at
        /// CurrentCount, or null when none do.
        /// </summary>
        private Vector? GetSelectionCentroid()
        {
            if (Routine == null)
                return null;

            if (_selected.Count == 0)
                return null;

            var f = GetVisibleFormation(CurrentCount);
            if (f == null)
                return null;

            double sumX = 0;
            double sumY = 0;
            int count = 0;

            // Ids without a pose are skipped and do not pull the average toward zero.
            foreach (var id in _selected)
            {
                if (!f.PosesByPerformerId.TryGetValue(id, out var p))
                    continue;

                sumX += p.X;
                sumY += p.Y;
                count++;
            }

            // Guards the division when every selected id lacks a pose.
            if (count == 0)
                return null;

            return new Vector(sumX / count, sumY / count);
        }

        // -------------------------
        // Coordinate transforms
        // -------------------------

        private Point WorldToScreen(Vector world)
        {
            // Scales feet by zoom and adds the pan; at zoom 20 and pan (40,40) the mat corner
            // (54,42) maps to (1120,880).
            return new Point(world.X * _zoom + _pan.X, world.Y * _zoom + _pan.Y);
        }

        /// <summary>
        /// Inverse of WorldToScreen; at zoom 20 and pan (40,40), pixel (240,140) maps to (10,5)
        /// feet.
        /// </summary>
        private Vector ScreenToWorld(Point screen)
        {
            return new Vector((screen.X - _pan.X) / _zoom, (screen.Y - _pan.Y) / _zoom);
        }

        /// <summary>
        /// Lets the host convert a pixel point with the same zoom and pan the control uses.
        /// </summary>
        public Vector GetWorldPointFromScreen(Point screen)
        {
            return ScreenToWorld(screen);
        }

        private Rect WorldRectToScreen(Rect world)
        {
            // Convert the corners.
            var tl = WorldToScreen(new Vector(world.X, world.Y));
            var br = WorldToScreen(new Vector(world.Right, world.Bottom));

            // Converting only two corners is enough because the transform is a scale plus offset
            // with no rotation.
            return new Rect(tl, br);
        }

        /// <summary>
        /// Rounds each axis to the nearest multiple of the step; Math.Round uses round-half-to-even
        /// by default, so with step 0.5 the value 1.26 becomes 1.5 but 1.25 (2.5 steps) becomes
        /// 1.0.
        /// </summary>
        private static Vector SnapToGrid(Vector w, double snap)
        {
            if (snap <= 0) return w;
            // A zero or negative step returns the input unchanged instead of dividing by it.
            var sx = Math.Round(w.X / snap) * snap;
            var sy = Math.Round(w.Y / snap) * snap;
            return new Vector(sx, sy);
        }

        /// <summary>
        /// Keeps a point on the mat, 0 to 54 in X and 0 to 42 in Y; for example (-3,50) becomes
        /// (0,42).
        /// </summary>
        private static Vector ClampToMat(Vector w)
        {
            var x = Math.Clamp(w.X, 0, MatW);
            var y = Math.Clamp(w.Y, 0, MatH);
            return new Vector(x, y);
        }
    }
}
