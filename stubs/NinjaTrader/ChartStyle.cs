// Stand-in for the trading platform's script API (NinjaTrader.NinjaScript.ChartStyles): the chart
// style base. Not the platform; see README. WPF brushes are kept in object fields (see shared notes).
using System.Collections.Generic;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.NinjaScript.ChartStyles
{
    public class ChartStyle : NinjaScriptBase
    {
        private object upBrush, downBrush;
        private readonly Dictionary<string, string> propertyNames = new Dictionary<string, string>();

        public ChartStyleType ChartStyleType { get; set; }
        public int BarWidth { get; set; }
        public System.Windows.Media.Brush UpBrush { get { return (System.Windows.Media.Brush)upBrush; } set { upBrush = value; } }
        public System.Windows.Media.Brush DownBrush { get { return (System.Windows.Media.Brush)downBrush; } set { downBrush = value; } }
        public Stroke Stroke { get; set; }
        public Stroke Stroke2 { get; set; }
        public SharpDX.Direct2D1.Brush UpBrushDX { get; private set; }
        public SharpDX.Direct2D1.Brush DownBrushDX { get; private set; }
        public SharpDX.Direct2D1.RenderTarget RenderTarget { get; private set; }

        public virtual object Icon { get { return null; } }
        public virtual int GetBarPaintWidth(int barWidth) { return barWidth; }
        public virtual void OnRender(ChartControl chartControl, ChartScale chartScale, ChartBars chartBars) { }

        /// <summary>The name the property grid shows for a property.</summary>
        public void SetPropertyName(string propertyName, string displayName) { propertyNames[propertyName] = displayName; }

        /// <summary>Fits a brush to an area; solid brushes, the only ones made here, need nothing.</summary>
        public void TransformBrush(SharpDX.Direct2D1.Brush brush, SharpDX.RectangleF rect) { }

        internal void TargetChanged(SharpDX.Direct2D1.RenderTarget target)
        {
            RenderTarget = target;
            if (UpBrushDX != null) UpBrushDX.Dispose();
            if (DownBrushDX != null) DownBrushDX.Dispose();
            UpBrushDX = target == null ? null : ChartControl.ToDx(target, UpBrush);
            DownBrushDX = target == null ? null : ChartControl.ToDx(target, DownBrush);
            if (Stroke != null) Stroke.MakeBrushDX(target);
            if (Stroke2 != null) Stroke2.MakeBrushDX(target);
        }
    }
}
