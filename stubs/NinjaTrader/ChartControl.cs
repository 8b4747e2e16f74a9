// Stand-in for the trading platform's chart control and Chart Trader panel. The chart control is a
// DependencyObject (WindowsBase, which Mono has) so that scripts that name it load without WPF; in a
// window it is shown by a ChartView element, which paints the chart's style and indicators with
// Direct2D into a WIC bitmap. Painting needs WPF and Direct2D (Windows). Not the platform; see README.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.ChartStyles;
using NinjaTrader.NinjaScript.Indicators;
using D2D = SharpDX.Direct2D1;

namespace NinjaTrader.Gui.Chart
{
    public class ChartControl : System.Windows.DependencyObject
    {
        private readonly List<Indicator> indicators = new List<Indicator>();
        private readonly Dictionary<object, D2D.Brush> dxBrushes = new Dictionary<object, D2D.Brush>();
        private object view;

        public ChartControl(ChartBars chartBars)
        {
            ChartBars = chartBars;
            ChartPanel = new ChartPanel();
            ChartScale = new ChartScale(ChartPanel);
            LowerPanel = new ChartPanel();
            Properties = new ChartControlProperties { BarDistance = 8 };
        }

        public ChartControlProperties Properties { get; private set; }
        public ChartBars ChartBars { get; private set; }
        /// <summary>The price panel, with its scale; indicators that are no overlay paint in the lower panel.</summary>
        public ChartPanel ChartPanel { get; private set; }
        public ChartScale ChartScale { get; private set; }
        internal ChartPanel LowerPanel { get; private set; }
        public ChartStyle ChartStyle { get; set; }
        public D2D.RenderTarget RenderTarget { get; private set; }
        internal IList<Indicator> Indicators { get { return indicators; } }

        /// <summary>The WPF element that shows this chart in a window (made on first use).</summary>
        public object View { get { return view ?? (view = new ChartView(this)); } }

        /// <summary>Asks the chart's window to paint it again.</summary>
        public void InvalidateVisual() { ((ChartView)View).InvalidateVisual(); }

        public int GetXByBarIndex(ChartBars chartBars, int barIndex)
        {
            double d = Properties.BarDistance;
            return (int)Math.Round(ChartPanel.X + ChartPanel.W - d / 2 - (chartBars.ToIndex - barIndex) * d);
        }

        public D2D.Brush GetBarOverrideBrush(ChartBars chartBars, int barIndex) { return Override(chartBars.Bars.BarBrushes, barIndex); }
        public D2D.Brush GetCandleOutlineOverrideBrush(ChartBars chartBars, int barIndex) { return Override(chartBars.Bars.CandleOutlineBrushes, barIndex); }

        private D2D.Brush Override(Dictionary<int, object> brushes, int barIndex)
        {
            object wpf;
            if (RenderTarget == null || !brushes.TryGetValue(barIndex, out wpf) || wpf == null) return null;
            D2D.Brush dx;
            if (!dxBrushes.TryGetValue(wpf, out dx)) dxBrushes[wpf] = dx = ToDx(RenderTarget, (System.Windows.Media.Brush)wpf);
            return dx;
        }

        /// <summary>A Direct2D brush of a WPF brush's colour (white for brushes that are not solid).</summary>
        public static D2D.Brush ToDx(D2D.RenderTarget target, System.Windows.Media.Brush brush)
        {
            var solid = brush as System.Windows.Media.SolidColorBrush;
            System.Windows.Media.Color c = solid != null ? solid.Color : System.Windows.Media.Colors.White;
            float opacity = brush == null ? 1f : (float)brush.Opacity;
            return new D2D.SolidColorBrush(target, new SharpDX.Color4(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f * opacity));
        }

        /// <summary>Lays the chart out over the newest bars for a panel of w by h pixels.</summary>
        internal void Layout(int w, int h)
        {
            Bars bars = ChartBars.Bars;
            int lower = indicators.Any(x => x.IsActive && !x.IsOverlay) ? h / 4 : 0;
            ChartPanel.X = 0; ChartPanel.Y = 0; ChartPanel.W = w - 60; ChartPanel.H = h - lower;
            LowerPanel.X = 0; LowerPanel.Y = h - lower; LowerPanel.W = w - 60; LowerPanel.H = lower;
            ChartBars.ToIndex = bars.CurrentBar;
            ChartBars.FromIndex = Math.Max(0, bars.CurrentBar - (int)(ChartPanel.W / Properties.BarDistance) + 1);
            double lo = double.MaxValue, hi = double.MinValue;
            for (int i = ChartBars.FromIndex; i <= ChartBars.ToIndex; i++) { lo = Math.Min(lo, bars.GetLow(i)); hi = Math.Max(hi, bars.GetHigh(i)); }
            double pad = Math.Max((hi - lo) * 0.05, bars.Instrument.MasterInstrument.TickSize);
            ChartScale.MinValue = lo - pad; ChartScale.MaxValue = hi + pad;
        }

        /// <summary>Paints the style, then the running indicators, lowest z-order first; one in the lower panel on the scale it asks for.</summary>
        internal void Paint()
        {
            if (ChartStyle != null) ChartStyle.OnRender(this, ChartScale, ChartBars);
            foreach (Indicator ind in indicators.Where(x => x.IsActive).OrderBy(x => x.ZOrder))
            {
                if (ind.IsOverlay) { ind.Render(this, ChartScale); continue; }
                ind.OnCalculateMinMax();
                ind.Render(this, new ChartScale(LowerPanel) { MinValue = ind.MinValue, MaxValue = ind.MaxValue });
            }
        }

        /// <summary>Hands the style and the indicators a new render target (null: none).</summary>
        internal void TargetChanged(D2D.RenderTarget target)
        {
            foreach (D2D.Brush b in dxBrushes.Values) b.Dispose();
            dxBrushes.Clear();
            RenderTarget = target;
            if (ChartStyle != null) ChartStyle.TargetChanged(target);
            foreach (Indicator ind in indicators) ind.TargetChanged(target);
        }

        /// <summary>
        /// Window.GetWindow reads the window an element sits in from an inherited property; the chart
        /// control is no element, so its view hands it that property's value.
        /// </summary>
        internal void JoinWindow(System.Windows.Window window)
        {
            var property = (System.Windows.DependencyProperty)typeof(System.Windows.Window)
                .GetField("IWindowServiceProperty", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            SetValue(property, window);
        }
    }

    /// <summary>Shows a chart control in a window: Direct2D paints into a WIC bitmap, which is drawn as an image.</summary>
    internal sealed class ChartView : System.Windows.FrameworkElement
    {
        private readonly ChartControl chart;
        private D2D.Factory factory;
        private SharpDX.WIC.ImagingFactory wic;
        private SharpDX.WIC.Bitmap bitmap;
        private D2D.RenderTarget target;
        private System.Windows.Media.Imaging.WriteableBitmap shown;

        public ChartView(ChartControl chart)
        {
            this.chart = chart;
            Loaded += (s, e) => chart.JoinWindow(System.Windows.Window.GetWindow(this));
            Unloaded += (s, e) => Release();
        }

        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            int w = (int)ActualWidth, h = (int)ActualHeight;
            if (w < 80 || h < 16 || chart.ChartBars.Bars.CurrentBar < 0) return;
            try
            {
                if (target == null || bitmap.Size.Width != w || bitmap.Size.Height != h)
                {
                    Release();
                    if (factory == null) { factory = new D2D.Factory(); wic = new SharpDX.WIC.ImagingFactory(); }
                    bitmap = new SharpDX.WIC.Bitmap(wic, w, h, SharpDX.WIC.PixelFormat.Format32bppPBGRA, SharpDX.WIC.BitmapCreateCacheOption.CacheOnLoad);
                    target = new D2D.WicRenderTarget(factory, bitmap, new D2D.RenderTargetProperties());
                    chart.TargetChanged(target);
                }
                chart.Layout(w, h);
                target.BeginDraw();
                target.Clear(new SharpDX.Mathematics.Interop.RawColor4(0.03f, 0.05f, 0.08f, 1f));
                chart.Paint();
                target.EndDraw();
                if (shown == null || shown.PixelWidth != w || shown.PixelHeight != h)
                    shown = new System.Windows.Media.Imaging.WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
                using (SharpDX.WIC.BitmapLock l = bitmap.Lock(SharpDX.WIC.BitmapLockFlags.Read))
                    shown.WritePixels(new System.Windows.Int32Rect(0, 0, w, h), l.Data.DataPointer, l.Stride * h, l.Stride);
                dc.DrawImage(shown, new System.Windows.Rect(0, 0, w, h));
            }
            catch (Exception ex) { NinjaScriptBase.Output("Chart: paint failed: " + ex.Message); }
        }

        private void Release()
        {
            if (target == null) return;
            chart.TargetChanged(null);
            target.Dispose(); bitmap.Dispose();
            target = null; bitmap = null;
        }
    }

    /// <summary>The Chart Trader panel: the account, instrument, quantity and ATM strategy the chart trades with.</summary>
    public class ChartTrader : System.Windows.Controls.ContentControl
    {
        public ChartTrader() { Content = new System.Windows.Controls.Grid(); Quantity = 1; }

        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public int Quantity { get; set; }
        public AtmStrategy AtmStrategy { get; set; }
    }
}
