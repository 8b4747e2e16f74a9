/*
 * Computes an RSI on a seconds series, one value per bar, and sets a peak anchor and a valley
 * anchor at the RSI reading of confirmed price pivots on the primary series. It tracks how far RSI
 * moves away from each anchor and records a short or long hit when RSI crosses back into the touch
 * band after enough bars. OnBarUpdate runs StepOwnRsi, then pivot and expiry checks on the primary
 * series, then departure and signal checks on the RSI series; all of them share the peak and
 * valley fields and the RSI history list indexed by RSI bar number. OnRender reads that state
 * through ReadSetup, where an external charge snapshot for the instrument can override it, draws
 * the curve, levels and hits, and disposes every brush and stroke made in the frame. External
 * strike events add hits, and every bar update, render and strike first checks the license again.
 */
#region Using
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.Indicators.Taldeto;
using Taldeto.Licensing;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.Taldeto
{
	public class TaldetoRecallArc : Indicator
	{
		/// <summary>
		/// Seconds per RSI bar. When this equals the chart's own seconds period, the chart becomes
		/// the RSI series and an added 1-second series becomes the primary (see Configure).
		/// </summary>
		[Range(1, 60), Display(Name = "Series seconds", GroupName = "Arc", Order = 1)]
		public int RsiSeriesSeconds { get; set; }

		[Range(2, 50), Display(Name = "Length", GroupName = "Arc", Order = 2)]
		public int RsiLength { get; set; }

		[Range(1, 50), Display(Name = "Smooth", GroupName = "Arc", Order = 3)]
		public int RsiSmoothLength { get; set; }

		/// <summary>
		/// A pivot is confirmed only after this many bars on each side, so every anchor is set this
		/// many primary bars after the pivot bar.
		/// </summary>
		[Range(5, 300), Display(Name = "Pivot lookback (chart bars)", GroupName = "Arc", Order = 4)]
		public int PivotLookbackBars { get; set; }

		[Range(1, 200), Display(Name = "Min swing ticks", GroupName = "Arc", Order = 5)]
		public int MinSwingTicks { get; set; }

		/// <summary>
		/// In RSI points, not price; it places the trigger level this far inside the anchor.
		/// </summary>
		[Range(0.1, 10), Display(Name = "Touch tolerance", GroupName = "Arc", Order = 6)]
		public double TouchTolerance { get; set; }

		/// <summary>
		/// In RSI points; RSI must move at least this far from the anchor before a return counts.
		/// </summary>
		[Range(0.5, 30), Display(Name = "Min departure", GroupName = "Arc", Order = 7)]
		public double MinDepartureRsi { get; set; }

		/// <summary>
		/// Counted in RSI-series bars from the moment the anchor was set, not from the pivot bar.
		/// </summary>
		[Range(1, 50), Display(Name = "Min bars after anchor", GroupName = "Arc", Order = 8)]
		public int MinBarsAfterAnchor { get; set; }

		/// <summary>
		/// Counted in primary bars from the pivot bar itself.
		/// </summary>
		[Range(10, 20000), Display(Name = "Anchor max age (chart bars)", GroupName = "Arc", Order = 9)]
		public int AnchorMaxAgePrimaryBars { get; set; }

		/// <summary>
		/// Built in DataLoaded; the code tests only whether it is set, while every RSI value it
		/// uses comes from rsiHist.
		/// </summary>
		private RSI rsi;
		private TaldetoRecallRsi rsiCalc;
		/// <summary>
		/// Indices into BarsArray, assigned in DataLoaded; when only one series exists both are 0.
		/// </summary>
		private int primaryIdx;
		private int rsiIdx;
		private bool chartIsRsiSeries;

		/// <summary>
		/// One RSI value per absolute RSI-series bar index; slots not yet written hold NaN.
		/// </summary>
		private readonly List<double> rsiHist = new List<double>();

		/// <summary>
		/// Peak state: the pivot's absolute primary bar, the RSI bar when the anchor was set, its
		/// RSI value, whether RSI has departed, whether it is consumed or expired, and the lowest
		/// RSI seen since it was set.
		/// </summary>
		private int peakAnchorPrimaryBar;
		private int peakAnchorSetRsiBar;
		private double peakAnchor = double.NaN;
		private bool peakDeparted;
		private bool peakUsed;
		private double peakLowestRsi;

		/// <summary>
		/// Mirror of the peak state for the valley, tracking the highest RSI since set.
		/// </summary>
		private int valleyAnchorPrimaryBar;
		private int valleyAnchorSetRsiBar;
		private double valleyAnchor = double.NaN;
		private bool valleyDeparted;
		private bool valleyUsed;
		private double valleyHighestRsi;

		/// <summary>
		/// Direct2D objects created during one render; OnRender disposes and clears them in its
		/// finally block.
		/// </summary>
		private readonly List<IDisposable> junk = new List<IDisposable>();
		private bool licenseOk;
		private string licenseMsg = "unlicensed";
		private const string LicenseProduct = "taldeto-strike-recall";

		/// <summary>
		/// Parallel lists: hitBars[i] is a chart bar index and hitDirs[i] is +1 for long or -1 for
		/// short.
		/// </summary>
		private readonly List<int> hitBars = new List<int>();
		private readonly List<int> hitDirs = new List<int>();

		/// <summary>
		/// Per-render scratch for the visible curve, parallel by index: screen x, screen y, RSI
		/// value and chart bar.
		/// </summary>
		private readonly List<float> pathX = new List<float>();
		private readonly List<float> pathY = new List<float>();
		private readonly List<double> pathV = new List<double>();
		private readonly List<int> pathBar = new List<int>();

		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Name = "Taldeto Strike - Recall (Arc)";
				Description = "Taldeto Strike - Recall (Arc): the setup wave for Recall. Coil, lock and the rail live here. Price overlay keeps the hub and the take.";
				// Closed bars only: the RSI calculator takes one step per RSI bar.
				Calculate = Calculate.OnBarClose;
				IsOverlay = false;
				DisplayInDataBox = false;
				DrawOnPricePanel = false;
				PaintPriceMarkers = false;
				IsAutoScale = true;
				IsSuspendedWhileInactive = false;
				MaximumBarsLookBack = MaximumBarsLookBack.Infinite;
				ArePlotsConfigurable = false;

				RsiSeriesSeconds = 5;
				RsiLength = 14;
				RsiSmoothLength = 1;
				PivotLookbackBars = 45;
				MinSwingTicks = 12;
				TouchTolerance = 1.5;
				MinDepartureRsi = 5.5;
				MinBarsAfterAnchor = 7;
				AnchorMaxAgePrimaryBars = 1800;

				// The plot is transparent and zero-width, so the panel exists while all drawing is
				// done in OnRender.
				AddPlot(new Stroke(Brushes.Transparent, 0f), PlotStyle.Dot, "Arc");
			}
			else if (State == State.Configure)
			{
				ResetPeak();
				ResetValley();

				// When the chart already runs at the RSI seconds period, it serves as the RSI
				// series and only a 1-second series is added. Otherwise a series at
				// RsiSeriesSeconds is added, for example a 1-minute chart with the default 5 gets
				// a 5-second series.
				chartIsRsiSeries = (BarsPeriod != null
					&& BarsPeriod.BarsPeriodType == BarsPeriodType.Second
					&& BarsPeriod.Value == Math.Max(1, RsiSeriesSeconds));
				if (chartIsRsiSeries)
					AddDataSeries(BarsPeriodType.Second, 1);
				else if (RsiSeriesSeconds != BarsPeriod.Value || BarsPeriod.BarsPeriodType != BarsPeriodType.Second)
					AddDataSeries(BarsPeriodType.Second, Math.Max(1, RsiSeriesSeconds));
			}
			else if (State == State.DataLoaded)
			{
				// Maps roles to series: in the first case the chart (0) carries RSI and the
				// 1-second series (1) carries pivots; in the other the chart carries pivots and
				// the added series carries RSI.
				if (chartIsRsiSeries && BarsArray.Length > 1)
				{
					rsiIdx = 0;
					primaryIdx = 1;
				}
				else
				{
					primaryIdx = 0;
					rsiIdx = BarsArray.Length > 1 ? 1 : 0;
				}
				rsi = RSI(Closes[rsiIdx], RsiLength, Math.Max(1, RsiSmoothLength));
				rsiHist.Clear();
				rsiCalc = new TaldetoRecallRsi(Math.Max(1, RsiLength));
				hitBars.Clear(); hitDirs.Clear();
				// The subscription is removed in Terminated, so a removed instance stops taking
				// strikes.
				TaldetoRecallStrikeFeed.Fired += OnOverlayStrike;
				if (Plots != null && Plots.Length > 0)
				{
					Plots[0].PlotStyle = PlotStyle.Dot;
					Plots[0].Brush = Brushes.Transparent;
					Plots[0].Width = 0;
				}
				SetZOrder(10000);
				EnsureLicense();
			}
			else if (State == State.Terminated)
			{
				TaldetoRecallStrikeFeed.Fired -= OnOverlayStrike;
			}
		}

		public override void OnCalculateMinMax()
		{
			// The scale stays at 20 to 80 RSI points whatever values are visible.
			MinValue = 20;
			MaxValue = 80;
		}

		/// <summary>
		/// Starts from local state, then lets the charge snapshot for this instrument override it.
		/// In a trade only the direction is taken; with a direction and anchor the snapshot
		/// replaces everything; otherwise the setup is cleared. A failing feed leaves whatever was
		/// already assigned.
		/// </summary>
		private void ReadSetup(out int dir, out bool live, out bool inTrade,
			out double anchor, out double fire, out Rung rung, out double dist)
		{
			dir = ActiveDir();
			anchor = ActiveAnchor();
			live = dir != 0 && !double.IsNaN(anchor);
			rung = live ? ActiveRung() : Rung.Dormant;
			inTrade = false;
			dist = live ? ActiveDistance() : double.NaN;
			fire = double.NaN;
			try
			{
				if (Instrument != null)
				{
					TaldetoRecallChargeSnap g = TaldetoRecallChargeFeed.Get(Instrument.FullName);
					if (g != null)
					{
						inTrade = g.InTrade;
						if (inTrade)
							dir = g.Dir;
						else if (g.Dir != 0 && !double.IsNaN(g.Anchor))
						{
							dir = g.Dir;
							anchor = g.Anchor;
							live = true;
							rung = (Rung)g.Rung;
							dist = g.Distance;
						}
						else
						{
							dir = 0;
							live = false;
							rung = Rung.Dormant;
							anchor = double.NaN;
							dist = double.NaN;
						}
					}
				}
			}
			catch { }
			// Fire is the trigger level TrySignals tests: a short anchor of 70 with tolerance 1.5
			// gives 68.5, and a long anchor of 30 gives 31.5.
			if (inTrade)
				live = false;
			if (live && !double.IsNaN(anchor))
				fire = dir < 0 ? anchor - TouchTolerance : anchor + TouchTolerance;
		}

		private float ScaleY(ChartScale chartScale, double v)
		{
			try
			{
				return chartScale.GetYByValue(v);
			}
			catch
			{
				// Falls back to the panel's vertical middle if the scale cannot map the value.
				return ChartPanel.Y + ChartPanel.H * 0.5f;
			}
		}

		/// <summary>
		/// Runs on every bar update, render and strike; any exception counts as unlicensed. The
		/// message falls back to "ok" or "unlicensed" when the decision carries none.
		/// </summary>
		private bool EnsureLicense()
		{
			try
			{
				LicenseDecision d = LicenseGuard.Check(LicenseProduct, null);
				licenseOk = d != null && d.Allowed;
				licenseMsg = d != null && !string.IsNullOrEmpty(d.Message) ? d.Message : (licenseOk ? "ok" : "unlicensed");
			}
			catch { licenseOk = false; licenseMsg = "unlicensed"; }
			return licenseOk;
		}

		private void OnOverlayStrike(TaldetoRecallStrikeSnap snap)
		{
			if (!EnsureLicense()) return;
			if (snap == null || Instrument == null) return;
			// Strikes for other instruments are ignored, since the feed is shared.
			if (snap.FullName != Instrument.FullName) return;
			NoteHit(snap.Bar, snap.Dir);
		}

		/// <summary>
		/// Keeps one hit per chart bar, so a later hit on the same bar keeps the first direction.
		/// Past 48 entries the oldest are dropped from the front of both lists together.
		/// </summary>
		private void NoteHit(int chartBar, int dir)
		{
			for (int i = 0; i < hitBars.Count; i++)
				if (hitBars[i] == chartBar) return;
			hitBars.Add(chartBar);
			hitDirs.Add(dir);
			while (hitBars.Count > 48)
			{
				hitBars.RemoveAt(0);
				hitDirs.RemoveAt(0);
			}
		}

		protected override void OnBarUpdate()
		{
			if (!EnsureLicense())
				return;
			try
			{
				// RSI is stepped before the data gate, so rsiHist fills from the first RSI bar and
				// is complete once the gate opens.
				if (BarsInProgress == rsiIdx)
					StepOwnRsi();
				if (!HasEnoughData())
					return;

				// On a single-series chart both blocks run in the same call, with pivots set
				// before departure reads the current RSI.
				if (BarsInProgress == primaryIdx)
				{
					UpdatePivots();
					ExpireAnchors();
				}

				if (BarsInProgress == rsiIdx)
					UpdateDeparture();
			}
			catch (Exception ex)
			{
				Print("Taldeto Arc error bar " + CurrentBar + ": " + ex.Message);
			}
		}

		private bool HasEnoughData()
		{
			if (rsi == null || BarsArray.Length == 0 || primaryIdx < 0 || rsiIdx < 0)
				return false;
			// With the defaults, lookback 45 gives 95, raised to the floor of 100 primary bars;
			// length 14 needs 19 RSI bars.
			int primaryMin = PivotLookbackBars * 2 + 5;
			int rsiMin = RsiLength + 5;
			return CurrentBars[primaryIdx] >= Math.Max(100, primaryMin)
				&& CurrentBars[rsiIdx] >= rsiMin;
		}

		/// <summary>
		/// Falls back to 12 ticks when MinSwingTicks is not positive. For example 12 ticks at a
		/// tick size of 0.25 is 3.0 in price.
		/// </summary>
		private double MinSwing()
		{
			if (MinSwingTicks > 0 && TickSize > 0)
				return MinSwingTicks * TickSize;
			return TickSize * 12;
		}

		/// <summary>
		/// Tests the bar lb bars ago as the pivot. For a high, no older bar in the window may close
		/// above it and every newer bar must close strictly below; a low mirrors this. Ties on the
		/// older side are allowed.
		/// </summary>
		private void UpdatePivots()
		{
			int p = primaryIdx;
			int lb = PivotLookbackBars;
			if (CurrentBars[p] < lb * 2)
				return;

			double minSwing = MinSwing();
			int pivotAgo = lb;
			double pivotClose = Closes[p][pivotAgo];

			bool pivotHigh = true;
			bool pivotLow = true;
			for (int k = 1; k <= lb; k++)
			{
				if (Closes[p][pivotAgo + k] > pivotClose) pivotHigh = false;
				if (Closes[p][pivotAgo + k] < pivotClose) pivotLow = false;
				if (Closes[p][pivotAgo - k] >= pivotClose) pivotHigh = false;
				if (Closes[p][pivotAgo - k] <= pivotClose) pivotLow = false;
			}

			// The swing runs from the pivot to the lower (or higher) of the window's two ends.
			// With a pivot close of 100, an oldest close of 97 and a current close of 98, swingUp
			// is 3, which meets a 3.0 minimum.
			double oldClose = Closes[p][pivotAgo * 2];
			double nowClose = Closes[p][0];
			double swingUp = pivotClose - Math.Min(oldClose, nowClose);
			double swingDown = Math.Max(oldClose, nowClose) - pivotClose;

			// The anchor value is the RSI at the pivot's time, not at the current bar; with no RSI
			// for that time there is no anchor.
			double pivotRsi = RsiAtPrimaryAgo(pivotAgo);
			if (double.IsNaN(pivotRsi))
				return;

			// The absolute pivot bar feeds the same-pivot and age checks, and the current RSI bar
			// starts the MinBarsAfterAnchor count.
			int primaryBar = CurrentBars[p] - pivotAgo;
			int rsiBar = CurrentBars[rsiIdx];

			if (pivotHigh && swingUp >= minSwing && PeakReplaceable(primaryBar))
			{
				peakAnchor = pivotRsi;
				peakAnchorPrimaryBar = primaryBar;
				peakAnchorSetRsiBar = rsiBar;
				peakDeparted = false;
				peakUsed = false;
				// Departure tracking restarts from the anchor value itself.
				peakLowestRsi = pivotRsi;
			}
			if (pivotLow && swingDown >= minSwing && ValleyReplaceable(primaryBar))
			{
				valleyAnchor = pivotRsi;
				valleyAnchorPrimaryBar = primaryBar;
				valleyAnchorSetRsiBar = rsiBar;
				valleyDeparted = false;
				valleyUsed = false;
				valleyHighestRsi = pivotRsi;
			}
		}

		/// <summary>
		/// Departure latches. With a peak anchor of 72 and a minimum departure of 5.5, peakDeparted
		/// turns true once the lowest RSI reaches 66.5 and stays true until a new anchor is set.
		/// </summary>
		private void UpdateDeparture()
		{
			if (rsi == null || CurrentBars[rsiIdx] < 1)
				return;

			if (!double.IsNaN(peakAnchor) && !peakUsed)
			{
				peakLowestRsi = Math.Min(peakLowestRsi, RsiAgo(0));
				if (peakLowestRsi <= peakAnchor - MinDepartureRsi)
					peakDeparted = true;
			}
			if (!double.IsNaN(valleyAnchor) && !valleyUsed)
			{
				valleyHighestRsi = Math.Max(valleyHighestRsi, RsiAgo(0));
				if (valleyHighestRsi >= valleyAnchor + MinDepartureRsi)
					valleyDeparted = true;
			}

			int rsiBar = CurrentBars[rsiIdx];

			bool sigLong;
			bool sigShort;
			TrySignals(rsiBar, out sigLong, out sigShort);
			// If both sides fire on the same bar neither is consumed or recorded. The hit is
			// recorded against series 0, the chart series.
			if (sigLong && !sigShort)
			{
				valleyUsed = true;
				NoteHit(CurrentBars[0], 1);
			}
			else if (sigShort && !sigLong)
			{
				peakUsed = true;
				NoteHit(CurrentBars[0], -1);
			}
		}

		/// <summary>
		/// A touch is a crossing into the band on this bar. For a peak anchor of 70 and tolerance
		/// 1.5, the previous RSI must be below 68.5 and the current RSI at or above it. NaN
		/// readings fail every comparison, so no signal is raised.
		/// </summary>
		private void TrySignals(int rsiBar, out bool longSignal, out bool shortSignal)
		{
			longSignal = false;
			shortSignal = false;
			if (CurrentBars[rsiIdx] < 2)
				return;

			double now = RsiAgo(0);
			double prev = RsiAgo(1);

			if (!peakUsed && !double.IsNaN(peakAnchor))
			{
				bool touch = now >= peakAnchor - TouchTolerance && prev < peakAnchor - TouchTolerance;
				if (touch && peakDeparted && (rsiBar - peakAnchorSetRsiBar) >= MinBarsAfterAnchor)
					shortSignal = true;
			}
			if (!valleyUsed && !double.IsNaN(valleyAnchor))
			{
				bool touch = now <= valleyAnchor + TouchTolerance && prev > valleyAnchor + TouchTolerance;
				if (touch && valleyDeparted && (rsiBar - valleyAnchorSetRsiBar) >= MinBarsAfterAnchor)
					longSignal = true;
			}
		}

		/// <summary>
		/// An anchor expires when its age passes the limit. With a limit of 1800 and a pivot at bar
		/// 1000, it expires at primary bar 2801.
		/// </summary>
		private void ExpireAnchors()
		{
			if (!peakUsed && !double.IsNaN(peakAnchor)
				&& (CurrentBars[primaryIdx] - peakAnchorPrimaryBar) > AnchorMaxAgePrimaryBars)
				peakUsed = true;
			if (!valleyUsed && !double.IsNaN(valleyAnchor)
				&& (CurrentBars[primaryIdx] - valleyAnchorPrimaryBar) > AnchorMaxAgePrimaryBars)
				valleyUsed = true;
		}

		/// <summary>
		/// Pads the history with NaN up to the current RSI bar, then writes that slot, so repeated
		/// calls on the same bar overwrite one entry.
		/// </summary>
		private void StepOwnRsi()
		{
			if (rsiIdx < 0 || CurrentBars[rsiIdx] < 0)
				return;
			if (rsiCalc == null)
				rsiCalc = new TaldetoRecallRsi(Math.Max(1, RsiLength));
			double v = rsiCalc.Update(Closes[rsiIdx][0]);
			int bar = CurrentBars[rsiIdx];
			while (rsiHist.Count <= bar)
				rsiHist.Add(double.NaN);
			rsiHist[bar] = v;
		}

		/// <summary>
		/// Finds the RSI bar by the primary bar's timestamp; an index outside the history yields
		/// NaN.
		/// </summary>
		private double RsiAtPrimaryAgo(int primaryAgo)
		{
			if (primaryAgo < 0 || primaryAgo > CurrentBars[primaryIdx])
				return double.NaN;
			System.DateTime t = Times[primaryIdx][primaryAgo];
			int abs = BarsArray[rsiIdx].GetBar(t);
			return RsiAbs(abs);
		}

		private double RsiAbs(int abs)
		{
			if (abs < 0 || abs >= rsiHist.Count)
				return double.NaN;
			return rsiHist[abs];
		}

		private double RsiAgo(int ago)
		{
			if (rsiIdx < 0 || ago < 0 || CurrentBars[rsiIdx] < ago)
				return double.NaN;
			return RsiAbs(CurrentBars[rsiIdx] - ago);
		}

		/// <summary>
		/// Checks run in order: a free or consumed anchor is always replaced; the same pivot bar
		/// never replaces a live anchor; a stale anchor is replaced. A departed anchor whose
		/// trigger is at most MinDepartureRsi above current RSI is kept, which with anchor 70,
		/// tolerance 1.5 and departure 5.5 means RSI at or above 63.
		/// </summary>
		private bool PeakReplaceable(int pivotBar)
		{
			if (double.IsNaN(peakAnchor) || peakUsed)
				return true;
			if (pivotBar == peakAnchorPrimaryBar)
				return false;
			if (CurrentBars[primaryIdx] - peakAnchorPrimaryBar > AnchorMaxAgePrimaryBars)
				return true;
			if (peakDeparted && rsi != null && CurrentBars[rsiIdx] >= 1
				&& (peakAnchor - TouchTolerance - RsiAgo(0)) <= MinDepartureRsi)
				return false;
			return true;
		}

		/// <summary>
		/// Mirror of the peak rule: with anchor 30, tolerance 1.5 and departure 5.5, a departed
		/// valley is kept while RSI is at or below 37.
		/// </summary>
		private bool ValleyReplaceable(int pivotBar)
		{
			if (double.IsNaN(valleyAnchor) || valleyUsed)
				return true;
			if (pivotBar == valleyAnchorPrimaryBar)
				return false;
			if (CurrentBars[primaryIdx] - valleyAnchorPrimaryBar > AnchorMaxAgePrimaryBars)
				return true;
			if (valleyDeparted && rsi != null && CurrentBars[rsiIdx] >= 1
				&& (RsiAgo(0) - (valleyAnchor + TouchTolerance)) <= MinDepartureRsi)
				return false;
			return true;
		}

		private bool PeakLive()
		{
			return !peakUsed && !double.IsNaN(peakAnchor);
		}

		private bool ValleyLive()
		{
			return !valleyUsed && !double.IsNaN(valleyAnchor);
		}

		/// <summary>
		/// Values rise with progress, and ActiveDir compares them directly to prefer the side
		/// further along.
		/// </summary>
		private enum Rung
		{
			Dormant = 0,
			Anchor  = 1,
			Coil    = 2,
			Lock    = 3
		}

		/// <summary>
		/// Dormant when the side is not live, Anchor before departure, Coil while fewer than
		/// MinBarsAfterAnchor RSI bars have passed since the anchor was set, and Lock when a touch
		/// can fire.
		/// </summary>
		private Rung RungFor(bool peak)
		{
			bool live = peak ? PeakLive() : ValleyLive();
			if (!live)
				return Rung.Dormant;
			bool departed = peak ? peakDeparted : valleyDeparted;
			if (!departed)
				return Rung.Anchor;
			int setup = peak ? peakAnchorSetRsiBar : valleyAnchorSetRsiBar;
			int bars = rsiIdx >= 0 ? CurrentBars[rsiIdx] - setup : 0;
			if (bars < MinBarsAfterAnchor)
				return Rung.Coil;
			return Rung.Lock;
		}

		/// <summary>
		/// Positive while RSI has not yet reached the trigger. A peak anchor of 70 with tolerance
		/// 1.5 and RSI at 60 gives 8.5; a NaN anchor gives NaN.
		/// </summary>
		private double DistanceFor(bool peak)
		{
			if (rsi == null || rsiIdx < 0 || CurrentBars[rsiIdx] < 1)
				return double.NaN;
			double now = RsiAgo(0);
			if (!peak)
				return now - (valleyAnchor + TouchTolerance);
			return (peakAnchor - TouchTolerance) - now;
		}

		/// <summary>
		/// Returns -1 for the peak (short) side and +1 for the valley (long) side. The higher rung
		/// wins; on equal rungs the smaller distance wins, and exact ties go short.
		/// </summary>
		private int ActiveDir()
		{
			Rung pr = RungFor(true);
			Rung vr = RungFor(false);
			if (pr == Rung.Dormant && vr == Rung.Dormant)
				return 0;
			if (vr == Rung.Dormant)
				return -1;
			if (pr == Rung.Dormant)
				return 1;
			if (pr != vr)
				return pr > vr ? -1 : 1;
			double dp = DistanceFor(true);
			double dv = DistanceFor(false);
			if (double.IsNaN(dp))
				return 1;
			if (double.IsNaN(dv))
				return -1;
			return dp <= dv ? -1 : 1;
		}

		private Rung ActiveRung()
		{
			int d = ActiveDir();
			if (d != 0)
				return RungFor(d < 0);
			return Rung.Dormant;
		}

		private double ActiveAnchor()
		{
			int d = ActiveDir();
			if (d == 0) return double.NaN;
			return d < 0 ? peakAnchor : valleyAnchor;
		}

		/// <summary>
		/// Depth of the active side's departure from its anchor, floored at 0.
		/// </summary>
		private double ActiveDepth()
		{
			int d = ActiveDir();
			if (d == 0) return 0;
			return d < 0
				? Math.Max(0.0, peakAnchor - peakLowestRsi)
				: Math.Max(0.0, valleyHighestRsi - valleyAnchor);
		}

		private double ActiveDistance()
		{
			int d = ActiveDir();
			if (d != 0)
				return DistanceFor(d < 0);
			return double.NaN;
		}

		private void ResetPeak()
		{
			peakAnchor = double.NaN;
			peakAnchorPrimaryBar = 0;
			peakAnchorSetRsiBar = 0;
			peakDeparted = false;
			peakUsed = false;
			// Starts at MaxValue, so the first Math.Min takes any reading.
			peakLowestRsi = double.MaxValue;
		}

		private void ResetValley()
		{
			valleyAnchor = double.NaN;
			valleyAnchorPrimaryBar = 0;
			valleyAnchorSetRsiBar = 0;
			valleyDeparted = false;
			valleyUsed = false;
			valleyHighestRsi = double.MinValue;
		}

		/// <summary>
		/// Converts 0-255 channel values to the 0-1 floats Color4 expects.
		/// </summary>
		private static SharpDX.Color4 C(int r, int g, int b, float a)
		{
			return new SharpDX.Color4(r / 255f, g / 255f, b / 255f, a);
		}

		private SharpDX.Color4 LongCol(float a) { return C(34, 211, 238, a); }
		private SharpDX.Color4 ShortCol(float a) { return C(255, 59, 92, a); }
		private SharpDX.Color4 HotCol(float a) { return C(255, 255, 255, a); }
		private SharpDX.Color4 InkCol(float a) { return C(6, 14, 22, a); }
		private SharpDX.Color4 DimCol(float a) { return C(128, 156, 178, a); }
		private SharpDX.Color4 PanelCol(float a) { return C(12, 22, 32, a); }
		private SharpDX.Color4 WaitCol(float a) { return C(245, 183, 0, a); }

		/// <summary>
		/// Every brush is registered for disposal at the end of OnRender, so it must only be called
		/// while rendering.
		/// </summary>
		private SharpDX.Direct2D1.Brush B(SharpDX.Color4 c)
		{
			var brush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, c);
			junk.Add(brush);
			return brush;
		}

		private void Fill(float x, float y, float w, float h, SharpDX.Color4 c)
		{
			if (w <= 0 || h <= 0)
				return;
			RenderTarget.FillRectangle(new SharpDX.RectangleF(x, y, w, h), B(c));
		}

		private void Seg(float x1, float y1, float x2, float y2, SharpDX.Color4 c, float thick)
		{
			RenderTarget.DrawLine(new SharpDX.Vector2(x1, y1), new SharpDX.Vector2(x2, y2), B(c), thick);
		}

		private void Diamond(float cx, float cy, float r, SharpDX.Color4 c, float thick)
		{
			Seg(cx, cy - r, cx + r, cy, c, thick);
			Seg(cx + r, cy, cx, cy + r, c, thick);
			Seg(cx, cy + r, cx - r, cy, c, thick);
			Seg(cx - r, cy, cx, cy - r, c, thick);
		}

		/// <summary>
		/// Builds a new stroke style on each call, which is also disposed at the end of the frame.
		/// </summary>
		private void Dash(float x1, float y1, float x2, float y2, SharpDX.Color4 c, float thick)
		{
			var style = new SharpDX.Direct2D1.StrokeStyle(RenderTarget.Factory,
				new SharpDX.Direct2D1.StrokeStyleProperties
				{
					DashStyle = SharpDX.Direct2D1.DashStyle.Dash,
					DashCap = SharpDX.Direct2D1.CapStyle.Flat
				});
			junk.Add(style);
			RenderTarget.DrawLine(new SharpDX.Vector2(x1, y1), new SharpDX.Vector2(x2, y2), B(c), thick, style);
		}

		/// <summary>
		/// The corner length is clamped to 40% of the width and height, then raised to at least 6,
		/// and that minimum wins. For example w 100, h 20 and k 12 give 8.
		/// </summary>
		private void Corners(float x, float y, float w, float h, SharpDX.Color4 c, float k)
		{
			if (k > w * 0.4f) k = w * 0.4f;
			if (k > h * 0.4f) k = h * 0.4f;
			if (k < 6) k = 6;
			Seg(x, y + k, x, y, c, 2.4f);
			Seg(x, y, x + k, y, c, 2.4f);
			Seg(x + w, y + k, x + w, y, c, 2.4f);
			Seg(x + w, y, x + w - k, y, c, 2.4f);
			Seg(x, y + h - k, x, y + h, c, 2.4f);
			Seg(x, y + h, x + k, y + h, c, 2.4f);
			Seg(x + w, y + h - k, x + w, y + h, c, 2.4f);
			Seg(x + w, y + h, x + w - k, y + h, c, 2.4f);
		}

		/// <summary>
		/// Align 0 is left, 1 centred and 2 right, using the measured layout width. The shadow is
		/// drawn 1.4 px down and right first. Returns the width, or 0 for empty text.
		/// </summary>
		private float Txt(string s, float x, float y, float size, SharpDX.Color4 c, int align, bool shadow)
		{
			if (string.IsNullOrEmpty(s))
				return 0;
			var tf = new SharpDX.DirectWrite.TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory,
				"Consolas", SharpDX.DirectWrite.FontWeight.Bold,
				SharpDX.DirectWrite.FontStyle.Normal, size);
			var tl = new SharpDX.DirectWrite.TextLayout(NinjaTrader.Core.Globals.DirectWriteFactory, s, tf, 900, size * 2.2f);
			float w = tl.Metrics.Width;
			float dx = align == 1 ? -w * 0.5f : (align == 2 ? -w : 0);
			if (shadow)
				RenderTarget.DrawTextLayout(new SharpDX.Vector2(x + dx + 1.4f, y + 1.4f), tl, B(InkCol(0.85f)), SharpDX.Direct2D1.DrawTextOptions.NoSnap);
			RenderTarget.DrawTextLayout(new SharpDX.Vector2(x + dx, y), tl, B(c), SharpDX.Direct2D1.DrawTextOptions.NoSnap);
			tl.Dispose();
			tf.Dispose();
			return w;
		}

		protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
			// The anti-alias mode is restored and the frame's disposables are released in finally,
			// even on the unlicensed early return or an exception.
			if (Bars == null || ChartBars == null || RenderTarget == null || ChartPanel == null)
				return;
			var oldMode = RenderTarget.AntialiasMode;
			RenderTarget.AntialiasMode = SharpDX.Direct2D1.AntialiasMode.PerPrimitive;
			try
			{
				if (!EnsureLicense())
				{
					RenderUnlicensed();
					return;
				}
				RenderArc(chartControl, chartScale);
			}
			catch (Exception ex)
			{
				Print("Taldeto Arc render: " + ex.Message);
			}
			finally
			{
				RenderTarget.AntialiasMode = oldMode;
				for (int i = 0; i < junk.Count; i++)
				{
					try { junk[i].Dispose(); } catch { }
				}
				junk.Clear();
			}
		}

		private void RenderUnlicensed()
		{
			if (ChartPanel == null || RenderTarget == null)
				return;
			float left = ChartPanel.X;
			float top = ChartPanel.Y;
			float w = ChartPanel.W;
			float h = ChartPanel.H;
			Fill(left, top, w, h, PanelCol(0.92f));
			float cx = left + w * 0.5f;
			float cy = top + h * 0.46f;
			// Text size is 13% of the smaller panel side, clamped to 22–48; a 600×200 panel gives
			// 26.
			float tsz = Math.Min(w, h) * 0.13f;
			if (tsz < 22) tsz = 22;
			if (tsz > 48) tsz = 48;
			Fill(left + w * 0.07f, cy - tsz * 0.85f, w * 0.86f, tsz * 2.15f, InkCol(0.42f));
			Txt("License not active", cx, cy - tsz * 0.55f, tsz, WaitCol(0.88f), 1, true);
			Txt("Activate in Tools  >  Taldeto License Manager", cx, cy + tsz * 0.72f,
				Math.Max(12f, tsz * 0.26f), DimCol(0.92f), 1, true);
		}

		private void RenderArc(ChartControl chartControl, ChartScale chartScale)
		{
			float left = ChartPanel.X;
			float top = ChartPanel.Y;
			float w = ChartPanel.W;
			float h = ChartPanel.H;

			Fill(left, top, w, h, PanelCol(0.92f));

			// The visible range is clamped to existing bars; an empty range shows only the waiting
			// label.
			int total = ChartBars.Bars != null ? ChartBars.Bars.Count : Bars.Count;
			int from = ChartBars.FromIndex;
			int to = ChartBars.ToIndex;
			if (from < 0) from = 0;
			if (to >= total) to = total - 1;
			if (to < from)
			{
				Txt("WATCHING", left + 10, top + 6, 13f, DimCol(0.9f), 0, true);
				return;
			}

			int dir;
			bool live;
			bool inTrade;
			double anchor;
			double fire;
			Rung rung;
			double dist;
			ReadSetup(out dir, out live, out inTrade, out anchor, out fire, out rung, out dist);

			SharpDX.Color4 hot = inTrade
				? (dir > 0 ? LongCol(1f) : ShortCol(1f))
				: (live ? (dir > 0 ? LongCol(1f) : ShortCol(1f)) : DimCol(1f));

			// The departure level for a short anchor of 70 with departure 5.5 is 64.5. It is drawn
			// only at the Anchor rung, before departure has happened.
			double departPlot = double.NaN;
			if (live)
				departPlot = dir < 0 ? anchor - MinDepartureRsi : anchor + MinDepartureRsi;

			float yA = float.NaN;
			float yF = float.NaN;
			if (live)
			{
				yA = ScaleY(chartScale, anchor);
				yF = ScaleY(chartScale, fire);

				bool locked = rung == Rung.Lock;
				// Shades the strip between anchor and trigger, at least 3 px tall so it stays
				// visible when the levels nearly coincide.
				float band = Math.Min(yF, yA);
				float span = Math.Abs(yF - yA);
				if (span < 3f) span = 3f;
				Fill(left, band, w, span, new SharpDX.Color4(hot.Red, hot.Green, hot.Blue, locked ? 0.1f : 0.06f));

				Fill(left, yF - 7, w, 14, new SharpDX.Color4(hot.Red, hot.Green, hot.Blue, locked ? 0.18f : 0.1f));
				Fill(left, yF - 1.6f, w, 3.2f, hot);
				Dash(left, yA, left + w, yA, new SharpDX.Color4(hot.Red, hot.Green, hot.Blue, locked ? 0.32f : 0.7f), 1.4f);
				Txt("ANCHOR", left + Math.Max(48f, w * 0.16f), yA < top + 16 ? yA + 3f : yA - 13f, 9f,
					new SharpDX.Color4(hot.Red, hot.Green, hot.Blue, locked ? 0.5f : 0.9f), 0, true);

				if (rung == Rung.Anchor)
				{
					float yDepart = ScaleY(chartScale, departPlot);
					Dash(left, yDepart, left + w, yDepart, new SharpDX.Color4(hot.Red, hot.Green, hot.Blue, 0.28f), 1.1f);
				}
			}

			pathX.Clear();
			pathY.Clear();
			pathV.Clear();
			pathBar.Clear();
			float bw = (float)chartControl.Properties.BarDistance;
			if (bw < 1f)
				bw = 1f;
			int curChartBar = total - 1;

			// Bars without an RSI value are skipped, so the curve joins across gaps.
			for (int i = from; i <= to; i++)
			{
				double v;
				if (!TryRsi(i, out v))
					continue;
				pathX.Add(chartControl.GetXByBarIndex(ChartBars, i));
				pathY.Add(ScaleY(chartScale, v));
				pathV.Add(v);
				pathBar.Add(i);
			}
			int n = pathX.Count;

			SharpDX.Color4 arcLine = live || inTrade ? hot : C(26, 178, 214, 1f);
			SharpDX.Color4 arcCore = Mix(arcLine, HotCol(1f), 0.55f);
			// Each segment is drawn three times, wide and faint, then medium, then thin, for a
			// glow effect.
			for (int i = 1; i < n; i++)
			{
				Seg(pathX[i - 1], pathY[i - 1], pathX[i], pathY[i], new SharpDX.Color4(arcLine.Red, arcLine.Green, arcLine.Blue, 0.16f), 7.5f);
				Seg(pathX[i - 1], pathY[i - 1], pathX[i], pathY[i], new SharpDX.Color4(arcLine.Red, arcLine.Green, arcLine.Blue, 0.88f), 2.4f);
				Seg(pathX[i - 1], pathY[i - 1], pathX[i], pathY[i], new SharpDX.Color4(arcCore.Red, arcCore.Green, arcCore.Blue, 0.95f), 1.05f);
			}

			if (live && !inTrade && !float.IsNaN(yF) && n > 2)
			{
				// Shades the last 12 points toward the trigger, with alpha rising linearly from
				// 0.03 on the oldest to 0.16 on the newest.
				int start = n - 12;
				if (start < 0) start = 0;
				for (int i = start; i < n; i++)
				{
					float u = (float)(i - start) / Math.Max(1, n - 1 - start);
					float a = 0.03f + 0.13f * u;
					float barTop = Math.Min(pathY[i], yF);
					float height = Math.Abs(pathY[i] - yF);
					if (height < 2f) height = 2f;
					float bandW = Math.Max(3f, bw * 0.55f);
					Fill(pathX[i] - bandW * 0.5f, barTop, bandW, height, new SharpDX.Color4(arcLine.Red, arcLine.Green, arcLine.Blue, a));
				}
			}

			float markerR = Math.Max(5.5f, Math.Min(9.5f, bw * 0.42f));
			for (int i = 0; i < n; i++)
			{
				bool turnPt = false;
				if (i > 0 && i < n - 1)
				{
					// A point counts as a turning point when it is at or above the previous value
					// and strictly above the next (or the reverse), so a flat top marks only its
					// last point. The first and last points are never marked.
					bool topPt = pathV[i] >= pathV[i - 1] && pathV[i] > pathV[i + 1];
					bool bottomPt = pathV[i] <= pathV[i - 1] && pathV[i] < pathV[i + 1];
					turnPt = topPt || bottomPt;
				}
				if (turnPt)
				{
					RenderTarget.FillEllipse(new SharpDX.Direct2D1.Ellipse(new SharpDX.Vector2(pathX[i], pathY[i]), markerR, markerR * 0.82f), B(arcLine));
					RenderTarget.DrawEllipse(new SharpDX.Direct2D1.Ellipse(new SharpDX.Vector2(pathX[i], pathY[i]), markerR, markerR * 0.82f), B(HotCol(0.9f)), 1.3f);
					RenderTarget.FillEllipse(new SharpDX.Direct2D1.Ellipse(new SharpDX.Vector2(pathX[i] - markerR * 0.22f, pathY[i] - markerR * 0.26f), markerR * 0.28f, markerR * 0.2f), B(C(255, 255, 255, 0.28f)));
				}
			}

			float nowX = float.NaN;
			float nowY = float.NaN;
			// The current chart bar is found only if it is visible and has an RSI value; otherwise
			// no "now" marker is drawn.
			for (int i = 0; i < n; i++)
			{
				if (pathBar[i] == curChartBar)
				{
					nowX = pathX[i];
					nowY = pathY[i];
					break;
				}
			}

			// Hits are matched by chart bar index, so only visible bars that have RSI show their
			// diamonds.
			for (int i = 0; i < n; i++)
			{
				bool hit = false;
				SharpDX.Color4 hitCol = arcLine;
				for (int j = 0; j < hitBars.Count; j++)
				{
					if (hitBars[j] == pathBar[i])
					{
						hitCol = hitDirs[j] > 0 ? LongCol(1f) : ShortCol(1f);
						hit = true;
						break;
					}
				}
				if (hit)
				{
					Diamond(pathX[i], pathY[i], 9f, hitCol, 2f);
					RenderTarget.FillEllipse(new SharpDX.Direct2D1.Ellipse(new SharpDX.Vector2(pathX[i], pathY[i]), 3.4f, 3.4f), B(hitCol));
					RenderTarget.FillEllipse(new SharpDX.Direct2D1.Ellipse(new SharpDX.Vector2(pathX[i], pathY[i]), 1.5f, 1.5f), B(HotCol(1f)));
				}
			}

			if (live && !inTrade && !float.IsNaN(nowX) && !float.IsNaN(nowY))
			{
				Diamond(nowX, nowY, 11f, hot, 1.8f);
				Diamond(nowX, nowY, 6.5f, HotCol(0.95f), 1.2f);
				RenderTarget.FillEllipse(new SharpDX.Direct2D1.Ellipse(new SharpDX.Vector2(nowX, nowY), 2.4f, 2.4f), B(HotCol(1f)));
				// At the Lock rung a dashed vertical runs from the current point to the trigger,
				// showing the remaining distance.
				if (!float.IsNaN(yF) && rung == Rung.Lock)
					Dash(nowX, nowY, nowX, yF, hot, 1.3f);
			}

			if (live && !inTrade && !float.IsNaN(yF))
				Txt(dir > 0 ? "ENTER  LONG" : "ENTER  SHORT", left + w - 8, yF - 16f, 13f, hot, 2, true);
		}

		/// <summary>
		/// When the chart carries RSI, the chart bar index is the RSI bar index; otherwise the
		/// chart bar's time is mapped to the RSI series, and any lookup error means no value.
		/// </summary>
		private bool TryRsi(int chartAbs, out double v)
		{
			v = 0;
			if (rsiIdx == 0)
			{
				if (chartAbs < 0 || chartAbs >= rsiHist.Count)
					return false;
				v = rsiHist[chartAbs];
				return !double.IsNaN(v);
			}
			try
			{
				if (BarsArray == null || BarsArray.Length <= rsiIdx || BarsArray[0] == null)
					return false;
				System.DateTime t = BarsArray[0].GetTime(chartAbs);
				int abs = BarsArray[rsiIdx].GetBar(t);
				v = RsiAbs(abs);
			}
			catch
			{
				return false;
			}
			return !double.IsNaN(v);
		}

		private float TimeX(ChartControl chartControl, DateTime t)
		{
			int idx;
			try
			{
				idx = Bars.GetBar(t);
			}
			catch
			{
				return float.NaN;
			}
			if (idx < 0)
				return float.NaN;
			int ago = Bars.Count - 1 - idx;
			if (ago < 0) ago = 0;
			if (ago > Bars.Count - 1) ago = Bars.Count - 1;
			return chartControl.GetXByBarIndex(ChartBars, ago);
		}

		/// <summary>
		/// Linear blend of each channel, alpha included; t 0.55 moves 55% of the way from a to b.
		/// </summary>
		private static SharpDX.Color4 Mix(SharpDX.Color4 a, SharpDX.Color4 b, float t)
		{
			return new SharpDX.Color4(
				a.Red + (b.Red - a.Red) * t,
				a.Green + (b.Green - a.Green) * t,
				a.Blue + (b.Blue - a.Blue) * t,
				a.Alpha + (b.Alpha - a.Alpha) * t);
		}
	}
}
