/*
 * Keeps the latest zone snapshot per symbol in one process-wide map. Set replaces the stored
 * object whole, and Get hands back that same object.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Web.Script.Serialization;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.NinjaScript.Indicators
{
    public sealed class TaldetoZoneSnap
    {
        public string   Symbol;
        public string   Status;
        public DateTime LastOkUtc;
        public double   Spot;
        public bool     HasZone;
        public double   Low;
        public double   High;
        /// <summary>
        /// Starts empty rather than null, so a snap without pins can be looped over directly.
        /// </summary>
        public double[] Pins = new double[0];

        public bool Contains(double price)
        {
            // Bounds are inclusive and ignored when HasZone is false; with Low 10 and High 20,
            // both 10 and 20 count.
            return HasZone && price >= Low && price <= High;
        }
    }

    public static class TaldetoZonesFeed
    {
        /// <summary>
        /// Keys match ignoring case, so "ES" and "es" share one entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TaldetoZoneSnap> map =
            new ConcurrentDictionary<string, TaldetoZoneSnap>(StringComparer.OrdinalIgnoreCase);

        internal static void Set(string masterSymbol, TaldetoZoneSnap snap)
        {
            // Bad input is dropped silently, leaving any earlier snap for that symbol in place.
            if (string.IsNullOrEmpty(masterSymbol) || snap == null) return;
            map[masterSymbol] = snap;
        }

        /// <summary>Latest snap for this master symbol, or null.</summary>
        public static TaldetoZoneSnap Get(string masterSymbol)
        {
            TaldetoZoneSnap s;
            if (string.IsNullOrEmpty(masterSymbol) || !map.TryGetValue(masterSymbol, out s)) return null;
            return s;
        }
    }
}
