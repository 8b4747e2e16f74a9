/*
 * Passes breaker snapshots from publishers to any subscribers of a static event, and separately
 * keeps the latest live zone for each name in a concurrent map that ignores letter case. Publish
 * hands each snapshot to the current handlers synchronously, on the caller's thread. SetLive
 * replaces a name's entry whole, and GetLive returns it, or null.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.Taldeto
{
    public sealed class TaldetoStrikeBreakerSnap
    {
        public int      Seq;
        public string   FullName;
        public System.DateTime Time;
        public int      Bar;
        public int      Dir;
        public double   Px;
        public int      Power;
        public int      PressureVote;
        public double   Pressure;
        public bool     TensionReady;
        public bool     TensionBlocks;
        public double   Tension;
        public bool     Historical;
        public bool     PadLive;
        public double   PadTop;
        public double   PadBtm;
        public double   PadEdge;
    }

    public sealed class TaldetoStrikeBreakerPadLive
    {
        public bool   Live;
        public double Top;
        public double Btm;
        public double Edge;
    }

    public static class TaldetoStrikeBreakerFeed
    {
        public static event Action<TaldetoStrikeBreakerSnap> Fired;

        internal static void Publish(TaldetoStrikeBreakerSnap snap)
        {
            if (snap == null)
                return;
            // Copying the delegate to a local first means that if the last handler unsubscribes
            // between the check and the call, the call does not hit null.
            Action<TaldetoStrikeBreakerSnap> h = Fired;
            if (h != null)
                h(snap);
        }

        /// <summary>
        /// OrdinalIgnoreCase makes "ABC" and "abc" share one entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TaldetoStrikeBreakerPadLive> pads =
            new ConcurrentDictionary<string, TaldetoStrikeBreakerPadLive>(StringComparer.OrdinalIgnoreCase);

        internal static void SetLive(string fullName, bool live, double top, double btm, double edge)
        {
            if (string.IsNullOrEmpty(fullName))
                return;
            // Each call stores a new object, so readers holding an earlier instance never see its
            // fields change partway through. The last writer wins.
            pads[fullName] = new TaldetoStrikeBreakerPadLive { Live = live, Top = top, Btm = btm, Edge = edge };
        }

        public static TaldetoStrikeBreakerPadLive GetLive(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
                return null;
            TaldetoStrikeBreakerPadLive pad;
            // An unknown name and an empty name both return null.
            return pads.TryGetValue(fullName, out pad) ? pad : null;
        }
    }
}
