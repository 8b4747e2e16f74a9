/*
 * Runs the project's indicators through ChartHost on generated five-second bars with no licence in
 * place, then checks what they publish to their static feeds and write to the output hook. Run
 * builds a host over 1200 bars, adds one indicator, runs it, terminates it and returns it. The
 * tests then read feed snapshots, count strike events and match captured output lines. The static
 * Output hook and the event handler are swapped inside try/finally, so later tests get them back
 * unchanged.
 */
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Hosting;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.Indicators.Taldeto;
using Xunit;

namespace Taldeto.Tests
{
    /// <summary>The project's indicators run through the platform stand-in's host, as on a chart, with no licence stored.</summary>
    public class HostedIndicatorTests
    {
        /// <summary>
        /// Each bar opens at the previous close, so the series has no gaps. The close moves by a
        /// sine term of amplitude 6 plus a step from -0.75 to +0.75 set by i % 7; for example, i=0
        /// gives c = p + 0 + (0-3)*0.25 = p - 0.75.
        /// </summary>
        private static List<Bar> Seconds(int count)
        {
            var bars = new List<Bar>();
            var t = new DateTime(2026, 12, 17, 14, 30, 0);
            double p = 21000;
            for (int i = 0; i < count; i++)
            {
                double c = p + Math.Sin(i / 40.0) * 6 + (i % 7 - 3) * 0.25;
                // High and Low sit 0.5 beyond the open/close range, so every body lies inside its
                // bar, and the first bar is stamped five seconds after t.
                bars.Add(new Bar { Time = t.AddSeconds(5 * (i + 1)), Open = p, High = Math.Max(p, c) + 0.5, Low = Math.Min(p, c) - 0.5, Close = c, Volume = 10 });
                p = c;
            }
            return bars;
        }

        private static ChartHost Run(string instrument, string period, Indicator indicator)
        {
            var host = new ChartHost(Instrument.GetInstrument(instrument, false), BarsPeriod.Parse(period), Seconds(1200));
            host.Add(indicator);
            host.Run();
            // The host is terminated before it is returned, so the assertions see the state left
            // after the whole run.
            host.Terminate();
            return host;
        }

        [Fact]
        public void ZonesPublishTheUnlicensedStateForTheMasterInstrument()
        {
            Run("MES 06-27", "Minute 1", new TaldetoZones());
            // The feed is queried with "mes" rather than the chart's "MES 06-27", so this test
            // depends on Zones publishing under that key.
            TaldetoZoneSnap snap = TaldetoZonesFeed.Get("mes");
            Assert.Equal("Unlicensed", snap.Status);
            Assert.False(snap.HasZone);
        }

        [Fact]
        public void RecallStrikeRefusedByTheGatePublishesNoChargeAndFiresNoStrike()
        {
            var fired = new List<TaldetoRecallStrikeSnap>();
            // Only events for this instrument are counted, so strikes from other instruments do
            // not fail the test.
            Action<TaldetoRecallStrikeSnap> h = s => { if (s.FullName == "NQ 06-27") fired.Add(s); };
            TaldetoRecallStrikeFeed.Fired += h;
            var output = new List<string>();
            Action<string> previous = NinjaTrader.NinjaScript.NinjaScriptBase.Output;
            // Lines are appended under a lock so the list stays intact if output arrives from more
            // than one thread.
            NinjaTrader.NinjaScript.NinjaScriptBase.Output = line => { lock (output) output.Add(line); };
            try
            {
                foreach (string period in new[] { "Minute 1", "Second 5" }) Run("NQ 06-27", period, new TaldetoRecallStrike());
            }
            finally
            {
                NinjaTrader.NinjaScript.NinjaScriptBase.Output = previous;
                TaldetoRecallStrikeFeed.Fired -= h;
            }
            Assert.Empty(fired);
            Assert.Null(TaldetoRecallChargeFeed.Get("NQ 06-27"));
            // On a Minute 1 chart the RSI series is added at index 1 as Second/5. On a Second 5
            // chart it reuses index 0, and the pivot series is added at index 1 as Second/1.
            Assert.Contains(output, l => l.StartsWith("Taldeto Strike - Recall online  chart[0]=Minute/1  rsi[1]=Second/5  pivot[0]=Minute/1"));
            Assert.Contains(output, l => l.StartsWith("Taldeto Strike - Recall online  chart[0]=Second/5  rsi[0]=Second/5  pivot[1]=Second/1"));
        }
    }
}
