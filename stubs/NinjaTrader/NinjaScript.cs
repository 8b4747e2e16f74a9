// Stand-in for the trading platform's script API (NinjaTrader.NinjaScript): the script base with its
// lifecycle, bars-ago series and the members the project's files call. Not the platform; see README.
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, Configure, DataLoaded, Historical, Realtime, Terminated }
    public enum Calculate { OnBarClose, OnEachTick, OnPriceChange }
    public enum MaximumBarsLookBack { Infinite }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NinjaScriptPropertyAttribute : Attribute { }

    /// <summary>A series read bars-ago from its bars' current bar, or by absolute bar index.</summary>
    public interface ISeries<T>
    {
        T this[int barsAgo] { get; }
        int Count { get; }
        bool IsValidDataPointAt(int barIndex);
        T GetValueAt(int barIndex);
    }

    /// <summary>One field of each bar of a Bars object, read bars-ago from its current bar or by index.</summary>
    public class BarsSeries<T> : ISeries<T>
    {
        private readonly Func<int, T> field;
        internal Bars Bars { get; private set; }

        internal BarsSeries(Bars bars, Func<int, T> field) { Bars = bars; this.field = field; }

        public T this[int barsAgo] { get { return field(Bars.IndexAgo(barsAgo)); } }
        public int Count { get { return Bars.CurrentBar + 1; } }
        public bool IsValidDataPointAt(int barIndex) { return barIndex >= 0 && barIndex < Bars.Count; }
        public T GetValueAt(int barIndex) { return field(barIndex); }
    }

    /// <summary>One price field (open, high, low, close) of a Bars object.</summary>
    public sealed class PriceSeries : BarsSeries<double>
    {
        internal PriceSeries(Bars bars, Func<int, double> field) : base(bars, field) { }
    }

    /// <summary>A script's own values, one slot per bar of the script's primary bars.</summary>
    public class Series<T> : ISeries<T>
    {
        private readonly Bars bars;
        private readonly List<T> values = new List<T>();
        private readonly List<bool> set = new List<bool>();

        public Series(NinjaScriptBase owner, MaximumBarsLookBack lookBack) : this(owner.BarsArray[0]) { }

        internal Series(Bars bars) { this.bars = bars; }

        private int Current { get { return bars.CurrentBar; } }

        public T this[int barsAgo]
        {
            get { return GetValueAt(Current - barsAgo); }
            set { SetAt(Current - barsAgo, value); }
        }

        public int Count { get { return Current + 1; } }

        internal void SetAt(int index, T value)
        {
            if (index < 0) throw new ArgumentOutOfRangeException("index", "bar " + index + " does not exist");
            while (values.Count <= index) { values.Add(default(T)); set.Add(false); }
            values[index] = value;
            set[index] = true;
        }

        public bool IsValidDataPointAt(int barIndex) { return barIndex >= 0 && barIndex < set.Count && set[barIndex]; }

        public T GetValueAt(int barIndex)
        {
            if (barIndex < 0 || barIndex > Math.Max(Current, values.Count - 1))
                throw new ArgumentOutOfRangeException("barIndex", "bar " + barIndex + " is out of range");
            return barIndex < values.Count ? values[barIndex] : default(T);
        }
    }
}

namespace NinjaTrader.NinjaScript
{
    /// <summary>The script base: settings, lifecycle, bars and the price series read bars-ago.</summary>
    public abstract class NinjaScriptBase
    {
        private static readonly object outputLock = new object();
        private Bars[] barsArray;
        private PriceSeries[] opens, highs, lows, closes;
        private BarsSeries<DateTime>[] times;
        internal readonly List<BarsPeriod> AddedPeriods = new List<BarsPeriod>();

        /// <summary>Where Print and the host's messages go (the output window); the console by default.</summary>
        public static Action<string> Output = line => { lock (outputLock) Console.WriteLine(line); };

        public string Name { get; set; }
        public string Description { get; set; }
        public State State { get; private set; }
        public Calculate Calculate { get; set; }
        public bool IsOverlay { get; set; }
        public bool DisplayInDataBox { get; set; }
        public bool DrawOnPricePanel { get; set; }
        public bool PaintPriceMarkers { get; set; }
        public bool IsAutoScale { get; set; }
        public bool IsSuspendedWhileInactive { get; set; }
        public bool ArePlotsConfigurable { get; set; }
        public MaximumBarsLookBack MaximumBarsLookBack { get; set; }

        protected virtual void OnStateChange() { }
        protected virtual void OnBarUpdate() { }

        public Instrument Instrument { get; internal set; }
        public double TickSize { get { return Instrument == null ? 0 : Instrument.MasterInstrument.TickSize; } }

        public Bars[] BarsArray
        {
            get { return barsArray; }
            internal set
            {
                barsArray = value;
                opens = value.Select(b => new PriceSeries(b, b.GetOpen)).ToArray();
                highs = value.Select(b => new PriceSeries(b, b.GetHigh)).ToArray();
                lows = value.Select(b => new PriceSeries(b, b.GetLow)).ToArray();
                closes = value.Select(b => new PriceSeries(b, b.GetClose)).ToArray();
                times = value.Select(b => new BarsSeries<DateTime>(b, b.GetTime)).ToArray();
            }
        }

        /// <summary>The primary bars.</summary>
        public Bars Bars { get { return barsArray == null ? null : barsArray[0]; } }
        /// <summary>The primary bars' period (before any bars exist, the period they will have).</summary>
        public BarsPeriod BarsPeriod { get { return Bars != null ? Bars.BarsPeriod : PrimaryPeriod; } }
        internal BarsPeriod PrimaryPeriod { get; set; }
        /// <summary>The index in BarsArray of the series whose bar is being processed.</summary>
        public int BarsInProgress { get; private set; }

        public PriceSeries[] Opens { get { return opens; } }
        public PriceSeries[] Highs { get { return highs; } }
        public PriceSeries[] Lows { get { return lows; } }
        public PriceSeries[] Closes { get { return closes; } }
        public BarsSeries<DateTime>[] Times { get { return times; } }
        public PriceSeries Open { get { return opens == null ? null : opens[BarsInProgress]; } }
        public PriceSeries High { get { return highs == null ? null : highs[BarsInProgress]; } }
        public PriceSeries Low { get { return lows == null ? null : lows[BarsInProgress]; } }
        public PriceSeries Close { get { return closes == null ? null : closes[BarsInProgress]; } }
        public BarsSeries<DateTime> Time { get { return times == null ? null : times[BarsInProgress]; } }
        public int[] CurrentBars { get { return barsArray == null ? new int[0] : barsArray.Select(b => b.CurrentBar).ToArray(); } }
        public int CurrentBar { get { return barsArray == null ? -1 : barsArray[BarsInProgress].CurrentBar; } }

        /// <summary>Asks for another series of the instrument (in Configure); the host builds it.</summary>
        public void AddDataSeries(BarsPeriodType periodType, int period)
        {
            AddedPeriods.Add(new BarsPeriod { BarsPeriodType = periodType, Value = period });
        }

        public void Print(string text) { Output(text); }

        internal void SetState(State state) { State = state; OnStateChange(); }

        internal void BarUpdate(int barsInProgress)
        {
            BarsInProgress = barsInProgress;
            try { OnBarUpdate(); }
            finally { BarsInProgress = 0; }
        }
    }
}
