// Stand-in for the trading platform's part in running scripts on one chart: it steps each script
// through its states, builds its bars from 1-second bars and calls OnBarUpdate for every closed bar,
// in time order, and after Realtime plays the chart's last bars live. Not the platform; see README.
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.ChartStyles;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.Hosting
{
    public class ChartHost
    {
        private readonly IList<Bar> seconds;
        private readonly List<Indicator> indicators = new List<Indicator>();
        private List<Tuple<DateTime, int, int, Indicator>> pending;
        private int next;

        public ChartHost(Instrument instrument, BarsPeriod period, IList<Bar> seconds)
        {
            Instrument = instrument;
            this.seconds = seconds;
            Bars = new Bars(instrument, period, seconds);
            Account = new Account("Sim101");
        }

        public Instrument Instrument { get; private set; }
        /// <summary>The chart's primary bars, shared by its indicators.</summary>
        public Bars Bars { get; private set; }
        public Account Account { get; private set; }
        /// <summary>The chart window's control; null when headless (no chart window).</summary>
        public ChartControl ChartControl { get; set; }
        public ChartStyle ChartStyle { get; set; }
        public IList<Indicator> Indicators { get { return indicators; } }

        public void Add(Indicator indicator) { indicators.Add(indicator); }

        /// <summary>Runs the chart's scripts from SetDefaults through the history, bar by bar, to Realtime; the chart's last
        /// <paramref name="live"/> bars are left for <see cref="FeedLive"/>.</summary>
        public void Run(int live = 0)
        {
            Start();
            Feed(live);
            Finish();
        }

        /// <summary>SetDefaults and Configure; the bars each script asked for; DataLoaded and Historical.</summary>
        private void Start()
        {
            var scripts = new List<NinjaScriptBase>(indicators);
            if (ChartStyle != null) scripts.Insert(0, ChartStyle);
            foreach (NinjaScriptBase s in scripts)
            {
                s.Instrument = Instrument;
                s.PrimaryPeriod = Bars.BarsPeriod;
                if (s is Indicator) ((Indicator)s).IsActive = true;
                if (Step(s, State.SetDefaults)) Step(s, State.Configure);
            }
            foreach (Indicator ind in Live())
                ind.BarsArray = new[] { Bars }.Concat(ind.AddedPeriods.Select(p => new Bars(Instrument, p, seconds))).ToArray();
            if (ChartControl != null)
            {
                if (ChartStyle != null && ChartStyle.State != State.Terminated) ChartControl.ChartStyle = ChartStyle;
                foreach (Indicator ind in Live()) { ind.JoinChart(ChartControl); ChartControl.Indicators.Add(ind); }
            }
            foreach (Indicator ind in Live()) Step(ind, State.DataLoaded);
            foreach (Indicator ind in Live()) Step(ind, State.Historical);
        }

        /// <summary>Calls OnBarUpdate once per closed bar of every series, in time order, the primary series first on equal times,
        /// up to the chart's last <paramref name="live"/> bars.</summary>
        private void Feed(int live)
        {
            var events = new List<Tuple<DateTime, int, int, Indicator>>();
            for (int i = 0; i < Bars.Count; i++) events.Add(Tuple.Create(Bars.GetTime(i), 0, i, (Indicator)null));
            foreach (Indicator ind in Live())
                for (int s = 1; s < ind.BarsArray.Length; s++)
                    for (int i = 0; i < ind.BarsArray[s].Count; i++) events.Add(Tuple.Create(ind.BarsArray[s].GetTime(i), s, i, ind));
            pending = events.OrderBy(e => e.Item1).ThenBy(e => e.Item2).ToList();
            next = 0;
            while (next < pending.Count && (pending[next].Item4 != null || pending[next].Item3 < Bars.Count - live)) Play(pending[next++]);
        }

        /// <summary>Feeds the next live bar of the chart, with the added series' bars up to the one after it, then the chart
        /// paints; false when no live bar was left.</summary>
        public bool FeedLive()
        {
            if (pending == null || next >= pending.Count) return false;
            do Play(pending[next++]); while (next < pending.Count && pending[next].Item4 != null);
            if (ChartControl != null) ChartControl.InvalidateVisual();
            return true;
        }

        private void Play(Tuple<DateTime, int, int, Indicator> e)
        {
            if (e.Item4 == null)
            {
                Account.OnBar(Instrument, Bars.At(e.Item3));
                Bars.CurrentBar = e.Item3;
                foreach (Indicator ind in Live()) Update(ind, 0);
            }
            else if (e.Item4.IsActive)
            {
                e.Item4.BarsArray[e.Item2].CurrentBar = e.Item3;
                Update(e.Item4, e.Item2);
            }
        }

        /// <summary>Realtime for every script still running, then the chart paints.</summary>
        private void Finish()
        {
            foreach (Indicator ind in Live()) Step(ind, State.Realtime);
            if (ChartControl != null) ChartControl.InvalidateVisual();
        }

        /// <summary>Terminated for every script still running.</summary>
        public void Terminate()
        {
            foreach (Indicator ind in Live()) { ind.IsActive = false; Step(ind, State.Terminated); }
            if (ChartStyle != null && ChartStyle.State != State.Terminated) Step(ChartStyle, State.Terminated);
        }

        private List<Indicator> Live() { return indicators.Where(i => i.IsActive).ToList(); }

        private void Update(Indicator ind, int barsInProgress)
        {
            try { ind.BarUpdate(barsInProgress); }
            catch (Exception ex)
            {
                Report(ind, "Error on calling 'OnBarUpdate' method on bar " + ind.BarsArray[barsInProgress].CurrentBar, ex);
                Stop(ind);
            }
        }

        private bool Step(NinjaScriptBase script, State state)
        {
            try { script.SetState(state); return true; }
            catch (Exception ex)
            {
                Report(script, "Error on calling 'OnStateChange' method", ex);
                if (state != State.Terminated) Stop(script);
                return false;
            }
        }

        /// <summary>Stops a script as the platform does after an error: it is terminated (what that throws is already told) and gets no more calls.</summary>
        private static void Stop(NinjaScriptBase script)
        {
            var ind = script as Indicator;
            if (ind != null) ind.IsActive = false;
            try { script.SetState(State.Terminated); }
            catch (Exception) { }
        }

        private static void Report(NinjaScriptBase script, string what, Exception ex)
        {
            if (ex is System.Reflection.TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            NinjaScriptBase.Output((script.Name ?? script.GetType().Name) + ": " + what + ": " + ex.Message);
        }
    }
}
