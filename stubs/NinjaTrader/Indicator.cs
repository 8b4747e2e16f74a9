// Stand-in for the trading platform's script API (NinjaTrader.NinjaScript.Indicators): the indicator
// base with its chart members, and the platform's RSI and ATR. Not the platform; see README.
// Members whose types come from WPF keep their values in object fields (see shared notes on Mono).
using System;
using System.Collections.Generic;
using System.IO;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.NinjaScript
{
    /// <summary>Per-bar brushes set bars-ago (kept on the bars, where the chart control finds them).</summary>
    public sealed class BrushSeries
    {
        private readonly NinjaScriptBase owner;
        private readonly Func<Bars, Dictionary<int, object>> store;

        internal BrushSeries(NinjaScriptBase owner, Func<Bars, Dictionary<int, object>> store) { this.owner = owner; this.store = store; }

        public System.Windows.Media.Brush this[int barsAgo]
        {
            get { object b; return store(owner.Bars).TryGetValue(owner.Bars.IndexAgo(barsAgo), out b) ? (System.Windows.Media.Brush)b : null; }
            set { store(owner.Bars)[owner.Bars.IndexAgo(barsAgo)] = value; }
        }
    }
}

namespace NinjaTrader.NinjaScript.Indicators
{
    public class Indicator : NinjaScriptBase
    {
        private readonly List<Plot> plots = new List<Plot>();

        public Indicator()
        {
            BarBrushes = new BrushSeries(this, b => b.BarBrushes);
            CandleOutlineBrushes = new BrushSeries(this, b => b.CandleOutlineBrushes);
        }

        protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale) { }
        public virtual void OnRenderTargetChanged() { }
        public virtual void OnCalculateMinMax() { }

        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public int ZOrder { get; private set; }
        public void SetZOrder(int zOrder) { ZOrder = zOrder; }

        /// <summary>The chart the indicator runs on; null outside a chart.</summary>
        public ChartControl ChartControl { get; private set; }
        public ChartPanel ChartPanel { get; private set; }
        public ChartBars ChartBars { get; private set; }
        public SharpDX.Direct2D1.RenderTarget RenderTarget { get; private set; }
        internal bool IsActive { get; set; }

        public BrushSeries BarBrushes { get; private set; }
        public BrushSeries CandleOutlineBrushes { get; private set; }
        public Plot[] Plots { get { return plots.ToArray(); } }

        public void AddPlot(Stroke stroke, PlotStyle plotStyle, string name) { plots.Add(new Plot(stroke, plotStyle, name)); }

        /// <summary>Plays a sound file from the user data folder's sounds; where the machine cannot, says so.</summary>
        public void PlaySound(string fileName)
        {
            string path = Path.IsPathRooted(fileName) ? fileName : Path.Combine(Core.Globals.UserDataDir, "sounds", fileName);
            try
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException("no sound device here");
                new System.Media.SoundPlayer(path).Play();
            }
            catch (Exception ex) { Print("PlaySound: could not play '" + path + "': " + ex.Message); }
        }

        /// <summary>Removes the script's drawing objects from the chart (the stand-in draws none).</summary>
        public void RemoveDrawObjects() { }

        /// <summary>The last price: this stand-in has no quotes.</summary>
        public double GetCurrentBid() { return Bars == null || Bars.CurrentBar < 0 ? 0 : Bars.GetClose(Bars.CurrentBar); }
        public double GetCurrentAsk() { return GetCurrentBid(); }

        public RSI RSI(ISeries<double> input, int period, int smooth) { return new RSI((PriceSeries)input, period, smooth); }
        public ATR ATR(ISeries<double> input, int period) { return new ATR((PriceSeries)input, period); }

        internal void JoinChart(ChartControl chart)
        {
            ChartControl = chart;
            ChartPanel = IsOverlay ? chart.ChartPanel : chart.LowerPanel;
            ChartBars = chart.ChartBars;
        }

        internal void Render(ChartControl chart, ChartScale scale) { OnRender(chart, scale); }

        internal void TargetChanged(SharpDX.Direct2D1.RenderTarget target)
        {
            RenderTarget = target;
            OnRenderTargetChanged();
        }
    }

    /// <summary>An indicator computed over all bars of its input's series, read in step with them.</summary>
    public abstract class InputIndicator : Indicator, ISeries<double>
    {
        private Series<double> values;

        internal void Fill(PriceSeries input, Func<int, double> compute)
        {
            values = new Series<double>(input.Bars);
            for (int i = 0; i < input.Bars.Count; i++) values.SetAt(i, compute(i));
        }

        public double this[int barsAgo] { get { return values[barsAgo]; } }
        public int Count { get { return values.Count; } }
        public bool IsValidDataPointAt(int barIndex) { return values.IsValidDataPointAt(barIndex); }
        public double GetValueAt(int barIndex) { return values.GetValueAt(barIndex); }
    }

    /// <summary>Wilder's RSI of the input: 50 until period changes are seen, then smoothed averages of gains and losses.</summary>
    public class RSI : InputIndicator
    {
        internal RSI(PriceSeries input, int period, int smooth)
        {
            int n = Math.Max(1, period);
            double avgUp = 0, avgDown = 0;
            Fill(input, i =>
            {
                if (i == 0) return 50;
                double change = input.GetValueAt(i) - input.GetValueAt(i - 1);
                double up = Math.Max(change, 0), down = Math.Max(-change, 0);
                if (i <= n) { avgUp += up / n; avgDown += down / n; if (i < n) return 50; }
                else { avgUp = (avgUp * (n - 1) + up) / n; avgDown = (avgDown * (n - 1) + down) / n; }
                return avgDown == 0 ? (avgUp == 0 ? 50 : 100) : 100 - 100 / (1 + avgUp / avgDown);
            });
        }
    }

    /// <summary>The average true range of the input's bars: a plain mean over the first period bars, then Wilder's smoothing.</summary>
    public class ATR : InputIndicator
    {
        internal ATR(PriceSeries input, int period)
        {
            int n = Math.Max(1, period);
            Bars b = input.Bars;
            double atr = 0;
            Fill(input, i =>
            {
                double range = b.GetHigh(i) - b.GetLow(i);
                double tr = i == 0 ? range : Math.Max(range, Math.Max(Math.Abs(b.GetHigh(i) - b.GetClose(i - 1)), Math.Abs(b.GetLow(i) - b.GetClose(i - 1))));
                atr = i < n ? (atr * i + tr) / (i + 1) : (atr * (n - 1) + tr) / n;
                return atr;
            });
        }
    }
}
