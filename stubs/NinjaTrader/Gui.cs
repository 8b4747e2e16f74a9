// Stand-in for the trading platform's script API (NinjaTrader.Gui*): strokes, plots, icons and the
// chart's parts (control, panel, scale, bars, Chart Trader). Not the platform; see README.
// Members whose types come from WPF keep their values in object fields (see shared notes on Mono).
using System;
using System.Collections.Generic;
using NinjaTrader.Data;

namespace NinjaTrader.Gui
{
    public enum PlotStyle { Dot, Line }

    public class Stroke
    {
        private object brush;

        public Stroke(System.Windows.Media.Brush brush, float width) { this.brush = brush; Width = width; }

        public System.Windows.Media.Brush Brush { get { return (System.Windows.Media.Brush)brush; } set { brush = value; } }
        public float Width { get; set; }
        /// <summary>The brush made for the chart's current render target; null without one.</summary>
        public SharpDX.Direct2D1.Brush BrushDX { get; internal set; }

        /// <summary>Remakes BrushDX for a render target (null releases it).</summary>
        internal void MakeBrushDX(SharpDX.Direct2D1.RenderTarget target)
        {
            if (BrushDX != null) BrushDX.Dispose();
            BrushDX = target == null ? null : Chart.ChartControl.ToDx(target, Brush);
        }
    }

    public class Plot
    {
        private object brush;

        public Plot(Stroke stroke, PlotStyle plotStyle, string name) { Brush = stroke.Brush; Width = stroke.Width; PlotStyle = plotStyle; Name = name; }

        public string Name { get; set; }
        public PlotStyle PlotStyle { get; set; }
        public float Width { get; set; }
        public System.Windows.Media.Brush Brush { get { return (System.Windows.Media.Brush)brush; } set { brush = value; } }
    }
}

namespace NinjaTrader.Gui.Tools
{
    /// <summary>The icons chart styles show in the chart's style menu (plain text glyphs here).</summary>
    public static class Icons
    {
        public static object ChartLineOnClose { get { return "\u2571"; } }
        public static object ChartBox2 { get { return "\u25AE"; } }
    }
}

namespace NinjaTrader.Gui.Chart
{
    public enum ChartStyleType { CandleStick }

    public class ChartPanel
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }
    }

    /// <summary>The bars a chart shows and the range of them in view.</summary>
    public class ChartBars
    {
        public ChartBars(Bars bars) { Bars = bars; }
        public Bars Bars { get; private set; }
        public int FromIndex { get; set; }
        public int ToIndex { get; set; }
    }

    /// <summary>Maps prices to y: a plain linear map of [MinValue, MaxValue] onto the panel, higher prices higher up.</summary>
    public class ChartScale
    {
        public ChartScale(ChartPanel panel) { ChartPanel = panel; }
        public ChartPanel ChartPanel { get; private set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }

        public int GetYByValue(double value)
        {
            double range = MaxValue - MinValue;
            if (range <= 0) return ChartPanel.Y + ChartPanel.H / 2;
            return (int)Math.Round(ChartPanel.Y + (MaxValue - value) / range * ChartPanel.H);
        }
    }

    public class ChartControlProperties
    {
        public double BarDistance { get; set; }
    }
}
