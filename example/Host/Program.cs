// The example host: does the platform's part for one chart. It creates the named indicators (and
// chart style), gives them the instrument, runs them over the bars of a CSV file through the
// platform stand-in, and prints what they print and what the project's feeds hold at the end.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Hosting;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.ChartStyles;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.Indicators.Taldeto;

namespace Host
{
    /// <summary>
    /// Main reads the options, builds a ChartHost over the loaded bars, adds each named indicator
    /// and an optional chart style and ATM template, then runs the scripts either headless or in a
    /// window, and finally prints what the feeds hold.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: Host <IndicatorClass>[,<IndicatorClass>...] <bars.csv> <instrument> <period> [--style <ChartStyleClass>] [--chart] [--atm <ticks stop>,<ticks target>] [--live <bars>]";
        /// <summary>
        /// Create tries these prefixes in this order and takes the first match, so a Taldeto class
        /// hides a same-named class in the general indicators namespace.
        /// </summary>
        private static readonly string[] Namespaces = {
            "NinjaTrader.NinjaScript.Indicators.Taldeto.", "NinjaTrader.NinjaScript.Indicators.", "NinjaTrader.NinjaScript.ChartStyles." };

        /// <summary>
        /// WPF objects must be created on a single-threaded apartment thread, and RunInWindow
        /// builds them on this one.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // The options come out of a copy of args first, so the four positional arguments stay
            // at indexes 0 to 3 wherever the options appeared.
            var rest = new List<string>(args);
            string style = Option(rest, "--style"), atm = Option(rest, "--atm"), liveOption = Option(rest, "--live");
            bool chart = rest.Remove("--chart");
            int live = 0;
            // NumberStyles.None rejects signs, spaces and separators, so "--live -5" prints the
            // usage. An option given last with no value stays in rest, which makes five items and
            // also prints the usage.
            if (rest.Count != 4 || (liveOption != null && !int.TryParse(liveOption, NumberStyles.None, CultureInfo.InvariantCulture, out live)))
            { Console.Error.WriteLine(Usage); return 2; }

            Instrument instrument = Instrument.GetInstrument(rest[2], false);
            if (instrument == null) { Console.Error.WriteLine("Unknown instrument '" + rest[2] + "'."); return 2; }
            BarsPeriod period;
            List<Bar> seconds;
            // Parsing the period and loading the CSV share one try, so either failure prints its
            // message and exits with code 2.
            try { period = BarsPeriod.Parse(rest[3]); seconds = Bars.LoadSeconds(rest[1]); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 2; }

            var host = new ChartHost(instrument, period, seconds);
            NinjaScriptBase.Output("Chart: " + instrument.FullName + " " + period + ", " + host.Bars.Count + " bars from " + seconds.Count + " 1-second bars" + (live > 0 ? ", the last " + live + " live" : ""));
            // RemoveEmptyEntries drops doubled or trailing commas. A name that Create cannot
            // build, or that is not an Indicator, is skipped after Create's message.
            foreach (string name in rest[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var ind = Create(name) as Indicator;
                if (ind != null) host.Add(ind);
            }
            // A style name that fails, or names a non-ChartStyle class, leaves ChartStyle null.
            if (style != null) host.ChartStyle = Create(style) as ChartStyle;
            AtmStrategy template = null;
            if (atm != null)
            {
                // The first two comma-separated values become the stop and target ticks, and any
                // further values are ignored.
                int[] ticks = atm.Split(',').Select(t => int.Parse(t, CultureInfo.InvariantCulture)).ToArray();
                template = new AtmStrategy { Template = "Taldeto ATM", EntryQuantity = 1, DefaultQuantity = 1,
                    Brackets = new[] { new Bracket { StopLoss = ticks[0], Target = ticks[1] } } };
                AtmStrategy.AddTemplate(template);
            }

            // Both handlers are attached before any script runs, so every strike fired during Run
            // or FeedLive is printed.
            TaldetoStrikeBreakerFeed.Fired += s => NinjaScriptBase.Output(string.Format(CultureInfo.InvariantCulture,
                "Strike Breaker strike #{0} {1} {2} dir {3} @ {4} power {5} pad {6}-{7}", s.Seq, s.FullName, s.Time, s.Dir, s.Px, s.Power, s.PadBtm, s.PadTop));
            TaldetoRecallStrikeFeed.Fired += s => NinjaScriptBase.Output(string.Format(CultureInfo.InvariantCulture,
                "Recall strike #{0} {1} {2} dir {3} @ {4} power {5} depth {6}", s.Seq, s.FullName, s.Time, s.Dir, s.Px, s.Power, s.Depth));

            // A failed window prints a note and falls through to PrintFeeds, so the exit code is
            // still 0.
            if (chart)
            {
                try { RunInWindow(host, template, live); }
                catch (Exception ex) { NinjaScriptBase.Output("Chart: no chart window here (it needs WPF): " + ex.Message); }
            }
            else
            {
                host.Run(live);
                // Each call advances the live bars, and the loop ends when FeedLive returns false.
                // Window mode makes the same calls, one per timer tick.
                while (host.FeedLive()) { }
                host.Terminate();
            }

            PrintFeeds(instrument, host.Account);
            return 0;
        }

        /// <summary>
        /// Option removes the first occurrence of a flag together with its value. For example,
        /// ["A","b.csv","--style","X"] returns "X" and leaves ["A","b.csv"].
        /// </summary>
        private static string Option(List<string> args, string name)
        {
            int i = args.IndexOf(name);
            if (i < 0 || i + 1 >= args.Count) return null;
            string value = args[i + 1];
            args.RemoveRange(i, 2);
            return value;
        }

        /// <summary>Creates a class of the project's assembly by its name, as the platform does when a user adds it to a chart.</summary>
        private static NinjaScriptBase Create(string name)
        {
            // Only the assembly that holds TaldetoZonesFeed is searched.
            Assembly project = typeof(TaldetoZonesFeed).Assembly;
            try
            {
                foreach (string ns in Namespaces)
                {
                    Type t = project.GetType(ns + name, false);
                    // A found type that is not a NinjaScriptBase fails this cast, and the catch
                    // below reports it.
                    if (t != null) return (NinjaScriptBase)Activator.CreateInstance(t);
                }
                NinjaScriptBase.Output(name + ": no such indicator or chart style");
            }
            catch (Exception ex)
            {
                // Activator wraps a constructor's exception in TargetInvocationException.
                // Unwrapping it reports the script's own message instead.
                if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                NinjaScriptBase.Output(name + ": Error on creating the script: " + ex.Message);
            }
            return null;
        }

        /// <summary>A chart window (needs WPF): the chart control and a Chart Trader in its root grid; the scripts run on its dispatcher,
        /// the live bars one per timer tick, until it is closed.</summary>
        private static void RunInWindow(ChartHost host, AtmStrategy template, int live)
        {
            var chart = new ChartControl(new ChartBars(host.Bars));
            var trader = new ChartTrader { Account = host.Account, Instrument = host.Instrument, Quantity = 1, AtmStrategy = template };
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            // The chart column takes the remaining width, and the Chart Trader gets a fixed 240px
            // column on the right.
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(240) });
            System.Windows.Controls.Grid.SetColumn(trader, 1);
            grid.Children.Add((System.Windows.UIElement)chart.View);
            grid.Children.Add(trader);
            var window = new System.Windows.Window { Title = host.Instrument.FullName + " " + host.Bars.BarsPeriod, Width = 1280, Height = 720, Content = grid };
            // The chart control is set before the window loads, so it is already in place when Run
            // starts in the Loaded handler.
            host.ChartControl = chart;
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            // When the live bars run out the timer stops itself, but the window stays open until
            // the user closes it.
            timer.Tick += (s, e) => { if (!host.FeedLive()) timer.Stop(); };
            // Run is queued on the dispatcher from Loaded, so the scripts start only once the
            // window exists.
            window.Loaded += (s, e) => window.Dispatcher.InvokeAsync(() => { host.Run(live); timer.Start(); });
            // The timer stops before Terminate, so no tick feeds bars after termination.
            // InvokeShutdown then ends Dispatcher.Run and returns control to Main.
            window.Closed += (s, e) => { timer.Stop(); host.Terminate(); window.Dispatcher.InvokeShutdown(); };
            window.Show();
            // Dispatcher.Run blocks this thread until the window's Closed handler shuts the
            // dispatcher down.
            System.Windows.Threading.Dispatcher.Run();
        }

        private static void PrintFeeds(Instrument instrument, Account account)
        {
            var inv = CultureInfo.InvariantCulture;
            // The zones feed is looked up by the master instrument's name, while the other two
            // feeds are looked up by the instrument's full name.
            TaldetoZoneSnap zone = TaldetoZonesFeed.Get(instrument.MasterInstrument.Name);
            Console.WriteLine(zone == null ? "TaldetoZonesFeed[" + instrument.MasterInstrument.Name + "]: none"
                : string.Format(inv, "TaldetoZonesFeed[{0}]: {1} zone {2} {3}-{4} spot {5} pins {6}", instrument.MasterInstrument.Name,
                    zone.Status, zone.HasZone, zone.Low, zone.High, zone.Spot, string.Join(" ", zone.Pins)));
            TaldetoStrikeBreakerPadLive pad = TaldetoStrikeBreakerFeed.GetLive(instrument.FullName);
            Console.WriteLine(pad == null ? "TaldetoStrikeBreakerFeed.GetLive[" + instrument.FullName + "]: none"
                : string.Format(inv, "TaldetoStrikeBreakerFeed.GetLive[{0}]: live {1} {2}-{3} edge {4}", instrument.FullName, pad.Live, pad.Btm, pad.Top, pad.Edge));
            TaldetoRecallChargeSnap charge = TaldetoRecallChargeFeed.Get(instrument.FullName);
            Console.WriteLine(charge == null ? "TaldetoRecallChargeFeed[" + instrument.FullName + "]: none"
                : string.Format(inv, "TaldetoRecallChargeFeed[{0}]: charge {1} dir {2} in trade {3} rung {4} anchor {5} depth {6} rsi {7}", instrument.FullName,
                    charge.Charge, charge.Dir, charge.InTrade, charge.Rung, charge.Anchor, charge.Depth, charge.Rsi));
            // The account's orders and positions show what, if anything, was traded during the
            // run.
            foreach (Order o in account.Orders) Console.WriteLine(account.Name + " order: " + o);
            foreach (Position p in account.Positions) Console.WriteLine(account.Name + " position: " + p);
        }
    }
}
