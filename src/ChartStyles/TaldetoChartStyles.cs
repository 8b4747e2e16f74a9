/*
 * Defines two NinjaTrader chart styles that paint price bars with Direct2D from the ChartStyle
 * OnRender hook. TaldetoRecallLineStyle fetches one TaldetoRecallChargeSnap for the series' instrument
 * on each paint. The sign of its Dir picks the colours and the ribbon direction for both the
 * corridor and the line, and its LaneFrac raises the floor that MapY squeezes the closes above.
 * Each paint draws the backdrop, then the corridor, then the line from back to front, so later
 * layers cover earlier ones. TaldetoStyle paints the same backdrop and then, for each bar, a wick
 * rectangle under a body rectangle. Both styles create and dispose their small Direct2D brushes
 * and geometries inside each call rather than keeping them between paints.
 */
#region Using declarations
using System;
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;

// Taldeto's own chart painters:
//
//   - Taldeto Recall Line: the chart's closes as a line, the latest minutes
//     thickened into a ribbon tinted and tilted by the live recall side
//   - Taldeto Breaker Bars: bricked bars with a thin wick bar behind each body
//
// Both can paint the same Taldeto backdrop behind the plot. The recall side is
// read off the primary series' own instrument, so switching the chart's
// instrument switches the reading with it.
#endregion

namespace NinjaTrader.NinjaScript.ChartStyles
{
    #region TaldetoRecallLineStyle

    /// <summary>
    /// Taldeto Recall Line: a line through the chart's close prices. The closes
    /// before the warm window are a thin faint thread; the warm window gets a
    /// half-depth translucent ribbon; the charge window gets a full-depth
    /// opaque ribbon with an ink edge and one tick per minute. The live side
    /// from the recall charge feed picks the rim colour (red when negative,
    /// cyan when positive, the up brush when flat) and which way the ribbons
    /// hang off the line. A lane the snapshot reserves at the panel floor
    /// squeezes the line above it.
    /// </summary>
    public class TaldetoRecallLineStyle : ChartStyle
    {
        /// <summary>
        /// Icon object, created on the first read of Icon and reused after that.
        /// </summary>
        private object icon;

        /// <summary>
        /// BarWidth 2 paints 2*2+4 = 8 wide and 0 paints 4; the floor of 3 only matters for
        /// negative widths.
        /// </summary>
        public override int GetBarPaintWidth(int barWidth)
        {
            return Math.Max(3, barWidth * 2 + 4);
        }

        public override object Icon
        {
            get { return icon ?? (icon = NinjaTrader.Gui.Tools.Icons.ChartLineOnClose); }
        }

        #region color helpers

        /// <summary>
        /// Converts 0..255 channels to Direct2D's 0..1 floats, so Col(255, 59, 92, 1) becomes about
        /// (1.0, 0.231, 0.361, 1).
        /// </summary>
        private static SharpDX.Color4 Col(int r, int g, int b, float a)
        {
            return new SharpDX.Color4(r / 255f, g / 255f, b / 255f, a);
        }

        /// <summary>
        /// The charged tail's body, dark-bodied lit under a side rim. rim * 0.2
        /// keeps the hue while staying clearly darker than the rim, so the mass
        /// reads as its own object under the line.
        /// </summary>
        private static SharpDX.Color4 Mass(SharpDX.Color4 rim, float a)
        {
            // Worked for the cyan rim (34, 211, 238): the channels 0.133, 0.827, 0.933 become
            // about 0.067, 0.195, 0.237. The small added offsets lean the body toward blue even
            // when a rim channel is zero.
            return new SharpDX.Color4(rim.Red * 0.2f + 0.02f, rim.Green * 0.2f + 0.03f, rim.Blue * 0.2f + 0.05f, a);
        }

        /// <summary>Taldeto ink, panel-tinted rather than pure black, so the slab outline reads against the glow.</summary>
        private static SharpDX.Color4 InkCol(float a)
        {
            return Col(6, 14, 22, a);
        }

        private void Box(float x, float y, float w, float h, SharpDX.Color4 c)
        {
            // A rectangle with zero or negative width or height is skipped before any brush is
            // created.
            if (w <= 0f || h <= 0f) { return; }
            // A new brush is created and disposed on every call, so nothing is held between
            // paints.
            var b = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, c);
            RenderTarget.FillRectangle(new SharpDX.RectangleF(x, y, w, h), b);
            b.Dispose();
        }

        /// <summary>A polyline from point i0 to i1, dy added to every y.</summary>
        private void StrokeSeg(float[] xs, float[] ys, int i0, int i1, float dy,
            SharpDX.Color4 c, float thick)
        {
            // At least two points are needed. i1 is inclusive, so i0 = 0 and i1 = 3 stroke four
            // points, and both indexes must lie inside xs and ys.
            if (i1 - i0 < 1) { return; }
            var path = new SharpDX.Direct2D1.PathGeometry(RenderTarget.Factory);
            var sink = path.Open();
            // The figure is hollow and left open, so only the stroke is drawn and the two ends are
            // not joined.
            sink.BeginFigure(new SharpDX.Vector2(xs[i0], ys[i0] + dy), SharpDX.Direct2D1.FigureBegin.Hollow);
            for (int i = i0 + 1; i <= i1; i++)
                sink.AddLine(new SharpDX.Vector2(xs[i], ys[i] + dy));
            sink.EndFigure(SharpDX.Direct2D1.FigureEnd.Open);
            // The sink is closed and disposed before drawing; the geometry itself is disposed only
            // after it has been drawn.
            sink.Close();
            sink.Dispose();
            var b = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, c);
            RenderTarget.DrawGeometry(path, b, thick);
            b.Dispose();
            path.Dispose();
        }

        /// <summary>A filled ribbon from point i0 to i1: each point reaches d0 off its line forward and d1 back.</summary>
        private void FillRibbon(float[] xs, float[] ys, int i0, int i1, float d0, float d1,
            SharpDX.Color4 c)
        {
            if (i1 <= i0) { return; }
            var path = new SharpDX.Direct2D1.PathGeometry(RenderTarget.Factory);
            var sink = path.Open();
            // The outline runs forward along the line offset by d0, then back offset by d1, and
            // closes. With d0 = 1 and d1 = 17 it fills a band from 1px to 17px below each point,
            // because screen y grows downward.
            sink.BeginFigure(new SharpDX.Vector2(xs[i0], ys[i0] + d0), SharpDX.Direct2D1.FigureBegin.Filled);
            for (int i = i0 + 1; i <= i1; i++)
                sink.AddLine(new SharpDX.Vector2(xs[i], ys[i] + d0));
            for (int i = i1; i >= i0; i--)
                sink.AddLine(new SharpDX.Vector2(xs[i], ys[i] + d1));
            sink.EndFigure(SharpDX.Direct2D1.FigureEnd.Closed);
            sink.Close();
            sink.Dispose();
            var b = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, c);
            RenderTarget.FillGeometry(path, b);
            b.Dispose();
            path.Dispose();
        }

        /// <summary>
        /// Squeeze a panel y into the band between the panel top and baseY when
        /// that band is a sensible size, and leave it alone when it is not.
        /// The position within the panel (clamped to 0..1) is kept, so the
        /// panel top stays the top and the panel floor lands on baseY.
        /// </summary>
        private static float MapY(float y, NinjaTrader.Gui.Chart.ChartPanel panel, float baseY)
        {
            // Without a panel, or with one under 8px tall, y passes through unchanged.
            if (panel == null) { return y; }
            float H = panel.H;
            if (H < 8f) { return y; }
            float bandH = baseY - panel.Y;
            // The squeeze applies only when the band above baseY is at least 24px tall and baseY
            // sits more than 8px above the floor. Otherwise there is no lane worth making room
            // for.
            if (bandH < 24f || bandH >= H - 8f) { return y; }
            // Worked: panel Y 100, H 400 and baseY 400 give bandH 300. A y of 300 has t 0.5 and
            // maps to 250, and the floor y of 500 maps to 400.
            float t = (y - panel.Y) / H;
            if (t < 0f) { t = 0f; } else if (t > 1f) { t = 1f; }
            return panel.Y + t * bandH;
        }

        #endregion

        #region backdrop and corridor

        /// <summary>
        /// The Taldeto wash: a vertical gradient, a centre glow, faint rules and
        /// a vignette from every edge, painted over the plot panel.
        /// </summary>
        private void RenderBackdrop(NinjaTrader.Gui.Chart.ChartScale chartScale)
        {
            NinjaTrader.Gui.Chart.ChartPanel cp = chartScale.ChartPanel;
            if (cp == null) { return; }
            float x0 = cp.X, y0 = cp.Y, w = cp.W, h = cp.H;
            if (w <= 2f || h <= 2f) { return; }
            // BackdropGlow 0..100 becomes a 0..1 factor. It scales only the glow and rule alphas;
            // the gradient and the vignette ignore it.
            float g = BackdropGlow / 100f;

            // Fourteen opaque bands shade from (13, 21, 30) at the top to (7, 11, 17) at the
            // bottom. Each band is 1px taller than its step, so neighbours overlap and no gap
            // opens at fractional heights.
            float stepY = h / 14f;
            for (int i = 0; i < 14; i++)
            {
                float f = i / 13f;
                int r = (int)(13f - 6f * f);
                int gg = (int)(21f - 10f * f);
                int b = (int)(30f - 13f * f);
                Box(x0, y0 + i * stepY, w, stepY + 1f, Col(r, gg, b, 1f));
            }
            // Seven nested boxes share a centre at 42% of the height, with half-heights from 6% to
            // 42% of h. Their alphas stack, so the centre lies under all seven (7 × 0.012 × 0.6 ≈
            // 0.05 at the default glow of 60).
            float cy = y0 + h * 0.42f;
            for (int i = 0; i < 7; i++)
            {
                float ry = h * 0.06f * (i + 1);
                Box(x0, cy - ry, w, ry * 2f, Col(30, 120, 150, 0.012f * g));
            }
            // Rules run every 70px down from the top and stop short of the last 4px.
            for (float yy = y0 + 70f; yy < y0 + h - 4f; yy += 70f)
                Box(x0, yy, w, 1f, Col(60, 140, 170, 0.045f * g));
            // Nine 7px strips on each edge, 63px in all, fade from alpha 0.035 at the edge to
            // about 0.004 innermost; side strips run at 70% of that. The strips overlap at the
            // corners, which darkens them more.
            for (int i = 0; i < 9; i++)
            {
                float k = 0.035f * (9f - i) / 9f;
                float m = i * 7f;
                Box(x0, y0 + m, w, 7f, Col(0, 0, 0, k));
                Box(x0, y0 + h - m - 7f, w, 7f, Col(0, 0, 0, k));
                Box(x0 + m, y0, 7f, h, Col(0, 0, 0, k * 0.7f));
                Box(x0 + w - m - 7f, y0, 7f, h, Col(0, 0, 0, k * 0.7f));
            }
        }

        /// <summary>
        /// Slatted corridor walls along the top and bottom of the panel, tinted
        /// by the live side (red when negative, cyan when positive, slate when
        /// flat). The slats crowd toward each wall's inner edge and drift with
        /// the wall clock; faint vertical seams mark every minute boundary of
        /// the visible bars.
        /// </summary>
        private void RenderCorridor(
            NinjaTrader.Gui.Chart.ChartControl chartControl,
            NinjaTrader.Gui.Chart.ChartScale chartScale,
            NinjaTrader.Gui.Chart.ChartBars chartBars,
            int dir)
        {
            NinjaTrader.Gui.Chart.ChartPanel cp = chartScale.ChartPanel;
            if (cp == null) { return; }
            float lx = cp.X, ly = cp.Y, lw = cp.W, lh = cp.H;
            // Panels no wider than 8px or no taller than 40px get no corridor.
            if (lw <= 8f || lh <= 40f) { return; }

            int cr, cg, cb;
            // The red and cyan are the same rim colours OnRender uses for a negative and a
            // positive side.
            if (dir < 0) { cr = 255; cg = 59; cb = 92; }
            else if (dir > 0) { cr = 34; cg = 211; cb = 238; }
            else { cr = 70; cg = 130; cb = 160; }

            // Worked: lh 400 and CorridorDepth 26 give depth 104. The cap holds depth to 45% of
            // the panel, and a depth under 12px draws nothing.
            float depth = lh * (CorridorDepth / 100f);
            if (depth > lh * 0.45f) { depth = lh * 0.45f; }
            if (depth < 12f) { return; }

            // Slat comb: slat k sits depth / (k + 1 - offset) back from the
            // wall's inner edge, offset being the fraction of the current
            // scroll step, and each further slat is fainter.
            float offset = 0f;
            // At or below 0.05 seconds the offset stays 0 and the slats hold still. As the offset
            // nears 1, slat k slides into the place slat k-1 held at 0, so the motion loops
            // without a jump.
            if (CorridorScrollSeconds > 0.05)
                offset = (float)(DateTime.Now.TimeOfDay.TotalSeconds / CorridorScrollSeconds % 1.0);
            // yTop is the panel's top edge and yBottom its bottom edge in screen coordinates; each
            // wall's inner edge lies depth in from its edge.
            float yTop = ly;
            float yBottom = ly + lh;
            const int kSlats = 18;
            for (int k = 1; k <= kSlats; k++)
            {
                float r = k + 1f - offset;
                // Worked with depth 104 and offset 0: slat 1 sits 52px from the top edge, slat 2
                // about 69px and slat 17 about 98px, so the spacing tightens toward depth.
                float f = depth / r;         // k=1 gives the .5 first boundary
                // Alpha falls from 0.085 for slat 1 to about 0.013 for slat 18.
                float av = 0.085f / (1f + 0.32f * (k - 1));
                if (av < 0.004f) { break; }
                // The bottom slat mirrors the top one, measured up from the panel's bottom edge.
                Box(lx, yTop + depth - f, lw, 1.4f, Col(cr, cg, cb, av));
                Box(lx, yBottom - depth + f - 1.4f, lw, 1.4f, Col(cr, cg, cb, av));
            }

            // Seams: one faint line wherever the bar clock moves to a new
            // minute, skipping the first visible bar.
            NinjaTrader.Data.Bars bars = chartBars.Bars;
            if (bars == null) { return; }
            int from = chartBars.FromIndex;
            int to = chartBars.ToIndex;
            if (from < 0) { return; }
            // A negative FromIndex ends the seams entirely, while an overlong ToIndex is clamped
            // to the last bar.
            if (to >= bars.Count) { to = bars.Count - 1; }
            int prev = -1;
            for (int i = from; i <= to; i++)
            {
                // Only the minute field of each bar time is compared with the previous visible
                // bar's, so a seam marks each change of minute between neighbours.
                int m = bars.GetTime(i).Minute;
                if (m == prev) { continue; }
                bool first = prev < 0;
                prev = m;
                // The first visible bar only seeds prev, so no seam is drawn at the left edge.
                if (first) { continue; }
                float sx = chartControl.GetXByBarIndex(chartBars, i);
                Box(sx, cp.Y, 1f, lh, Col(cr, cg, cb, 0.035f));
            }
        }

        #endregion

        public override void OnRender(
            NinjaTrader.Gui.Chart.ChartControl chartControl,
            NinjaTrader.Gui.Chart.ChartScale chartScale,
            NinjaTrader.Gui.Chart.ChartBars chartBars)
        {
            NinjaTrader.Data.Bars bars = chartBars.Bars;
            if (bars == null) { return; }

            // This chart's OWN snapshot: read off the instrument this series
            // carries. Fetched once per paint pass and handed to both pictures.
            NinjaTrader.NinjaScript.Indicators.Taldeto.TaldetoRecallChargeSnap snap = null;
            // Any exception from the feed lookup leaves snap null, which reads as a flat side (dir
            // 0) with no floor lane.
            try
            {
                if (bars.Instrument != null)
                    snap = NinjaTrader.NinjaScript.Indicators.Taldeto.TaldetoRecallChargeFeed
                        .Get(bars.Instrument.FullName);
            }
            catch { /* an unmatched instrument just means no charge yet */ }
            // Only the sign of Dir is used below.
            int dir = snap != null ? snap.Dir : 0;

            // Layers paint in call order, so the backdrop and the corridor lie under the line.
            if (ShowBackdrop) { RenderBackdrop(chartScale); }
            if (ShowCorridor) { RenderCorridor(chartControl, chartScale, chartBars, dir); }

            int to = chartBars.ToIndex;
            // Extends one past ToIndex when a bar exists there, so the newest bar joins the line;
            // after clamping, at least two points are required.
            if (to >= 0 && to < bars.Count - 1) { to++; }
            int from = chartBars.FromIndex;
            if (from < 0) { from = 0; }
            if (to >= bars.Count) { to = bars.Count - 1; }
            if (to <= from) { return; }

            NinjaTrader.Gui.Chart.ChartPanel cp = chartScale.ChartPanel;
            // The default floor is the panel's bottom edge. With no panel it falls back to the y
            // of the scale's minimum value.
            float baseY = cp != null ? cp.Y + cp.H : chartScale.GetYByValue(chartScale.MinValue);

            // A live snapshot can reserve a lane at the panel floor; the line
            // is then squeezed into the space above it (see MapY).
            if (snap != null && cp != null && snap.LaneFrac > 0.05f)
            {
                // Worked: H 400 and LaneFrac 0.2 give an 80px lane, so baseY moves to Y + 320 and
                // MapY squeezes the closes into the top 320px.
                float gap = cp.H * snap.LaneFrac;
                baseY = cp.Y + cp.H - gap;
            }

            // A flat side takes the Up brush at full alpha through ToDx.
            SharpDX.Color4 rim = dir < 0 ? Col(255, 59, 92, 1f)
                                : dir > 0 ? Col(34, 211, 238, 1f)
                                : ToDx(UpBrush, 1f);
            // The side picks which way the ribbons hang off the line: up for
            // a negative side, down otherwise.
            float tilt = dir < 0 ? -1f : 1f;

            // xs and ys hold one screen point per visible bar, with index 0 for bar from; all
            // drawing below indexes these arrays, not bar numbers.
            int n = to - from + 1;
            float[] xs = new float[n];
            float[] ys = new float[n];
            int m = 0;
            for (int i = from; i <= to; i++)
            {
                xs[m] = chartControl.GetXByBarIndex(chartBars, i);
                ys[m] = MapY(chartScale.GetYByValue(bars.GetClose(i)), cp, baseY);
                m++;
            }
            if (m < 2) { return; }

            // ---- back to front: faint thread > warm ribbon > charged tail > tip
            //
            // Bar counts for the two windows come from the chart's period:
            // seconds charts use their own value, anything else counts as 5s.
            int psec = bars.BarsPeriod.BarsPeriodType == NinjaTrader.Data.BarsPeriodType.Second
                ? Math.Max(1, bars.BarsPeriod.Value) : 5;
            // Worked with the defaults of 2 and 6 minutes: a 1-second chart gives winBars 120 and
            // warmBars 360, and any non-second period gives 24 and 72. The floors keep the charge
            // window at 6 points or more and the warm window at least 6 points longer.
            int winBars = Math.Max(6, (int)Math.Round(ChargeWindowMinutes * 60.0 / psec));
            int warmBars = Math.Max(winBars + 6, (int)Math.Round(WarmWindowMinutes * 60.0 / psec));
            int last = m - 1;
            // Both window starts clamp to 0. With fewer points than a window, the thread or the
            // warm ribbon then draws nothing.
            int iWin = Math.Max(0, last - winBars);
            int iWarm = Math.Max(0, last - warmBars);
            SharpDX.Color4 mass = Mass(rim, 1f);           // dark body under the rim colour
            float depth = SlabDepthPx * tilt;              // charged tail depth, signed by the side
            // The warm ribbon reaches 55% of the slab depth, so 17px gives about 9.35px.
            float warmD = SlabDepthPx * 0.55f * tilt;
            // The thread covers everything older than the warm window, in the rim colour at 22%
            // alpha.
            StrokeSeg(xs, ys, 0, iWarm, 0f, new SharpDX.Color4(rim.Red, rim.Green, rim.Blue, 0.22f), 1.5f);
            if (iWarm < iWin)
            {
                // The warm ribbon runs from 1px off the line to warmD at half alpha, with a 50%
                // rim stroke along the line itself.
                FillRibbon(xs, ys, iWarm, iWin, tilt * 1f, warmD,
                    new SharpDX.Color4(mass.Red, mass.Green, mass.Blue, 0.5f));
                StrokeSeg(xs, ys, iWarm, iWin, 0f, new SharpDX.Color4(rim.Red, rim.Green, rim.Blue, 0.5f), 1.9f);
            }
            // The charged tail is a near-opaque mass from 1px off the line to the full signed
            // depth, with ink stroked along its far edge at dy = depth.
            FillRibbon(xs, ys, iWin, last, tilt * 1f, depth,
                new SharpDX.Color4(mass.Red, mass.Green, mass.Blue, 0.97f));
            StrokeSeg(xs, ys, iWin, last, depth, InkCol(0.92f), 1.3f);
            // One tick per minute of points: perMin is 60 on 1-second charts and 12 otherwise.
            // Ticks start one minute into the charge window and stop before the last point.
            int perMin = Math.Max(1, (int)Math.Round(60.0 / psec));
            for (int i = iWin + perMin; i < last; i += perMin)
                Box(xs[i] - 0.5f, ys[i] + Math.Min(tilt * 1.6f, depth * 0.86f),
                    1f, Math.Abs(depth * 0.86f - tilt * 1.6f), new SharpDX.Color4(rim.Red, rim.Green, rim.Blue, 0.14f));
            // The rim stroke is drawn last, so the line stays on top of its own ribbon and ticks.
            StrokeSeg(xs, ys, iWin, last, 0f, rim, 2.6f);
            // The tip is a 2.6px bar, the rim stroke's width, centred on the last close. It runs
            // to the panel's right edge, or 40px without a panel.
            float tipX = cp != null ? cp.X + cp.W : xs[last] + 40f;
            if (tipX > xs[last])
                Box(xs[last], ys[last] - 1.3f, tipX - xs[last], 2.6f,
                    new SharpDX.Color4(rim.Red, rim.Green, rim.Blue, 0.55f));
        }

        private static SharpDX.Color4 ToDx(Brush brush, float alpha)
        {
            // A non-solid brush falls back to a fixed light blue. For a solid brush, its own alpha
            // is replaced by the alpha argument.
            var sb = brush as SolidColorBrush;
            if (sb == null) { return Col(150, 214, 240, alpha); }
            var c = sb.Color;
            return new SharpDX.Color4(c.R / 255f, c.G / 255f, c.B / 255f, alpha);
        }

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "Taldeto Recall Line";
                ChartStyleType = (NinjaTrader.Gui.Chart.ChartStyleType)521;
                BarWidth = 2;

                // Each brush is frozen when it can be; a frozen WPF brush can no longer change and
                // can be shared across threads.
                var idle = new SolidColorBrush(Color.FromRgb(96, 214, 244));
                if (idle.CanFreeze) { idle.Freeze(); }
                UpBrush = idle;
                var unused = new SolidColorBrush(Color.FromRgb(86, 126, 168));
                if (unused.CanFreeze) { unused.Freeze(); }
                DownBrush = unused;

                var edge = new SolidColorBrush(Color.FromRgb(125, 240, 255));
                if (edge.CanFreeze) { edge.Freeze(); }
                Stroke = new NinjaTrader.Gui.Stroke(edge, 2);
                Stroke2 = new NinjaTrader.Gui.Stroke(edge, 1);

                ShowBackdrop = true;
                BackdropGlow = 60;
                ShowCorridor = true;
                CorridorDepth = 26;
                CorridorScrollSeconds = 3.0;
                SlabDepthPx = 17;
                ChargeWindowMinutes = 2;
                WarmWindowMinutes = 6;
            }
            else if (State == State.Configure)
            {
                // Friendlier names for the inherited brushes in the Properties grid.
                SetPropertyName("UpBrush", "Idle line");
                SetPropertyName("DownBrush", "Unused");
                SetPropertyName("Stroke", "Line weight");
            }
        }

        #region Properties

        [Display(Name = "Taldeto backdrop", GroupName = "Taldeto Recall", Order = 1)]
        public bool ShowBackdrop { get; set; }

        /// <summary>
        /// At 0 the glow and rules are fully transparent, while the gradient and the vignette still
        /// paint.
        /// </summary>
        [Display(Name = "Backdrop glow", GroupName = "Taldeto Recall", Order = 2)]
        [Range(0, 100)]
        public int BackdropGlow { get; set; }
        /// <summary>
        /// OnRender signs this by the side, so it sets the depth in either direction off the line.
        /// </summary>
        [Display(Name = "Slab depth (px)", Description = "How deep the charged tail's mass runs. The warm tier before it runs at just over half this.", GroupName = "Taldeto Recall", Order = 3)]
        [Range(6, 40)]
        public int SlabDepthPx { get; set; }

        [Display(Name = "Charge window (minutes)", Description = "Wall-clock length of the opaque, hard-edged tail. Converted through the chart's own period, so it means the same thing on 1s or 5s.", GroupName = "Taldeto Recall", Order = 4)]
        [Range(1, 10)]
        public int ChargeWindowMinutes { get; set; }

        /// <summary>
        /// The code holds warmBars at least 6 points above winBars, so a value not above the charge
        /// window still yields a thin warm tier.
        /// </summary>
        [Display(Name = "Warm window (minutes)", Description = "Wall-clock length of the soft haze before the charge window. Must run longer than the charge window.", GroupName = "Taldeto Recall", Order = 5)]
        [Range(2, 30)]
        public int WarmWindowMinutes { get; set; }


        [Display(Name = "Corridor walls", Description = "Slatted walls in the dead margins above and below price, so the panel reads as a room rather than a void. Tinted by the live side.", GroupName = "Taldeto Recall", Order = 6)]
        public bool ShowCorridor { get; set; }

        /// <summary>
        /// OnRender also caps the depth at 45% of the panel and drops walls under 12px, so small
        /// values paint nothing on short panels.
        /// </summary>
        [Display(Name = "Corridor depth (% of panel)", Description = "How far each wall reaches in from its own edge. The middle of the panel is left clear for price.", GroupName = "Taldeto Recall", Order = 7)]
        [Range(0, 45)]
        public int CorridorDepth { get; set; }

        /// <summary>
        /// Values up to 0.05 also hold the walls still; each step is timed from the local time of
        /// day.
        /// </summary>
        [Display(Name = "Corridor scroll (seconds)", Description = "Seconds per slat step, taken off the wall clock, so the room advances while the market runs. Set 0 to hold the walls still.", GroupName = "Taldeto Recall", Order = 8)]
        [Range(0, 30)]
        public double CorridorScrollSeconds { get; set; }

        #endregion
    }

    #endregion
}

namespace NinjaTrader.NinjaScript.ChartStyles
{
    #region TaldetoStyle

    /// <summary>
    /// Taldeto Breaker Bars: each bar is a brick body from open to close, sized
    /// off the chart's bar spacing, over a thin wick bar from high to low.
    /// Bar and outline override brushes from the chart are honoured; the up
    /// and down outlines come from Stroke and Stroke2.
    /// </summary>
    public class TaldetoStyle : ChartStyle
    {
        /// <summary>
        /// Icon object, created on the first read of Icon and reused after that.
        /// </summary>
        private object icon;

        /// <summary>
        /// Same widening as the recall line: BarWidth 2 paints 8 wide.
        /// </summary>
        public override int GetBarPaintWidth(int barWidth)
        {
            return Math.Max(3, barWidth * 2 + 4);
        }

        public override object Icon
        {
            get { return icon ?? (icon = NinjaTrader.Gui.Tools.Icons.ChartBox2); }
        }

        #region backdrop

        /// <summary>
        /// Converts 0..255 channels to Direct2D's 0..1 floats.
        /// </summary>
        private static SharpDX.Color4 Col(int r, int g, int b, float a)
        {
            return new SharpDX.Color4(r / 255f, g / 255f, b / 255f, a);
        }

        private void Box(float x, float y, float w, float h, SharpDX.Color4 c)
        {
            // A rectangle with zero or negative width or height is skipped before any brush is
            // created.
            if (w <= 0f || h <= 0f) { return; }
            var b = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, c);
            RenderTarget.FillRectangle(new SharpDX.RectangleF(x, y, w, h), b);
            b.Dispose();
        }

        /// <summary>
        /// The Taldeto wash: a fourteen-band vertical gradient, a faint glow
        /// centred a little above the middle, faint horizontal rules every
        /// 70px, and a darkening vignette from every edge. Painted over the
        /// plot panel only, so the axes and other panels behave natively.
        /// </summary>
        private void RenderBackdrop(NinjaTrader.Gui.Chart.ChartScale chartScale)
        {
            NinjaTrader.Gui.Chart.ChartPanel cp = chartScale.ChartPanel;
            if (cp == null) { return; }
            float x0 = cp.X, y0 = cp.Y, w = cp.W, h = cp.H;
            if (w <= 2f || h <= 2f) { return; }
            // The glow factor scales only the glow and rule alphas.
            float g = BackdropGlow / 100f;

            // Each band is 1px taller than its step, so neighbours overlap and no gap opens.
            float stepY = h / 14f;
            for (int i = 0; i < 14; i++)
            {
                float f = i / 13f;
                int r = (int)(13f - 6f * f);
                int gg = (int)(21f - 10f * f);
                int b = (int)(30f - 13f * f);
                Box(x0, y0 + i * stepY, w, stepY + 1f, Col(r, gg, b, 1f));
            }
            // Nested boxes stack their alphas, so the glow is densest around 42% of the height.
            float cy = y0 + h * 0.42f;
            for (int i = 0; i < 7; i++)
            {
                float ry = h * 0.06f * (i + 1);
                Box(x0, cy - ry, w, ry * 2f, Col(30, 120, 150, 0.012f * g));
            }
            for (float yy = y0 + 70f; yy < y0 + h - 4f; yy += 70f)
                Box(x0, yy, w, 1f, Col(60, 140, 170, 0.045f * g));
            // Nine 7px strips on each edge fade inward, with side strips at 70% strength.
            for (int i = 0; i < 9; i++)
            {
                float k = 0.035f * (9f - i) / 9f;
                float m = i * 7f;
                Box(x0, y0 + m, w, 7f, Col(0, 0, 0, k));
                Box(x0, y0 + h - m - 7f, w, 7f, Col(0, 0, 0, k));
                Box(x0 + m, y0, 7f, h, Col(0, 0, 0, k * 0.7f));
                Box(x0 + w - m - 7f, y0, 7f, h, Col(0, 0, 0, k * 0.7f));
            }
        }

        #endregion

        public override void OnRender(
            NinjaTrader.Gui.Chart.ChartControl chartControl,
            NinjaTrader.Gui.Chart.ChartScale chartScale,
            NinjaTrader.Gui.Chart.ChartBars chartBars)
        {
            // The backdrop is painted first, so the bars land on top of it.
            if (ShowBackdrop) { RenderBackdrop(chartScale); }

            NinjaTrader.Data.Bars bars = chartBars.Bars;
            // One past ToIndex, so the newest bar is painted too.
            int to = chartBars.ToIndex;
            if (to >= 0 && to < bars.Count - 1) { to++; }
            // Brick width follows the bar spacing with a small gap, clamped.
            float W = (float)chartControl.Properties.BarDistance - 2.2f;
            if (W < 3f) { W = 3f; }
            if (W > 26f) { W = 26f; }
            float halfW = W * 0.5f;
            float wickW = Math.Max(1.4f, W * 0.16f);

            // FromIndex may be negative and to may pass the last bar; such indexes are skipped.
            for (int i = chartBars.FromIndex; i <= to; i++)
            {
                if (i < 0 || i >= bars.Count) { continue; }

                double o = bars.GetOpen(i);
                double c = bars.GetClose(i);
                float wickTop = chartScale.GetYByValue(bars.GetHigh(i));
                float wickBot = chartScale.GetYByValue(bars.GetLow(i));
                float openY = chartScale.GetYByValue(o);
                float closeY = chartScale.GetYByValue(c);
                float x = chartControl.GetXByBarIndex(chartBars, i);
                // A bar whose close equals its open counts as up.
                bool up = c >= o;

                // A chart-supplied override brush wins for each bar. Otherwise the fill falls back
                // to the Up or Down brush and the outline to Stroke or Stroke2, by direction.
                SharpDX.Direct2D1.Brush fillBrush = chartControl.GetBarOverrideBrush(chartBars, i);
                SharpDX.Direct2D1.Brush outline = chartControl.GetCandleOutlineOverrideBrush(chartBars, i);
                if (fillBrush == null) { fillBrush = up ? UpBrushDX : DownBrushDX; }
                SharpDX.Direct2D1.Brush strokeDx = outline ?? (up ? Stroke.BrushDX : Stroke2.BrushDX);

                // Wick: a thin bar from high to low in the outline brush.
                SharpDX.RectangleF wickRect = new SharpDX.RectangleF(x - wickW * 0.5f,
                    Math.Min(wickTop, wickBot), wickW, Math.Max(1f, Math.Abs(wickBot - wickTop)));
                // The wick is painted before the body, so the body covers it where they overlap.
                // It stays at least 1px tall even when high equals low.
                TransformBrush(strokeDx, wickRect);
                RenderTarget.FillRectangle(wickRect, strokeDx);

                // Body: open to close, at least 2px tall, filled and outlined.
                SharpDX.RectangleF body = new SharpDX.RectangleF(x - halfW,
                    Math.Min(openY, closeY), W, Math.Max(2f, Math.Abs(closeY - openY)));
                TransformBrush(fillBrush, body);
                RenderTarget.FillRectangle(body, fillBrush);
                // The body outline uses the same brush as the wick, 1.1px wide.
                RenderTarget.DrawRectangle(body, strokeDx, 1.1f);
            }
        }

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "Taldeto Breaker Bars";
                ChartStyleType = (NinjaTrader.Gui.Chart.ChartStyleType)520;
                BarWidth = 2;

                // Each brush is frozen when it can be, so it can no longer change and can be
                // shared across threads.
                var up = new SolidColorBrush(Color.FromRgb(26, 178, 214));
                if (up.CanFreeze) { up.Freeze(); }
                UpBrush = up;
                var down = new SolidColorBrush(Color.FromRgb(34, 54, 82));
                if (down.CanFreeze) { down.Freeze(); }
                DownBrush = down;

                var upOutline = new SolidColorBrush(Color.FromRgb(125, 240, 255));
                if (upOutline.CanFreeze) { upOutline.Freeze(); }
                var downOutline = new SolidColorBrush(Color.FromRgb(78, 120, 160));
                if (downOutline.CanFreeze) { downOutline.Freeze(); }
                // Stroke is the bright up outline and Stroke2 the dimmer down outline, both 1px
                // wide by default.
                Stroke = new NinjaTrader.Gui.Stroke(upOutline, 1f);
                Stroke2 = new NinjaTrader.Gui.Stroke(downOutline, 1f);

                ShowBackdrop = true;
                BackdropGlow = 60;
            }
            else if (State == State.Configure)
            {
                // Friendlier names for the four inherited brushes that paint here.
                SetPropertyName("UpBrush", "Up brick");
                SetPropertyName("DownBrush", "Down brick");
                SetPropertyName("Stroke", "Up outline");
                SetPropertyName("Stroke2", "Down outline");
            }
        }

        #region Properties

        [Display(Name = "Taldeto backdrop", GroupName = "Taldeto Breaker Bars", Order = 1)]
        public bool ShowBackdrop { get; set; }

        /// <summary>
        /// At 0 the glow and rules are fully transparent, while the gradient and the vignette still
        /// paint.
        /// </summary>
        [Display(Name = "Backdrop glow", GroupName = "Taldeto Breaker Bars", Order = 2)]
        [Range(0, 100)]
        public int BackdropGlow { get; set; }
        #endregion
    }

    #endregion
}
