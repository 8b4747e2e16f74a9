/*
 * Keeps the latest clamped, time-stamped charge per instrument in one process-wide concurrent map.
 * Publishers call Set, and consumers call Get, which tries the exact name, then the name without
 * or with a " Globex" suffix, and drops anything older than ten minutes. TaldetoRecallRsi is a
 * separate stateful calculator fed one closed bar at a time. TaldetoRecallStrikeFeed hands each
 * published strike snapshot synchronously to every Fired subscriber.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.Indicators.Taldeto;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.Taldeto
{
	/// <summary>
	/// Plain data carrier for one strike event; the same instance goes to every Fired handler, so a
	/// handler that mutates it changes what later handlers see.
	/// </summary>
	public sealed class TaldetoRecallStrikeSnap
	{
		public int Seq; public string FullName; public DateTime Time; public int Bar;
		public int Dir; public double Px; public int Power; public int PressureVote;
		public double Pressure; public bool ExhaustionReady; public bool ExhaustionBlocks; public double Exhaustion;
		public bool Historical; public double Depth; public int Pips; public double Atr; public double TickSz;
	}

	// Shared charge snapshot, keyed by instrument name so every instrument gets its own live charge.
	public sealed class TaldetoRecallChargeSnap
	{
		public double Charge;
		public int Dir;
		public bool InTrade;
		public DateTime Stamp;
		public int Rung;
		public double Anchor;
		public double Depth;
		public double Distance;
		public double Rsi;
		public float LaneFrac;
	}

	public static class TaldetoRecallChargeFeed
	{
		// Charge is clamped to [0,1] and LaneFrac to [0,0.72]. Entries are keyed by instrument name.
		// The shortest overload publishes LaneFrac 0.
		public static void Set(string instrument, double charge, int dir, bool inTrade)
		{
			Set(instrument, charge, dir, inTrade, 0f);
		}

		public static void Set(string instrument, double charge, int dir, bool inTrade, float laneFrac)
		{
			// The short overloads publish rung 0, depth 0 and NaN for anchor, distance and RSI, so
			// consumers must test those with double.IsNaN rather than against zero.
			Set(instrument, charge, dir, inTrade, laneFrac, 0, double.NaN, 0d, double.NaN, double.NaN);
		}

		// Strips a trailing " Globex" so a snapshot is also mirrored under the bare name.
		private static string BareName(string instrument)
		{
			if (string.IsNullOrEmpty(instrument)) return instrument;
			if (instrument.EndsWith(" Globex", StringComparison.OrdinalIgnoreCase))
				return instrument.Substring(0, instrument.Length - 7);
			return instrument;
		}

		public static void Set(string instrument, double charge, int dir, bool inTrade, float laneFrac, int rung, double anchor, double depth, double distance, double rsi)
		{
			if (string.IsNullOrEmpty(instrument)) return;
			if (laneFrac < 0f) laneFrac = 0f;
			if (laneFrac > 0.72f) laneFrac = 0.72f; // never claims past 72% of the minute
			var snap = new TaldetoRecallChargeSnap { Charge = charge < 0 ? 0 : (charge > 1 ? 1 : charge), Dir = dir, InTrade = inTrade, Stamp = DateTime.UtcNow, LaneFrac = laneFrac, Rung = rung, Anchor = anchor, Depth = depth, Distance = distance, Rsi = rsi };
			// Both keys receive the same snapshot object, but the two writes are separate, so a
			// concurrent Get may briefly see the new value under one name and the previous one
			// under the other.
			map[instrument] = snap;
			var bare = BareName(instrument);
			if (!string.IsNullOrEmpty(bare) && bare != instrument) map[bare] = snap;
		}

		public static TaldetoRecallChargeSnap Get(string instrument)
		{
			if (string.IsNullOrEmpty(instrument)) return null;
			TaldetoRecallChargeSnap snap;
			// A stale exact hit returns null at once; the fallback names are only tried when the
			// exact key is missing.
			if (map.TryGetValue(instrument, out snap) && snap != null) return Fresh(snap);
			// Fallback: the publisher wrote the bare name while the consumer asks with the suffix, or the reverse.
			var bare = BareName(instrument);
			if (bare != instrument && map.TryGetValue(bare, out snap) && snap != null) return Fresh(snap);
			if (!instrument.EndsWith(" Globex", StringComparison.OrdinalIgnoreCase)
			    && map.TryGetValue(instrument + " Globex", out snap) && snap != null) return Fresh(snap);
			return null;
		}

		private static TaldetoRecallChargeSnap Fresh(TaldetoRecallChargeSnap s)
		{
			// A snapshot older than 600s is treated as absent.
			return (DateTime.UtcNow - s.Stamp).TotalSeconds <= 600 ? s : null;
		}

		/// <summary>
		/// Entries are never removed; stale ones stay in the map and are filtered out by Fresh on
		/// each read.
		/// </summary>
		private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaldetoRecallChargeSnap> map = new System.Collections.Concurrent.ConcurrentDictionary<string, TaldetoRecallChargeSnap>();
	}

	// Closed-bar Wilder RSI.
	public sealed class TaldetoRecallRsi
	{
		private readonly int length;
		private readonly List<double> seedGain = new List<double>();
		private readonly List<double> seedLoss = new List<double>();
		private double avgGain, avgLoss, lastClose;
		private bool hasClose, seeded;

		public TaldetoRecallRsi(int length) { this.length = length < 1 ? 1 : length; Last = double.NaN; }
		public double Last { get; private set; }

		public void Reset() { seedGain.Clear(); seedLoss.Clear(); avgGain = avgLoss = lastClose = 0; hasClose = seeded = false; Last = double.NaN; }

		public double Update(double close)
		{
			// The first close only primes lastClose. With length 14 the first real value comes on
			// the fifteenth close, after fourteen changes, and every earlier call reports 50.
			if (!hasClose) { lastClose = close; hasClose = true; Last = 50; return Last; }
			double ch = close - lastClose;
			lastClose = close;
			double gain = ch > 0 ? ch : 0, loss = ch < 0 ? -ch : 0;
			if (!seeded)
			{
				seedGain.Add(gain); seedLoss.Add(loss);
				if (seedGain.Count < length) { Last = 50; return Last; }
				double g = 0, l = 0;
				for (int i = 0; i < seedGain.Count; i++) { g += seedGain[i]; l += seedLoss[i]; }
				// The seed is a simple mean of the first length changes; later bars use Wilder
				// smoothing, e.g. length 14, avgGain 0.5 and a gain of 1.9 give (0.5*13+1.9)/14 =
				// 0.6.
				avgGain = g / length; avgLoss = l / length; seeded = true;
				seedGain.Clear(); seedLoss.Clear();
			}
			else
			{
				avgGain = (avgGain * (length - 1) + gain) / length;
				avgLoss = (avgLoss * (length - 1) + loss) / length;
			}
			// For example avgGain 1 and avgLoss 0.5 give 100 - 100/3 ≈ 66.67.
			Last = avgLoss <= 0 ? 100 : 100 - 100 / (1 + avgGain / avgLoss);
			return Last;
		}
	}

	// Strike event bus.
	public static class TaldetoRecallStrikeFeed
	{
		public static event Action<TaldetoRecallStrikeSnap> Fired;
		internal static void Publish(TaldetoRecallStrikeSnap snap)
		{
			if (snap == null) return;
			// Copying the delegate first keeps a subscriber removed on another thread from causing
			// a NullReferenceException; handlers run on the publisher's thread, and one that
			// throws stops the rest.
			var h = Fired;
			if (h != null) h(snap);
		}
	}
}
