/*
 * Turns a strategy's RSI-return entries into a chart overlay. On each pivot-series bar it looks
 * for closing-price swing peaks and valleys and stores the RSI reading at each one as an anchor.
 * On each RSI-series bar it tracks how far RSI has moved away from that anchor and fires a strike
 * when RSI crosses back into the touch band. A fire opens a virtual bracketed position, which
 * later chart bars close at the stop, the target or just before session end; the fire is also
 * published through TaldetoRecallStrikeFeed. TaldetoRecallChargeFeed gets the live setup state on
 * every chart bar and every render. Per-bar state is kept in private Series objects so OnRender
 * can shade history and draw the pad, beams, gates, the RSI strip and the HUD.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.Indicators.Taldeto;
using Taldeto.Licensing;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

// =============================================================================
// TALDETO STRIKE - RECALL
// - An indicator, not a strategy. It places no orders; the position it tracks
//   is virtual. It redraws TaldetoRecall's NQ-PF entries on the chart.
// - 5 second RSI is a second series on the same instrument.
// - Pivot detection and mark management are bar events.
// =============================================================================
namespace NinjaTrader.NinjaScript.Indicators.Taldeto
{
	/// <summary>
	/// Runs with Calculate.OnBarClose, so every step below sees closed bars only, and each series
	/// calls OnBarUpdate separately.
	/// </summary>
	public class TaldetoRecallStrike : Indicator
	{
		// --- TaldetoRecall NQ-PF template: fixed values, not a tradeable lever ---
		private const int	ExitOnSessionCloseSeconds   = 30;
		/// <summary>
		/// Minimum number of pivot-series bars before anchors or fires are considered;
		/// HasEnoughData takes the larger of this and the pivot window.
		/// </summary>
		private const int	StrategyBarsRequiredToTrade = 100;
		/// <summary>
		/// RSI reading stored per chart bar, or NaN when the RSI series has no bar yet; TryCoil
		/// reads it to place strike dots on the tension strip.
		/// </summary>
		private NinjaTrader.NinjaScript.Series<double> coilSeries;

		/// <summary>
		/// SetupCode stored per chart bar: ±2 when locked, ±1 when coiling, 0 otherwise, with the
		/// sign giving the side. LockAt reads it back for the line shading, the wash and the
		/// bricks.
		/// </summary>
		private NinjaTrader.NinjaScript.Series<double> lockSeries;
		/// <summary>
		/// Set at the start of every OnRender, so drawing helpers called later in the same render
		/// share one verdict.
		/// </summary>
		private bool fastChart;
		/// <summary>
		/// Refreshed by every EnsureLicense call, which runs on every bar update and every render.
		/// </summary>
		private bool licenseOk;
		private const string LicenseProduct = "taldeto-strike-recall";
		/// <summary>
		/// One fired entry kept only for drawing. The list is capped at MaxStrikeMarks, and the
		/// oldest mark is dropped first.
		/// </summary>
		private sealed class StrikeMark
		{
			public int    Bar;      // chart bar index of the fire
			public double Px;       // fire Close = the fill reference
			/// <summary>
			/// Close of the swing bar whose anchor fired: valleyPrice for a long, peakPrice for a
			/// short. RenderStrikes draws a level line from it.
			/// </summary>
			public double Edge;
			public int    Dir;      // 1 long, -1 short
			/// <summary>
			/// padCharge at the moment of the fire, raised to at least 1. Beams are drawn at full
			/// strength only when it has reached ChargeMax, and at 0.72 otherwise.
			/// </summary>
			public int    Power;
			public bool   Blocked;  // marked, but the exhaustion rail blocks it
			public double Exhaustion; // signed reading the fire was taken in
			public double Depth;    // anchor distance at the fire
			public int    Pips;     // charge of that depth, kept so the mark prices itself without asking
		}

		/// <summary>
		/// ActiveDir compares these values numerically, so the order Dormant &lt; Anchor &lt; Coil
		/// &lt; Lock carries meaning and the integer values are also published on the charge feed.
		/// </summary>
		private enum Rung
		{
			Dormant = 0,
			Anchor  = 1,
			Coil    = 2,
			Lock    = 3
		}

		/// <summary>
		/// Layout of the tension strip from the latest RenderCoil. CoilY and RenderFieldGate read
		/// it, so RenderCoil must set it before calling either of them.
		/// </summary>
		private float coilTop;
		private float coilH;
		private double coilLo;
		private double coilHi;

		/// <summary>
		/// EMA of chart closes behind the pressure dots; it is seeded with the first close rather
		/// than with an average.
		/// </summary>
		private double pressEma;
		private bool   pressSeeded;
		/// <summary>
		/// State of a second RSI-style oscillator built on chart-series closes. It is only
		/// published and used to flag marks, never to gate entries.
		/// </summary>
		private double exhaustAvgUp;
		private double exhaustAvgDn;
		private double exhaustSeedUp;
		private double exhaustSeedDn;
		private int    exhaustBars;
		private bool   exhaustReady;
		private double exhaustVal;
		private bool   exhaustSmoothSeeded;
		private NinjaTrader.NinjaScript.Series<double> exhaustSeries;
		private NinjaTrader.NinjaScript.Series<double> pressSeries;

		/// <summary>
		/// Platform RSI on the RSI series. It is used for drawing the strip and as a readiness
		/// flag; the entry logic reads rsiHist, which rsiCalc fills.
		/// </summary>
		private RSI            rsi;
		private TaldetoRecallRsi rsiCalc;
		private ATR            atr;
		/// <summary>
		/// Bars-array indexes of the series used for pivots and for RSI, chosen in
		/// BindRecallSeries. They can point at the same series when no second series was added.
		/// </summary>
		private int primaryIdx;
		private int rsiIdx;
		/// <summary>
		/// True when the chart itself already runs at the RSI seconds; it swaps the roles of the
		/// two series in BindRecallSeries.
		/// </summary>
		private bool chartIsRsiSeries;

		/// <summary>
		/// State of the short setup: the anchor's pivot bar on the pivot series, and the RSI bar at
		/// which it was set, which counts MinBarsAfterAnchor.
		/// </summary>
		private int    peakAnchorPrimaryBar;
		private int    peakAnchorSetRsiBar;
		private bool   peakDeparted;
		private bool   peakUsed;
		/// <summary>
		/// Lowest RSI seen since the peak anchor was set. It starts at the anchor value, so the
		/// depth starts at zero.
		/// </summary>
		private double peakLowestRsi;
		private double peakPrice;
		private double peakSwing;
		private int    peakChartBar;

		/// <summary>
		/// Mirror of the peak state for the long setup, with the highest RSI tracked instead of the
		/// lowest.
		/// </summary>
		private int    valleyAnchorPrimaryBar;
		private int    valleyAnchorSetRsiBar;
		private bool   valleyDeparted;
		private bool   valleyUsed;
		private double valleyHighestRsi;
		private double valleyPrice;
		private double valleySwing;
		private int    valleyChartBar;

		// --- virtual position ---
		private int      vpDir;
		private double   vpEntry;
		private double   vpStop;
		private double   vpTarget;
		private DateTime vpEntryTime;
		private SessionIterator sessionIt;
		private int vpWins;
		private int vpLosses;

		/// <summary>
		/// Direction of the last fire, used to choose the bar colour when the chart series passes
		/// pendingPaintBar.
		/// </summary>
		private int  pendingPaintDir;
		/// <summary>
		/// Side of the current pad, or 0 when there is none. Only SnapPadFromAnchors writes it.
		/// </summary>
		private int  bias;
		/// <summary>
		/// Counts SnapPadFromAnchors calls since the current anchor departed, capped at ChargeMax.
		/// It resets when the anchor changes or on a fire.
		/// </summary>
		private int  chargeBars;
		private bool printedReady;

		// --- pad ---
		private bool   padLive;
		private double padTop;
		private double padBtm;
		private double padEdge;
		private int    padLeftBar;
		private bool   padIsBull;
		private bool   padCoiled;
		private bool   padNear;
		private int    padCharge;
		private double lastPx;

		/// <summary>
		/// Static, so the sequence numbers on published snaps count across every instance in the
		/// process; FireStrike increments it with Interlocked.
		/// </summary>
		private static int strikeSeq;

		private readonly List<StrikeMark> strikes = new List<StrikeMark>();
		/// <summary>
		/// One entry per chart bar, +1 when the close is at or above pressEma and -1 otherwise. It
		/// is capped at 1000 entries, and Pressure averages the newest ones.
		/// </summary>
		private readonly List<int> dots = new List<int>();
		/// <summary>
		/// Outcome of each closed virtual trade, +1 or -1, keeping the last 40.
		/// </summary>
		private readonly List<int> tape = new List<int>();
		private string licenseMsg = "unlicensed";
		/// <summary>
		/// RSI values from rsiCalc, indexed by absolute RSI-bar number. Gaps are padded with NaN so
		/// the index always equals the bar number.
		/// </summary>
		private readonly List<double> rsiHist = new List<double>();
		private double peakAnchor = double.NaN;
		private double valleyAnchor = double.NaN;
		/// <summary>
		/// RSI bar of the last fire, or -1 before any fire; the cooldown and the reload countdown
		/// are measured from it.
		/// </summary>
		private int lastEntryRsiBar = -1;
		private int lastSignalRsiBar = -1;
		private int vpEntryChartBar = -1;
		private DateTime curSessionEnd = DateTime.MinValue;
		/// <summary>
		/// Chart bar index to recolour at the next chart-series update, or -1 for none.
		/// </summary>
		private int pendingPaintBar = -1;
		/// <summary>
		/// Identifies the anchor the pad is built from ("V" or "P" plus its pivot bar), so
		/// chargeBars restarts when a new anchor takes over.
		/// </summary>
		private string lastCoilTag = string.Empty;
		/// <summary>
		/// Brushes created during one OnRender. The finally block of OnRender disposes them all and
		/// clears the list.
		/// </summary>
		private readonly List<IDisposable> junk = new List<IDisposable>();

		// ---------------------------------------------------------------------
		// Colours
		// ---------------------------------------------------------------------
		private static Color4 Rgb(int r, int g, int b, float alpha)
		{
			return new Color4(r / 255f, g / 255f, b / 255f, alpha);
		}

		private Color4 LongCol(float alpha)  { return Rgb(34, 211, 238, alpha); }
		private Color4 ShortCol(float alpha) { return Rgb(255, 59, 92, alpha); }
		private Color4 WaitCol(float alpha)  { return Rgb(245, 183, 0, alpha); }
		private Color4 HotCol(float alpha)   { return Rgb(255, 255, 255, alpha); }
		private Color4 InkCol(float alpha)   { return Rgb(6, 14, 22, alpha); }
		private Color4 PanelCol(float alpha) { return Rgb(16, 27, 38, alpha); }
		private Color4 DimCol(float alpha)   { return Rgb(128, 156, 178, alpha); }

		/// <summary>
		/// Amber while the pad is neither coiled nor near; once either holds, the side colour is
		/// used.
		/// </summary>
		private Color4 PadCol(float alpha)
		{
			if (!padCoiled && !padNear)
				return WaitCol(alpha);
			return padIsBull ? LongCol(alpha) : ShortCol(alpha);
		}

		// ---------------------------------------------------------------------
		// Lifecycle
		// ---------------------------------------------------------------------
		protected override void OnStateChange()
		{
			// SetDefaults only fills inputs; all runtime state is reset in Configure and
			// DataLoaded.
			if (State == State.SetDefaults)
			{
				Name        = "Taldeto Strike - Recall";
				Description = "Taldeto Strike - Recall: TaldetoRecall NQ-PF RSI-return entries in Strike clothing. Chart series primary + 5-second RSI, same wiring as the strategy. Overlay only — it places no orders.";
				Calculate                = Calculate.OnBarClose;
				IsOverlay                = true;
				DisplayInDataBox         = false;
				DrawOnPricePanel         = true;
				PaintPriceMarkers        = false;
				IsAutoScale              = false;
				IsSuspendedWhileInactive = false;
				MaximumBarsLookBack      = MaximumBarsLookBack.Infinite;

				RsiSeriesSeconds        = 5;
				RsiLength               = 14;
				RsiSmoothLength         = 1;
				PivotLookbackBars       = 45;
				MinSwingTicks           = 12;
				TouchTolerance          = 1.5;
				MinDepartureRsi         = 5.5;
				MinBarsAfterAnchor      = 7;
				AnchorMaxAgePrimaryBars = 1800;
				CooldownSeconds         = 60;
				StopLossDollars         = 225;
				TakeProfitDollars       = 200;
				OrderQuantity           = 1;

				EnableScheduleFilter     = false;
				BlockWeekendTrades       = true;
				UseEasternTimeForSession = true;
				Window1StartHour         = 4;
				Window1DurationHours     = 8;
				Window2StartHour         = 18;
				Window2DurationHours     = 8;

				PadWidth       = 16;
				ChargeMax      = 6;
				ApproachTicks  = 48;
				PadOpacity     = 32;
				ShowHud        = true;
				PriceStyle     = TaldetoPriceStyle.Off;
				MaxStrikeMarks = 24;

				PressureBars  = 20;
				PressureSpeed = 8;

				ShowCoil   = false;
				CoilHeight = 130;

				AtrPeriod        = 14;
				ExhaustionPeriod = 14;
				ExhaustionSmooth = 3;
				ExhaustionRail   = 40;
			}
			else if (State == State.Configure)
			{
				// Configure can run again when the indicator is reloaded, so every piece of setup,
				// pad and exhaustion state is cleared here before the series are wired.
				strikes.Clear();
				ResetPeakAnchor();
				ResetValleyAnchor();
				lastEntryRsiBar = -1;
				ResetVirtualPosition();
				lastSignalRsiBar = -1;
				pendingPaintBar  = -1;
				pendingPaintDir  = 0;
				bias             = 0;
				lastCoilTag      = string.Empty;
				chargeBars       = 0;
				printedReady     = false;
				padLive          = false;
				dots.Clear();
				pressEma            = 0;
				pressSeeded         = false;
				exhaustAvgUp        = 0;
				exhaustAvgDn        = 0;
				exhaustSeedUp       = 0;
				exhaustSeedDn       = 0;
				exhaustBars         = 0;
				exhaustReady        = false;
				exhaustVal          = 50;
				exhaustSmoothSeeded = false;
				// AddDataSeries is only allowed in State.Configure, so the RSI or pivot series
				// must be added here and not in DataLoaded.
				WireRecallSeries();
			}
			else if (State == State.DataLoaded)
			{
				// Needs BarsArray, which is filled only after data loads, so the series roles can
				// be fixed only in this state.
				BindRecallSeries();
				rsiHist.Clear();
				// rsiCalc feeds the signal logic through rsiHist. The platform RSI below feeds the
				// strip. Both use a length of at least 1.
				rsiCalc = new TaldetoRecallRsi(Math.Max(1, RsiLength));
				rsi    = RSI(Closes[rsiIdx], RsiLength, Math.Max(1, RsiSmoothLength));
				atr    = ATR(Closes[rsiIdx], Math.Max(1, AtrPeriod));
				ResetVirtualPosition();
				// Gives UpdateVirtualPosition the session end times it uses to flatten before the
				// close.
				sessionIt     = new SessionIterator(Bars);
				curSessionEnd = DateTime.MinValue;
				// Per-bar series are created here, after the data has loaded, and they hold one
				// value per bar of the primary series.
				exhaustSeries = new NinjaTrader.NinjaScript.Series<double>(this, MaximumBarsLookBack.Infinite);
				pressSeries   = new NinjaTrader.NinjaScript.Series<double>(this, MaximumBarsLookBack.Infinite);
				coilSeries    = new NinjaTrader.NinjaScript.Series<double>(this, MaximumBarsLookBack.Infinite);
				lockSeries    = new NinjaTrader.NinjaScript.Series<double>(this, MaximumBarsLookBack.Infinite);
				RemoveDrawObjects();
				SetZOrder(10000);
				EnsureLicense();
			}
			else if (State == State.Historical)
			{
				SetZOrder(10000);
			}
			else if (State == State.Realtime && !printedReady)
			{
				// Guarded by printedReady so the status line is printed once, even if Realtime is
				// entered again.
				printedReady = true;
				string chartDesc = SeriesDesc(0);
				string rsiDesc   = SeriesDesc(rsiIdx);
				Print("Taldeto Strike - Recall online  chart[0]=" + chartDesc
					+ "  rsi[" + rsiIdx + "]=" + rsiDesc
					+ "  pivot[" + primaryIdx + "]=" + SeriesDesc(primaryIdx)
					+ "  rsiNow=" + RsiAgo(0).ToString("0.00")
					+ "  peak=" + (double.IsNaN(peakAnchor) ? "-" : peakAnchor.ToString("0.00")));
			}
		}

		protected override void OnBarUpdate()
		{
			// An unlicensed state skips every update, so no anchors, signals or feed values change
			// until the license check passes.
			if (!EnsureLicense())
				return;

			try
			{
				// Runs before the data check so that rsiHist is filled during warm-up; RsiAgo and
				// the pivot RSI lookup need an unbroken history.
				if (BarsInProgress == rsiIdx)
					StepOwnRsi();

				// Index 0 is the chart series whatever role it plays, so price marks, the per-bar
				// series and the virtual position always follow the chart's bars.
				if (BarsInProgress == 0)
				{
					UpdateChartSeries();
					UpdateVirtualPosition();
				}

				if (!HasEnoughData())
					return;

				// On a pivot-series bar: find new swings, expire anchors past their age, then
				// rebuild the pad from what is left.
				if (BarsInProgress == primaryIdx)
				{
					UpdatePricePivotAnchors();
					ExpireStaleAnchorsPrimary();
					SnapPadFromAnchors();
				}

				// On an RSI-series bar, departure is recorded before the cross is tested, so a
				// departure reached on this very bar already counts toward the signal.
				if (BarsInProgress == rsiIdx)
				{
					UpdateDepartureState();
					TryFireStrikeOnRsiBarClose();
					SnapPadFromAnchors();
				}
			}
			catch (Exception ex)
			{
				Print("Taldeto Strike - Recall error bar " + CurrentBar + ": " + ex.Message);
			}
		}

		/// <summary>
		/// Advances everything that is kept per chart bar, then republishes the charge state and
		/// refreshes the pad.
		/// </summary>
		private void UpdateChartSeries()
		{
			lastPx = Close[0];

			if (!pressSeeded)
			{
				pressEma    = Close[0];
				pressSeeded = true;
			}
			else
			{
				// Standard EMA weight; with PressureSpeed 8 the weight is 2/9, about 0.22, so each
				// close moves the EMA 22% of the way toward itself.
				double alpha = 2.0 / (PressureSpeed + 1);
				pressEma += alpha * (Close[0] - pressEma);
			}

			dots.Add(Close[0] >= pressEma ? 1 : -1);
			if (dots.Count > 1000)
				dots.RemoveAt(0);

			UpdateExhaustion();

			if (exhaustSeries != null)
				exhaustSeries[0] = ExhaustionSigned();
			if (pressSeries != null)
				pressSeries[0] = Pressure();
			if (coilSeries != null)
				coilSeries[0] = rsi != null && rsiIdx >= 0 && CurrentBars[rsiIdx] >= 0 ? RsiAgo(0) : double.NaN;
			if (lockSeries != null)
				lockSeries[0] = SetupCode();

			PublishCharge();

			// FireStrike records the chart bar index at the fire, which the chart series has
			// already processed, so the colour is applied one bar back on the next chart bar.
			if (pendingPaintBar == CurrentBar - 1)
			{
				BarBrushes[1]           = pendingPaintDir > 0 ? System.Windows.Media.Brushes.Aqua : System.Windows.Media.Brushes.OrangeRed;
				CandleOutlineBrushes[1] = System.Windows.Media.Brushes.White;
			}

			SnapPadFromAnchors();
		}

		/// <summary>
		/// Returns "missing" for an index outside the array or a series without a period, so the
		/// startup print never throws.
		/// </summary>
		private string SeriesDesc(int idx)
		{
			if (idx < 0 || idx >= BarsArray.Length || BarsArray[idx] == null || BarsArray[idx].BarsPeriod == null)
				return "missing";
			NinjaTrader.Data.BarsPeriod period = BarsArray[idx].BarsPeriod;
			return period.BarsPeriodType.ToString() + "/" + period.Value;
		}

		// ---------------------------------------------------------------------
		// Series wiring
		// ---------------------------------------------------------------------
		private void WireRecallSeries()
		{
			chartIsRsiSeries = BarsPeriod != null
				&& BarsPeriod.BarsPeriodType == BarsPeriodType.Second
				&& BarsPeriod.Value == Math.Max(1, RsiSeriesSeconds);

			if (chartIsRsiSeries)
			{
				AddDataSeries(BarsPeriodType.Second, 1);
				return;
			}

			if (RsiSeriesSeconds != BarsPeriod.Value || BarsPeriod.BarsPeriodType != BarsPeriodType.Second)
				AddDataSeries(BarsPeriodType.Second, Math.Max(1, RsiSeriesSeconds));
		}

		/// <summary>
		/// With chartIsRsiSeries, the chart is the RSI series and the added 1-second series finds pivots.
		/// Otherwise the chart finds pivots and index 1 is the RSI series, or index 0 when nothing
		/// was added.
		/// </summary>
		private void BindRecallSeries()
		{
			if (chartIsRsiSeries && BarsArray.Length > 1)
			{
				rsiIdx     = 0;
				primaryIdx = 1;
				return;
			}
			primaryIdx = 0;
			rsiIdx     = BarsArray.Length > 1 ? 1 : 0;
		}

		/// <summary>
		/// Example: with PivotLookbackBars 45 the pivot window needs 95 bars, so max(100, 95) = 100
		/// pivot bars; with RsiLength 14 it also needs 19 RSI bars.
		/// </summary>
		private bool HasEnoughData()
		{
			if (rsi == null || BarsArray.Length == 0 || primaryIdx < 0 || rsiIdx < 0)
				return false;
			int pivotNeed = PivotLookbackBars * 2 + 5;
			int rsiNeed   = RsiLength + 5;
			return CurrentBars[primaryIdx] >= Math.Max(StrategyBarsRequiredToTrade, pivotNeed)
				&& CurrentBars[rsiIdx] >= rsiNeed;
		}

		/// <summary>
		/// Example: 12 ticks at a tick size of 0.25 means a swing must be at least 3 points. A
		/// non-positive input falls back to 12 ticks.
		/// </summary>
		private double EffectiveMinSwing()
		{
			if (MinSwingTicks > 0 && TickSize > 0)
				return MinSwingTicks * TickSize;
			return TickSize * 12;
		}

		// ---------------------------------------------------------------------
		// Anchors
		// ---------------------------------------------------------------------
		private void UpdatePricePivotAnchors()
		{
			if (vpDir != 0)
				return;

			int series   = primaryIdx;
			int lookback = PivotLookbackBars;
			if (CurrentBars[series] < lookback * 2)
				return;

			double minSwing   = EffectiveMinSwing();
			// The candidate pivot is the close exactly PivotLookbackBars ago, so a swing is
			// confirmed only after that many later bars have closed.
			int    center     = lookback;
			double pivotClose = Closes[series][center];
			bool   isPeak     = true;
			bool   isValley   = true;

			// Ties are allowed on the older side and strict on the newer side. An equal close
			// lookback bars earlier still allows a peak, but an equal close after the pivot rules
			// it out, so a flat top is anchored at its last bar.
			for (int i = 1; i <= lookback; i++)
			{
				if (Closes[series][center + i] > pivotClose)
					isPeak = false;
				if (Closes[series][center + i] < pivotClose)
					isValley = false;
				if (Closes[series][center - i] >= pivotClose)
					isPeak = false;
				if (Closes[series][center - i] <= pivotClose)
					isValley = false;
			}

			// The swing size is measured against the two end closes of the window, not the
			// window's extreme. Example: pivot 100, ends 97 and 98.5, gives a drop of 3.
			double leftClose  = Closes[series][center * 2];
			double rightClose = Closes[series][0];
			double peakDrop   = pivotClose - Math.Min(leftClose, rightClose);
			double valleyRise = Math.Max(leftClose, rightClose) - pivotClose;

			// RSI at the pivot's time on the RSI series. If no RSI value has been recorded there,
			// neither anchor is set.
			double rsiAtPivot = GetRsiAtPrimaryBarsAgo(center);
			if (double.IsNaN(rsiAtPivot))
				return;

			int pivotBar = CurrentBars[series] - center;
			int rsiBar   = CurrentBars[rsiIdx];
			int chartBar = CurrentBars[0];
			// Maps the pivot's time to a chart bar for drawing. If the lookup throws or falls
			// outside the chart, the current chart bar is used.
			try
			{
				DateTime pivotTime = Times[series][center];
				int bar = BarsArray[0].GetBar(pivotTime);
				if (bar >= 0 && bar <= CurrentBars[0])
					chartBar = bar;
			}
			catch
			{
			}

			if (isPeak && peakDrop >= minSwing)
				TrySetPeakAnchor(rsiAtPivot, pivotBar, rsiBar, pivotClose, peakDrop, chartBar);
			if (isValley && valleyRise >= minSwing)
				TrySetValleyAnchor(rsiAtPivot, pivotBar, rsiBar, pivotClose, valleyRise, chartBar);
		}

		/// <summary>
		/// A new anchor always restarts its setup: departure and used are cleared, the extreme
		/// starts at the anchor's RSI, and the swing height is floored at 8 ticks.
		/// </summary>
		private bool TrySetPeakAnchor(double rsiAnchor, int pivotPrimaryBar, int rsiBar, double price, double swing, int chartBar)
		{
			if (!IsPeakAnchorReplaceable(pivotPrimaryBar))
				return false;
			peakAnchor           = rsiAnchor;
			peakAnchorPrimaryBar = pivotPrimaryBar;
			peakAnchorSetRsiBar  = rsiBar;
			peakDeparted         = false;
			peakUsed             = false;
			peakLowestRsi        = rsiAnchor;
			peakPrice            = price;
			peakSwing            = Math.Max(swing, TickSize * 8);
			peakChartBar         = chartBar;
			return true;
		}

		private bool TrySetValleyAnchor(double rsiAnchor, int pivotPrimaryBar, int rsiBar, double price, double swing, int chartBar)
		{
			if (!IsValleyAnchorReplaceable(pivotPrimaryBar))
				return false;
			valleyAnchor           = rsiAnchor;
			valleyAnchorPrimaryBar = pivotPrimaryBar;
			valleyAnchorSetRsiBar  = rsiBar;
			valleyDeparted         = false;
			valleyUsed             = false;
			valleyHighestRsi       = rsiAnchor;
			valleyPrice            = price;
			valleySwing            = Math.Max(swing, TickSize * 8);
			valleyChartBar         = chartBar;
			return true;
		}

		/// <summary>
		/// Decides whether a newly found peak may overwrite the live one. A missing or used anchor
		/// is replaced, the same pivot found again is kept, and an anchor past its age is replaced.
		/// A departed anchor whose RSI is within MinDepartureRsi of the touch line is kept.
		/// Example: anchor 70, tolerance 1.5, RSI 64 gives 70 − 1.5 − 64 = 4.5 ≤ 5.5, so the setup
		/// close to firing survives.
		/// </summary>
		private bool IsPeakAnchorReplaceable(int pivotPrimaryBar)
		{
			if (double.IsNaN(peakAnchor) || peakUsed)
				return true;
			if (pivotPrimaryBar == peakAnchorPrimaryBar)
				return false;
			if (CurrentBars[primaryIdx] - peakAnchorPrimaryBar > AnchorMaxAgePrimaryBars)
				return true;
			if (peakDeparted && rsi != null && CurrentBars[rsiIdx] >= 1
				&& peakAnchor - TouchTolerance - RsiAgo(0) <= MinDepartureRsi)
				return false;
			return true;
		}

		/// <summary>
		/// Mirror of the peak rule. Example: anchor 30, tolerance 1.5, RSI 36 gives 36 − 31.5 = 4.5
		/// ≤ 5.5, so the departed valley is kept.
		/// </summary>
		private bool IsValleyAnchorReplaceable(int pivotPrimaryBar)
		{
			if (double.IsNaN(valleyAnchor) || valleyUsed)
				return true;
			if (pivotPrimaryBar == valleyAnchorPrimaryBar)
				return false;
			if (CurrentBars[primaryIdx] - valleyAnchorPrimaryBar > AnchorMaxAgePrimaryBars)
				return true;
			if (valleyDeparted && rsi != null && CurrentBars[rsiIdx] >= 1
				&& RsiAgo(0) - (valleyAnchor + TouchTolerance) <= MinDepartureRsi)
				return false;
			return true;
		}

		/// <summary>
		/// Departure is sticky: once the extreme has moved MinDepartureRsi past the anchor, it
		/// stays set until a new anchor replaces this one. Example: peak anchor 70 with 5.5 departs
		/// when RSI reaches 64.5 or lower.
		/// </summary>
		private void UpdateDepartureState()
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
		}

		// ---------------------------------------------------------------------
		// Fire
		// ---------------------------------------------------------------------
		private void TryFireStrikeOnRsiBarClose()
		{
			int rsiBar = CurrentBars[rsiIdx];
			if (vpDir != 0)
				return;
			if (lastSignalRsiBar == rsiBar)
				return;

			bool longSignal;
			bool shortSignal;
			TryGetEntrySignals(rsiBar, out longSignal, out shortSignal);

			// When both sides signal on the same bar, neither fires.
			if (longSignal && shortSignal)
				return;
			if (longSignal && !IsEntryTimeOk())
				longSignal = false;
			if (shortSignal && !IsEntryTimeOk())
				shortSignal = false;
			if (!longSignal && !shortSignal)
				return;

			// The cooldown is counted in RSI bars. Example: 60 seconds on a 5-second series is 12
			// bars, so a fire at bar 500 allows the next one at bar 512.
			bool cooled = lastEntryRsiBar < 0 || rsiBar - lastEntryRsiBar >= CooldownBars();
			if (!cooled)
				return;

			if (longSignal)
			{
				// FireStrike runs before the anchor is marked used because it reads ValleyDepth or
				// PeakDepth, and those return 0 once the anchor is used.
				FireStrike(1, valleyPrice);
				valleyUsed = true;
			}
			else
			{
				FireStrike(-1, peakPrice);
				peakUsed = true;
			}

			lastSignalRsiBar = rsiBar;
			lastEntryRsiBar  = rsiBar;
		}

		/// <summary>
		/// A side signals only on the RSI bar that crosses into its touch band, and only if RSI
		/// departed first and MinBarsAfterAnchor RSI bars have passed since the anchor was set.
		/// Both outputs stay false until there are three RSI bars.
		/// </summary>
		private void TryGetEntrySignals(int rsiBar, out bool longSignal, out bool shortSignal)
		{
			longSignal  = false;
			shortSignal = false;
			if (rsi == null || CurrentBars[rsiIdx] < 2)
				return;

			double rsiNow          = RsiAgo(0);
			double rsiPrev         = RsiAgo(1);
			int    barsSincePeak   = rsiBar - peakAnchorSetRsiBar;
			int    barsSinceValley = rsiBar - valleyAnchorSetRsiBar;

			// Example: peak anchor 70 with tolerance 1.5 puts the line at 68.5; previous RSI 67.9
			// and current 68.6 cross it upward and fire a short.
			if (!peakUsed && !double.IsNaN(peakAnchor))
			{
				if (rsiNow >= peakAnchor - TouchTolerance && rsiPrev < peakAnchor - TouchTolerance
					&& peakDeparted && barsSincePeak >= MinBarsAfterAnchor)
					shortSignal = true;
			}

			if (!valleyUsed && !double.IsNaN(valleyAnchor))
			{
				if (rsiNow <= valleyAnchor + TouchTolerance && rsiPrev > valleyAnchor + TouchTolerance
					&& valleyDeparted && barsSinceValley >= MinBarsAfterAnchor)
					longSignal = true;
			}
		}

		/// <summary>
		/// Builds a mark and a feed snapshot from the same values, opens the virtual position at
		/// the RSI series close, and clears the pad so it is rebuilt from whatever anchor remains.
		/// </summary>
		private void FireStrike(int dir, double edge)
		{
			double depth    = dir > 0 ? ValleyDepth() : PeakDepth();
			int    pips     = ChargePips(depth);
			int    power    = padCharge < 1 ? 1 : padCharge;
			int    chartBar = CurrentBars[0];
			// The RSI series close at the fire is the fill, so the position and the mark use the
			// RSI series price rather than the chart bar's close.
			double fillPx   = Closes[rsiIdx][0];

			OpenVirtualPosition(dir, fillPx);

			strikes.Add(new StrikeMark
			{
				Bar        = chartBar,
				Px         = fillPx,
				Edge       = edge,
				Dir        = dir,
				Power      = power,
				Blocked    = ExhaustionBlocks(dir),
				Exhaustion = ExhaustionSigned(),
				Depth      = depth,
				Pips       = pips
			});
			// Keeps only the newest MaxStrikeMarks marks for drawing.
			while (strikes.Count > MaxStrikeMarks)
				strikes.RemoveAt(0);

			// ExhaustionBlocks is only reported on the mark and in the snapshot; the virtual
			// position above has already opened whatever it returns.
			TaldetoRecallStrikeFeed.Publish(new TaldetoRecallStrikeSnap
			{
				Seq              = System.Threading.Interlocked.Increment(ref strikeSeq),
				FullName         = Instrument != null ? Instrument.FullName : string.Empty,
				Time             = Times[rsiIdx][0],
				Bar              = chartBar,
				Dir              = dir,
				Px               = fillPx,
				Power            = power,
				PressureVote     = PressureVote(),
				Pressure         = Pressure(),
				ExhaustionReady  = exhaustReady,
				ExhaustionBlocks = ExhaustionBlocks(dir),
				Exhaustion       = ExhaustionSigned(),
				Historical       = State != State.Realtime,
				Depth            = depth,
				Pips             = pips,
				Atr              = atr != null && rsiIdx >= 0 && CurrentBars[rsiIdx] >= AtrPeriod ? atr[0] : 0,
				TickSz           = TickSize
			});

			// The pad is dropped and its charge count restarted, so the next SnapPadFromAnchors
			// starts a new tag.
			pendingPaintBar = chartBar;
			pendingPaintDir = dir;
			padLive         = false;
			lastCoilTag     = string.Empty;
			chargeBars      = 0;

			Print("TSR FIRE  " + Times[rsiIdx][0].ToString("yyyy-MM-dd HH:mm:ss")
				+ "  " + (dir > 0 ? "LONG " : "SHORT")
				+ "  @ " + fillPx.ToString("0.00")
				+ "  rsiNow=" + (rsi != null ? RsiAgo(0).ToString("0.00") : "?")
				+ "  rsiPrev=" + (rsi != null ? RsiAgo(1).ToString("0.00") : "?")
				+ "  anchor=" + (dir > 0 ? valleyAnchor : peakAnchor).ToString("0.00")
				+ "  rsiBar=" + CurrentBars[rsiIdx]
				+ "  chartBar=" + chartBar
				+ "  depth=" + depth.ToString("0.00")
				+ "  exhaustion=" + ExhaustionSigned().ToString("0.0"));
		}

		// ---------------------------------------------------------------------
		// Setup state
		// ---------------------------------------------------------------------
		private bool PeakLive()
		{
			return !peakUsed && !double.IsNaN(peakAnchor);
		}

		private bool ValleyLive()
		{
			return !valleyUsed && !double.IsNaN(valleyAnchor);
		}

		/// <summary>
		/// Example: peak anchor 70 with a lowest RSI of 62 gives a depth of 8. A used or missing
		/// anchor gives 0.
		/// </summary>
		private double PeakDepth()
		{
			if (!PeakLive())
				return 0;
			return Math.Max(0, peakAnchor - peakLowestRsi);
		}

		private double ValleyDepth()
		{
			if (!ValleyLive())
				return 0;
			return Math.Max(0, valleyHighestRsi - valleyAnchor);
		}

		/// <summary>
		/// Dormant means no live anchor. Anchor means not yet departed. Coil means departed but
		/// fewer than MinBarsAfterAnchor RSI bars since it was set. Lock means every entry
		/// precondition except the cross is met.
		/// </summary>
		private Rung RungFor(bool peak)
		{
			if (!(peak ? PeakLive() : ValleyLive()))
				return Rung.Dormant;
			if (!(peak ? peakDeparted : valleyDeparted))
				return Rung.Anchor;
			int setBar = peak ? peakAnchorSetRsiBar : valleyAnchorSetRsiBar;
			int since  = rsiIdx >= 0 ? CurrentBars[rsiIdx] - setBar : 0;
			if (since < MinBarsAfterAnchor)
				return Rung.Coil;
			return Rung.Lock;
		}

		/// <summary>
		/// Positive while RSI is still outside the touch band, and zero or negative once it is
		/// inside. Example: valley anchor 30, tolerance 1.5, RSI 35 gives 3.5.
		/// </summary>
		private double DistanceFor(bool peak)
		{
			if (rsi == null || rsiIdx < 0 || CurrentBars[rsiIdx] < 1)
				return double.NaN;
			double rsiNow = RsiAgo(0);
			if (!peak)
				return rsiNow - (valleyAnchor + TouchTolerance);
			return peakAnchor - TouchTolerance - rsiNow;
		}

		/// <summary>
		/// Chooses which setup the display follows: the only live side, else the higher rung, else
		/// the side nearer its touch line. It returns 1 for the valley (long), -1 for the peak
		/// (short) and 0 for none.
		/// </summary>
		private int ActiveDir()
		{
			Rung peakRung   = RungFor(true);
			Rung valleyRung = RungFor(false);

			if (peakRung == Rung.Dormant && valleyRung == Rung.Dormant)
				return 0;
			if (valleyRung == Rung.Dormant)
				return -1;
			if (peakRung == Rung.Dormant)
				return 1;
			// The rungs differ here, so the side further along wins; a valley at Lock beats a peak
			// at Coil and gives 1.
			if (peakRung != valleyRung)
				return peakRung <= valleyRung ? 1 : -1;

			// On equal rungs the smaller distance wins; a NaN distance on one side hands the
			// choice to the other side.
			double peakDist   = DistanceFor(true);
			double valleyDist = DistanceFor(false);
			if (double.IsNaN(peakDist))
				return 1;
			if (double.IsNaN(valleyDist))
				return -1;
			return peakDist <= valleyDist ? -1 : 1;
		}

		private Rung ActiveRung()
		{
			int dir = ActiveDir();
			return dir != 0 ? RungFor(dir < 0) : Rung.Dormant;
		}

		private double ActiveAnchor()
		{
			int dir = ActiveDir();
			if (dir == 0)
				return double.NaN;
			return dir >= 0 ? valleyAnchor : peakAnchor;
		}

		private double ActiveDepth()
		{
			int dir = ActiveDir();
			if (dir == 0)
				return 0;
			return dir >= 0 ? ValleyDepth() : PeakDepth();
		}

		private double ActiveDistance()
		{
			int dir = ActiveDir();
			return dir != 0 ? DistanceFor(dir < 0) : double.NaN;
		}

		/// <summary>
		/// Locked only when flat; an open virtual position hides the lock state.
		/// </summary>
		private bool IsLocked()
		{
			return vpDir == 0 && ActiveRung() == Rung.Lock;
		}

		/// <summary>
		/// Example with MinDepartureRsi 5.5 and ChargeMax 6: a depth below 5.5 lights 0 pips, 5.5
		/// lights 1, 11 lights 1 + round(0.33 × 5) = 3, and 22 or more lights all 6.
		/// </summary>
		private int ChargePips(double depth)
		{
			double arm = Math.Max(0.1, MinDepartureRsi);
			if (depth < arm)
				return 0;
			double frac = (depth - arm) / (arm * 3);
			int pips = 1 + (int)Math.Round(frac * (ChargeMax - 1));
			if (pips < 1)
				pips = 1;
			if (pips > ChargeMax)
				pips = ChargeMax;
			return pips;
		}

		/// <summary>
		/// Seconds are rounded up to whole RSI bars. Example: 60 s on a 7-second series is
		/// ceil(8.57) = 9 bars.
		/// </summary>
		private int CooldownBars()
		{
			int seconds = Math.Max(1, RsiSeriesSeconds);
			return (int)Math.Ceiling(Math.Max(0, CooldownSeconds) / (double)seconds);
		}

		/// <summary>
		/// Published charge level: 0 when in a trade or with no setup, 0.2 to 0.6 while coiling
		/// according to depth, and 0.62 to 1 when locked according to how close RSI is to the line.
		/// </summary>
		private double ChargeNow()
		{
			if (vpDir != 0)
				return 0;

			Rung rung = ActiveRung();
			if (rung == Rung.Coil)
			{
				double depth  = ActiveDepth();
				double arm    = Math.Max(0.1, MinDepartureRsi);
				double charge = 0.2 + 0.4 * ((depth - arm) / Math.Max(0.1, arm * 3));
				if (charge < 0.2)
					charge = 0.2;
				if (charge > 0.6)
					charge = 0.6;
				return charge;
			}

			if (rung != Rung.Lock)
				return 0;

			double distance = ActiveDistance();
			if (double.IsNaN(distance))
				return 0.62;
			if (distance <= 0)
				return 1;

			// Example: MinDepartureRsi 5.5 and a distance of 2.75 give 0.62 + 0.38 × 0.5 = 0.81. A
			// distance of 0 or less gives 1.
			double span       = Math.Max(0.5, MinDepartureRsi);
			double lockCharge = 0.62 + 0.38 * (1 - distance / span);
			if (lockCharge < 0.62)
				lockCharge = 0.62;
			if (lockCharge > 1)
				lockCharge = 1;
			return lockCharge;
		}

		/// <summary>
		/// Same coding that lockSeries stores: ±2 at Lock, ±1 at Coil, 0 otherwise or while a
		/// position is open.
		/// </summary>
		private int SetupCode()
		{
			if (vpDir != 0)
				return 0;
			int dir = ActiveDir();
			if (dir == 0)
				return 0;
			Rung rung = RungFor(dir < 0);
			if (rung == Rung.Lock)
				return dir * 2;
			if (rung == Rung.Coil)
				return dir;
			return 0;
		}

		/// <summary>
		/// While in a trade, the published direction is the position's and the in-trade flag is
		/// set. Any failure is swallowed, so publishing never stops a bar update or a render.
		/// </summary>
		private void PublishCharge()
		{
			try
			{
				if (Instrument == null)
					return;
				TaldetoRecallChargeFeed.Set(
					Instrument.FullName,
					ChargeNow(),
					vpDir != 0 ? vpDir : ActiveDir(),
					vpDir != 0,
					0f,
					(int)ActiveRung(),
					ActiveAnchor(),
					ActiveDepth(),
					ActiveDistance(),
					rsi != null && rsiIdx >= 0 && CurrentBars[rsiIdx] >= 0 ? RsiAgo(0) : double.NaN);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Example: a cooldown of 12 bars with 5 RSI bars since the last entry leaves 7, which
		/// ReloadSecondsLeft turns into 35 s on a 5-second series.
		/// </summary>
		private int ReloadBarsLeft()
		{
			if (lastEntryRsiBar < 0 || rsiIdx < 0)
				return 0;
			int left = CooldownBars() - (CurrentBars[rsiIdx] - lastEntryRsiBar);
			return left <= 0 ? 0 : left;
		}

		private double ReloadSecondsLeft()
		{
			return ReloadBarsLeft() * Math.Max(1, RsiSeriesSeconds);
		}

		// ---------------------------------------------------------------------
		// Virtual position
		// ---------------------------------------------------------------------
		private void ResetVirtualPosition()
		{
			vpDir           = 0;
			vpEntry         = 0;
			vpStop          = 0;
			vpTarget        = 0;
			vpEntryChartBar = -1;
			vpEntryTime     = DateTime.MinValue;
		}

		/// <summary>
		/// Example: a point value of 20 at tick size 0.25 makes a tick worth 5, so 225 dollars at
		/// quantity 1 is 45 ticks. A non-positive tick value or quantity returns 40.
		/// </summary>
		private int DollarsToTicks(double dollars)
		{
			double tickValue = Instrument.MasterInstrument.PointValue * TickSize;
			if (tickValue <= 0 || OrderQuantity <= 0)
				return 40;
			return (int)Math.Max(1, Math.Round(dollars / (tickValue * OrderQuantity)));
		}

		/// <summary>
		/// Levels are set once from the fill in whole ticks and do not move later. Example: a long
		/// at 100.00 with 45 and 40 ticks at 0.25 gives a stop of 88.75 and a target of 110.00.
		/// </summary>
		private void OpenVirtualPosition(int dir, double fillPx)
		{
			int stopTicks   = Math.Max(1, DollarsToTicks(StopLossDollars));
			int targetTicks = Math.Max(1, DollarsToTicks(TakeProfitDollars));

			vpDir           = dir;
			vpEntry         = fillPx;
			vpEntryChartBar = CurrentBars[0];
			vpEntryTime     = Times[rsiIdx][0];

			if (dir > 0)
			{
				vpStop   = fillPx - stopTicks * TickSize;
				vpTarget = fillPx + targetTicks * TickSize;
			}
			else
			{
				vpStop   = fillPx + stopTicks * TickSize;
				vpTarget = fillPx - targetTicks * TickSize;
			}
		}

		/// <summary>
		/// Called on every chart bar close. It refreshes the session end on the first bar of a
		/// session, then tests the position against that bar.
		/// </summary>
		private void UpdateVirtualPosition()
		{
			if (sessionIt != null && Bars != null && Bars.IsFirstBarOfSession)
			{
				sessionIt.GetNextSession(Times[0][0], false);
				curSessionEnd = sessionIt.ActualSessionEnd;
			}

			if (vpDir == 0)
				return;

			// Flattens at the bar's close once the bar time is within ExitOnSessionCloseSeconds of
			// the session end, before any stop or target is tested.
			if (curSessionEnd != DateTime.MinValue && Times[0][0] >= curSessionEnd.AddSeconds(-ExitOnSessionCloseSeconds))
			{
				CloseVirtualPosition(Closes[0][0], "session close");
				return;
			}

			// The fill bar itself is never tested, so exits start on the next chart bar.
			if (CurrentBars[0] <= vpEntryChartBar)
				return;

			double high = Highs[0][0];
			double low  = Lows[0][0];

			// The stop is tested before the target, so a bar that reaches both is counted as a
			// stop. Exits fill exactly at the level.
			if (vpDir > 0)
			{
				if (low <= vpStop)
				{
					CloseVirtualPosition(vpStop, "stop");
					return;
				}
				if (high >= vpTarget)
					CloseVirtualPosition(vpTarget, "target");
			}
			else
			{
				if (high >= vpStop)
				{
					CloseVirtualPosition(vpStop, "stop");
					return;
				}
				if (low <= vpTarget)
					CloseVirtualPosition(vpTarget, "target");
			}
		}

		/// <summary>
		/// A result of exactly zero points counts as a win. The position is reset afterwards, which
		/// lets anchors and fires resume.
		/// </summary>
		private void CloseVirtualPosition(double exitPx, string why)
		{
			if (vpDir == 0)
				return;

			double pts = (exitPx - vpEntry) * vpDir;
			if (pts >= 0)
			{
				vpWins++;
				tape.Add(1);
			}
			else
			{
				vpLosses++;
				tape.Add(-1);
			}

			while (tape.Count > 40)
				tape.RemoveAt(0);

			if (DebugPrint)
			{
				Print("TSR EXIT  " + Times[0][0].ToString("yyyy-MM-dd HH:mm:ss")
					+ "  " + (vpDir > 0 ? "LONG " : "SHORT")
					+ "  " + why
					+ "  entry=" + vpEntry.ToString("0.00")
					+ "  exit=" + exitPx.ToString("0.00")
					+ "  pts=" + pts.ToString("0.00")
					+ "  heldFrom=" + vpEntryTime.ToString("HH:mm:ss")
					+ "  tally=" + vpWins + "W/" + vpLosses + "L");
			}

			ResetVirtualPosition();
		}

		/// <summary>
		/// Marks an anchor used once its pivot is more than AnchorMaxAgePrimaryBars pivot-series
		/// bars old. Example: 1800 bars on a 1-minute pivot series is 30 hours.
		/// </summary>
		private void ExpireStaleAnchorsPrimary()
		{
			if (!peakUsed && !double.IsNaN(peakAnchor) && CurrentBars[primaryIdx] - peakAnchorPrimaryBar > AnchorMaxAgePrimaryBars)
				peakUsed = true;
			if (!valleyUsed && !double.IsNaN(valleyAnchor) && CurrentBars[primaryIdx] - valleyAnchorPrimaryBar > AnchorMaxAgePrimaryBars)
				valleyUsed = true;
		}

		// ---------------------------------------------------------------------
		// RSI
		// ---------------------------------------------------------------------
		private void StepOwnRsi()
		{
			if (rsiIdx < 0 || CurrentBars[rsiIdx] < 0)
				return;
			if (rsiCalc == null)
				rsiCalc = new TaldetoRecallRsi(Math.Max(1, RsiLength));

			double value = rsiCalc.Update(Closes[rsiIdx][0]);
			int bar = CurrentBars[rsiIdx];
			// Pads with NaN up to the current bar, so rsiHist[bar] always exists and an unfilled
			// slot reads as missing.
			while (rsiHist.Count <= bar)
				rsiHist.Add(double.NaN);
			rsiHist[bar] = value;
		}

		/// <summary>
		/// Maps a pivot-series bar to the RSI bar at its timestamp. An out-of-range offset or an
		/// RSI bar without a stored value gives NaN.
		/// </summary>
		private double GetRsiAtPrimaryBarsAgo(int primaryBarsAgo)
		{
			if (primaryBarsAgo < 0 || primaryBarsAgo > CurrentBars[primaryIdx])
				return double.NaN;
			DateTime time = Times[primaryIdx][primaryBarsAgo];
			int rsiBar = BarsArray[rsiIdx].GetBar(time);
			return RsiAbs(rsiBar);
		}

		private double RsiAbs(int abs)
		{
			if (abs < 0 || abs >= rsiHist.Count)
				return double.NaN;
			return rsiHist[abs];
		}

		/// <summary>
		/// NaN when the offset reaches before the first RSI bar; otherwise it reads rsiHist at the
		/// absolute RSI bar.
		/// </summary>
		private double RsiAgo(int ago)
		{
			if (rsiIdx < 0 || ago < 0 || CurrentBars[rsiIdx] < ago)
				return double.NaN;
			return RsiAbs(CurrentBars[rsiIdx] - ago);
		}

		// ---------------------------------------------------------------------
		// Pad
		// ---------------------------------------------------------------------
		private void SnapPadFromAnchors()
		{
			bool peakLive   = !peakUsed && !double.IsNaN(peakAnchor);
			bool valleyLive = !valleyUsed && !double.IsNaN(valleyAnchor);
			int  dir        = 0;

			if (peakLive && valleyLive)
			{
				if (peakDeparted != valleyDeparted)
				{
					dir = peakDeparted ? -1 : 1;
				}
				else if (rsi != null && CurrentBars[rsiIdx] >= 0)
				{
					double toPeak = Math.Abs(RsiAgo(0) - peakAnchor);
					dir = Math.Abs(RsiAgo(0) - valleyAnchor) <= toPeak ? 1 : -1;
				}
				else
				{
					dir = valleyAnchorPrimaryBar >= peakAnchorPrimaryBar ? 1 : -1;
				}
			}
			else if (valleyLive)
			{
				dir = 1;
			}
			else if (peakLive)
			{
				dir = -1;
			}

			if (dir == 0)
			{
				padLive     = false;
				bias        = 0;
				padCoiled   = false;
				padNear     = false;
				padCharge   = 0;
				chargeBars  = 0;
				lastCoilTag = string.Empty;
				return;
			}

			bool   bull     = dir > 0;
			// The tag changes whenever a different anchor feeds the pad, and that restarts
			// chargeBars.
			string tag      = bull ? "V" + valleyAnchorPrimaryBar : "P" + peakAnchorPrimaryBar;
			bool   departed = bull ? valleyDeparted : peakDeparted;
			double anchor   = bull ? valleyAnchor : peakAnchor;
			double extreme  = bull ? valleyHighestRsi : peakLowestRsi;
			double depth    = bull ? extreme - anchor : anchor - extreme;
			if (depth < 0)
				depth = 0;

			if (tag == lastCoilTag)
			{
				// chargeBars advances once per call while departed, and this method is called from
				// the chart, pivot and RSI updates.
				if (departed && chargeBars < ChargeMax)
					chargeBars++;
			}
			else
			{
				chargeBars  = departed ? 1 : 0;
				lastCoilTag = tag;
			}

			// Example: with MinDepartureRsi 5.5 and ChargeMax 6, a depth of 2.75 gives round(0.5 ×
			// 6) = 3 and a depth of 5.5 or more gives 6. A non-positive MinDepartureRsi gives 0.
			int depthCharge = MinDepartureRsi <= 0 ? 0 : (int)Math.Round(depth / MinDepartureRsi * ChargeMax);
			if (depthCharge < 0)
				depthCharge = 0;
			if (depthCharge > ChargeMax)
				depthCharge = ChargeMax;

			// The pad charge is the larger of the time count and the depth measure, capped at
			// ChargeMax.
			padCharge = Math.Max(chargeBars, depthCharge);
			if (padCharge > ChargeMax)
				padCharge = ChargeMax;

			int barsSinceAnchor = CurrentBars[rsiIdx] - (bull ? valleyAnchorSetRsiBar : peakAnchorSetRsiBar);
			// Once the side has departed and waited MinBarsAfterAnchor RSI bars, which is its Lock
			// state, the charge is forced to full so the pad reads ARMED.
			if (departed && barsSinceAnchor >= MinBarsAfterAnchor && padCharge < ChargeMax)
				padCharge = ChargeMax;

			double edge  = bull ? valleyPrice : peakPrice;
			double swing = bull ? valleySwing : peakSwing;
			// The pad spans the anchor's swing height away from its swing close. A height under 4
			// ticks is raised to 8 ticks.
			if (swing < TickSize * 4)
				swing = TickSize * 8;

			padLive   = true;
			padIsBull = bull;
			padEdge   = edge;

			if (bull)
			{
				padBtm     = edge;
				padTop     = edge + swing;
				padLeftBar = valleyChartBar;
			}
			else
			{
				padTop     = edge;
				padBtm     = edge - swing;
				padLeftBar = peakChartBar;
			}

			if (padLeftBar < 0)
				padLeftBar = 0;
			// The pad's left edge starts at the swing bar but never more than PadWidth chart bars
			// back.
			int minLeft = CurrentBars[0] - PadWidth;
			if (minLeft > 0 && padLeftBar < minLeft)
				padLeftBar = minLeft;

			padCoiled = departed;
			bias      = dir;

			bool rsiNear = false;
			if (departed && rsi != null && CurrentBars[rsiIdx] >= 0)
				rsiNear = Math.Abs(RsiAgo(0) - anchor) <= MinDepartureRsi;

			// Example: 48 approach ticks at 0.25 means price counts as near within 12 points of
			// the edge. Near applies before departure; after departure, nearness is measured in
			// RSI instead and only until the charge is full.
			bool priceNear = TickSize > 0 && Math.Abs(lastPx - padEdge) <= ApproachTicks * TickSize;
			padNear = (!padCoiled && priceNear) || (padCoiled && rsiNear && padCharge < ChargeMax);
		}

		// ---------------------------------------------------------------------
		// Schedule
		// ---------------------------------------------------------------------
		private bool IsEntryTimeOk()
		{
			if (!EnableScheduleFilter)
				return true;

			DateTime time = GetFilterTime();
			if (BlockWeekendTrades && (time.DayOfWeek == DayOfWeek.Saturday || time.DayOfWeek == DayOfWeek.Sunday))
				return false;

			int now = time.Hour * 60 + time.Minute;
			// Example: window 2 starting at 18 for 8 hours gives start 1080 and end (1080 + 480) %
			// 1440 = 120 minutes, a window that wraps past midnight.
			return IsMinutesInWindow(now, Window1StartHour * 60, (Window1StartHour * 60 + Window1DurationHours * 60) % 1440)
				|| IsMinutesInWindow(now, Window2StartHour * 60, (Window2StartHour * 60 + Window2DurationHours * 60) % 1440);
		}

		/// <summary>
		/// Uses the RSI bar's time when called from an RSI update and the primary bar's time
		/// otherwise. If the Eastern zone lookup or conversion throws, the unconverted time is
		/// used.
		/// </summary>
		private DateTime GetFilterTime()
		{
			DateTime time = BarsInProgress == rsiIdx ? Times[rsiIdx][0] : Time[0];
			if (!UseEasternTimeForSession)
				return time;
			try
			{
				TimeZoneInfo eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
				return TimeZoneInfo.ConvertTime(time, eastern);
			}
			catch
			{
				return time;
			}
		}

		/// <summary>
		/// The end is exclusive. When start is greater than end, the window wraps midnight. Equal
		/// values match nothing, so a 24-hour duration, which wraps back to its start, gives an
		/// empty window.
		/// </summary>
		private static bool IsMinutesInWindow(int nowMinutes, int startMinutes, int endMinutes)
		{
			if (startMinutes == endMinutes)
				return false;
			if (startMinutes < endMinutes)
				return nowMinutes >= startMinutes && nowMinutes < endMinutes;
			return nowMinutes >= startMinutes || nowMinutes < endMinutes;
		}

		/// <summary>
		/// Leaves the anchor NaN, which every setup check treats as no anchor; the extreme
		/// sentinels are overwritten when the next anchor is set.
		/// </summary>
		private void ResetPeakAnchor()
		{
			peakAnchor           = double.NaN;
			peakAnchorPrimaryBar = 0;
			peakAnchorSetRsiBar  = 0;
			peakDeparted         = false;
			peakUsed             = false;
			peakLowestRsi        = double.MaxValue;
			peakPrice            = 0;
			peakSwing            = 0;
			peakChartBar         = 0;
		}

		private void ResetValleyAnchor()
		{
			valleyAnchor           = double.NaN;
			valleyAnchorPrimaryBar = 0;
			valleyAnchorSetRsiBar  = 0;
			valleyDeparted         = false;
			valleyUsed             = false;
			valleyHighestRsi       = double.MinValue;
			valleyPrice            = 0;
			valleySwing            = 0;
			valleyChartBar         = 0;
		}

		// ---------------------------------------------------------------------
		// Exhaustion (feed only)
		// ---------------------------------------------------------------------
		private void UpdateExhaustion()
		{
			if (CurrentBar < 1)
				return;

			double change = Close[0] - Close[1];
			double up     = change > 0 ? change : 0;
			double down   = change < 0 ? -change : 0;

			exhaustBars++;
			if (exhaustBars < ExhaustionPeriod - 1)
			{
				exhaustSeedUp += up;
				exhaustSeedDn += down;
				return;
			}

			if (exhaustBars == ExhaustionPeriod - 1)
			{
				exhaustSeedUp += up;
				exhaustSeedDn += down;
				exhaustAvgUp   = exhaustSeedUp / ExhaustionPeriod;
				exhaustAvgDn   = exhaustSeedDn / ExhaustionPeriod;
			}
			else
			{
				exhaustAvgUp = (exhaustAvgUp * (ExhaustionPeriod - 1) + up) / ExhaustionPeriod;
				exhaustAvgDn = (exhaustAvgDn * (ExhaustionPeriod - 1) + down) / ExhaustionPeriod;
			}

			// With no down movement, the reading is pinned at 100 instead of dividing by zero.
			double raw = exhaustAvgDn <= 0 ? 100 : 100 - 100 / (1 + exhaustAvgUp / exhaustAvgDn);
			if (!exhaustSmoothSeeded)
			{
				exhaustVal          = raw;
				exhaustSmoothSeeded = true;
			}
			else
			{
				// Example: ExhaustionSmooth 3 gives weight 0.5, so each reading moves halfway
				// toward the new raw value.
				double alpha = 2.0 / (ExhaustionSmooth + 1);
				exhaustVal += alpha * (raw - exhaustVal);
			}
			exhaustReady = true;
		}

		/// <summary>
		/// Maps 0 to 100 onto -100 to 100 around 50. Example: 70 gives 40 and 15 gives -70. It
		/// reads 0 until the oscillator is ready.
		/// </summary>
		private double ExhaustionSigned()
		{
			if (!exhaustReady)
				return 0;
			return (exhaustVal - 50) * 2;
		}

		/// <summary>
		/// A long is flagged when the signed reading is at or above the rail, and a short when it
		/// is at or below minus the rail. Example: rail 40 and a reading of 45 flag a long.
		/// </summary>
		private bool ExhaustionBlocks(int dir)
		{
			if (!exhaustReady || dir == 0)
				return false;
			double signed = ExhaustionSigned();
			if (dir > 0 && signed >= ExhaustionRail)
				return true;
			if (dir < 0 && signed <= -ExhaustionRail)
				return true;
			return false;
		}

		// ---------------------------------------------------------------------
		// Drawing primitives
		// ---------------------------------------------------------------------
		private SharpDX.Direct2D1.Brush MakeBrush(Color4 color)
		{
			SharpDX.Direct2D1.SolidColorBrush brush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, color);
			junk.Add(brush);
			return brush;
		}

		private void Fill(float x, float y, float w, float h, Color4 color)
		{
			if (w <= 0f || h <= 0f)
				return;
			RenderTarget.FillRectangle(new RectangleF(x, y, w, h), MakeBrush(color));
		}

		private void Frame(float x, float y, float w, float h, Color4 color, float thick)
		{
			if (w <= 0f || h <= 0f)
				return;
			RenderTarget.DrawRectangle(new RectangleF(x, y, w, h), MakeBrush(color), thick);
		}

		private void Round(float x, float y, float w, float h, Color4 fill, Color4 edge, float thick)
		{
			RoundedRectangle rect = new RoundedRectangle { Rect = new RectangleF(x, y, w, h), RadiusX = 3f, RadiusY = 3f };
			RenderTarget.FillRoundedRectangle(rect, MakeBrush(fill));
			if (thick > 0f)
				RenderTarget.DrawRoundedRectangle(rect, MakeBrush(edge), thick);
		}

		private void Seg(float x1, float y1, float x2, float y2, Color4 color, float thick)
		{
			RenderTarget.DrawLine(new Vector2(x1, y1), new Vector2(x2, y2), MakeBrush(color), thick);
		}

		/// <summary>
		/// Align 0 is left, 1 centred and 2 right-aligned at x. The shadow is drawn first, offset
		/// 1.4 px. The format and layout are disposed before returning, and the measured width is
		/// returned.
		/// </summary>
		private float Txt(string s, float x, float y, float size, Color4 color, int align, bool shadow)
		{
			if (string.IsNullOrEmpty(s))
				return 0f;

			TextFormat format = new TextFormat(Globals.DirectWriteFactory, "Consolas", SharpDX.DirectWrite.FontWeight.Bold, SharpDX.DirectWrite.FontStyle.Normal, size);
			TextLayout layout = new TextLayout(Globals.DirectWriteFactory, s, format, 900f, size * 2.2f);
			float width  = layout.Metrics.Width;
			float offset = align == 2 ? -width : align == 1 ? -width * 0.5f : 0f;

			if (shadow)
				RenderTarget.DrawTextLayout(new Vector2(x + offset + 1.4f, y + 1.4f), layout, MakeBrush(InkCol(0.85f)), DrawTextOptions.NoSnap);
			RenderTarget.DrawTextLayout(new Vector2(x + offset, y), layout, MakeBrush(color), DrawTextOptions.NoSnap);

			layout.Dispose();
			format.Dispose();
			return width;
		}

		/// <summary>
		/// pointUp places the head at (cx, cy) with the shaft below it; otherwise the head is at
		/// (cx, cy) with the shaft above.
		/// </summary>
		private void Arrow(float cx, float cy, float size, bool pointUp, Color4 color)
		{
			float sign   = pointUp ? 1f : -1f;
			float shaftW = Math.Max(2.5f, size * 0.5f);
			float shaftH = size * 1.9f;
			float shaftY = pointUp ? cy + size * 0.35f : cy - size * 0.35f - shaftH;

			Fill(cx - shaftW * 0.5f - 1f, shaftY - 1f, shaftW + 2f, shaftH + 2f, HotCol(0.12f));
			Fill(cx - shaftW * 0.5f, shaftY, shaftW, shaftH, color);
			Seg(cx, cy, cx - size, cy + sign * size, color, 4f);
			Seg(cx, cy, cx + size, cy + sign * size, color, 4f);
			Seg(cx, cy, cx - size * 0.55f, cy + sign * size * 0.55f, HotCol(0.95f), 1.6f);
			Seg(cx, cy, cx + size * 0.55f, cy + sign * size * 0.55f, HotCol(0.95f), 1.6f);
		}

		// ---------------------------------------------------------------------
		// License
		// ---------------------------------------------------------------------
		private bool EnsureLicense()
		{
			try
			{
				LicenseDecision decision = LicenseGuard.Check(LicenseProduct, null);
				licenseOk  = decision != null && decision.Allowed;
				licenseMsg = decision == null || string.IsNullOrEmpty(decision.Message)
					? (licenseOk ? "ok" : "unlicensed")
					: decision.Message;
			}
			catch
			{
				licenseOk  = false;
				licenseMsg = "unlicensed";
			}
			return licenseOk;
		}

		/// <summary>
		/// Text size follows the panel: 13% of its smaller side, kept between 36 and 84 px.
		/// </summary>
		private void RenderUnlicensed()
		{
			if (ChartPanel == null || RenderTarget == null)
				return;

			float centerX = ChartPanel.X + ChartPanel.W * 0.5f;
			float centerY = ChartPanel.Y + ChartPanel.H * 0.46f;
			float size    = Math.Min(ChartPanel.W, ChartPanel.H) * 0.13f;
			if (size < 36f)
				size = 36f;
			if (size > 84f)
				size = 84f;

			float boxW = Math.Min(ChartPanel.W * 0.86f, size * 14f);
			float boxH = size * 2.15f;
			Round(centerX - boxW * 0.5f, centerY - size * 0.85f, boxW, boxH, InkCol(0.42f), WaitCol(0f), 0f);
			Txt("License not active", centerX, centerY - size * 0.55f, size, WaitCol(0.88f), 1, true);
			Txt("Activate in Tools  >  Taldeto License Manager", centerX, centerY + size * 0.72f, Math.Max(14f, size * 0.26f), DimCol(0.92f), 1, true);
		}

		// ---------------------------------------------------------------------
		// Render
		// ---------------------------------------------------------------------
		protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
			if (Bars == null || ChartBars == null || RenderTarget == null || ChartPanel == null || Bars.Count < 2)
				return;

			AntialiasMode oldMode = RenderTarget.AntialiasMode;
			RenderTarget.AntialiasMode = AntialiasMode.PerPrimitive;
			// Computed once per render; the pad, gates, strikes and line all branch on it.
			fastChart = IsFastChart(chartControl);

			try
			{
				if (!EnsureLicense())
				{
					RenderUnlicensed();
					return;
				}

				PublishCharge();

				if (!fastChart)
					RenderLockWash(chartControl, chartScale);

				if (UseLine(chartControl))
					RenderTaldetoLine(chartControl, chartScale);
				else if (PriceStyle != TaldetoPriceStyle.Off)
					RenderBricks(chartControl, chartScale);

				RenderPad(chartControl, chartScale);
				RenderStrikes(chartControl, chartScale);

				if (ShowCoil)
					RenderCoil(chartControl);
				if (ShowHud)
					RenderHud();
			}
			catch (Exception ex)
			{
				Print("TaldetoRecall Strike render: " + ex.Message);
			}
			finally
			{
				// Runs even after an exception or an early return, so the antialias mode is
				// restored and every brush from this render is disposed.
				RenderTarget.AntialiasMode = oldMode;
				for (int i = 0; i < junk.Count; i++)
				{
					try
					{
						junk[i].Dispose();
					}
					catch
					{
					}
				}
				junk.Clear();
			}
		}

		/// <summary>
		/// Bar spacing minus a small gap, kept between 3 and 26 px.
		/// </summary>
		private float BarW(ChartControl chartControl)
		{
			float w = (float)chartControl.Properties.BarDistance - 2.2f;
			if (w < 3f)
				w = 3f;
			if (w > 26f)
				w = 26f;
			return w;
		}

		/// <summary>
		/// Uses the same tick conversion as OpenVirtualPosition, so a drawn bracket matches the
		/// virtual position's levels.
		/// </summary>
		private void BracketFrom(int dir, double fromPx, out double stop, out double target)
		{
			int stopTicks   = Math.Max(1, DollarsToTicks(StopLossDollars));
			int targetTicks = Math.Max(1, DollarsToTicks(TakeProfitDollars));
			if (dir > 0)
			{
				stop   = fromPx - stopTicks * TickSize;
				target = fromPx + targetTicks * TickSize;
				return;
			}
			stop   = fromPx + stopTicks * TickSize;
			target = fromPx - targetTicks * TickSize;
		}

		/// <summary>
		/// The corner arm is limited to 40% of the width and of the height but never below 6 px.
		/// </summary>
		private void Corners(float x, float y, float w, float h, Color4 color, float arm)
		{
			if (arm > w * 0.4f)
				arm = w * 0.4f;
			if (arm > h * 0.4f)
				arm = h * 0.4f;
			if (arm < 6f)
				arm = 6f;

			Seg(x, y + arm, x, y, color, 2.4f);
			Seg(x, y, x + arm, y, color, 2.4f);
			Seg(x + w, y + arm, x + w, y, color, 2.4f);
			Seg(x + w, y, x + w - arm, y, color, 2.4f);
			Seg(x, y + h - arm, x, y + h, color, 2.4f);
			Seg(x, y + h, x + arm, y + h, color, 2.4f);
			Seg(x + w, y + h - arm, x + w, y + h, color, 2.4f);
			Seg(x + w, y + h, x + w - arm, y + h, color, 2.4f);
		}

		/// <summary>
		/// In a trade, it draws the real bracket from the entry bar to the last visible bar. When
		/// flat with a coiled pad on a fast chart, it previews a bracket from the last visible
		/// close in a 170 px gate ending 18 px past that bar, with a LOCK or ANCHOR tag.
		/// </summary>
		private void RenderPlayGates(ChartControl chartControl, ChartScale chartScale)
		{
			int    dir;
			double fromPx;
			float  anchorX;
			float  alpha;
			bool   live;

			if (vpDir != 0)
			{
				dir    = vpDir;
				fromPx = vpEntry;
				int entryBar = vpEntryChartBar;
				// The entry bar is clamped into the visible range, so an entry scrolled off screen
				// still anchors its gate at the edge.
				if (entryBar < ChartBars.FromIndex)
					entryBar = ChartBars.FromIndex;
				if (entryBar > ChartBars.ToIndex)
					entryBar = ChartBars.ToIndex;
				if (entryBar < 0)
					return;
				anchorX = chartControl.GetXByBarIndex(ChartBars, entryBar);
				alpha   = 1f;
				live    = false;
			}
			else if (padLive && padCoiled)
			{
				dir = ActiveDir();
				if (dir == 0)
					return;
				int lastBar = ChartBars.ToIndex;
				fromPx  = Bars.GetClose(lastBar);
				anchorX = chartControl.GetXByBarIndex(ChartBars, lastBar);
				alpha   = IsLocked() ? 0.92f : 0.5f;
				live    = true;
			}
			else
			{
				return;
			}

			double stop;
			double target;
			BracketFrom(dir, fromPx, out stop, out target);

			float minLeft  = ChartPanel.X + 6f;
			float maxRight = ChartPanel.X + ChartPanel.W - 8f;
			float gateLeft;
			float gateRight;

			if (live)
			{
				gateRight = anchorX + 18f;
				if (gateRight > maxRight)
					gateRight = maxRight;
				gateLeft = gateRight - 170f;
				if (gateLeft < minLeft)
					gateLeft = minLeft;
			}
			else
			{
				gateLeft = anchorX + 6f;
				int lastBar = ChartBars.ToIndex;
				gateRight = (lastBar >= 0 ? chartControl.GetXByBarIndex(ChartBars, lastBar) : anchorX) + 12f;
				if (gateRight < gateLeft + 80f)
					gateRight = gateLeft + 80f;
				if (gateRight > maxRight)
					gateRight = maxRight;
			}

			// Gates narrower than 48 px are skipped.
			if (gateRight - gateLeft < 48f)
				return;

			float entryY = PriceY(chartScale, fromPx);
			RenderGate(gateLeft, gateRight, entryY, PriceY(chartScale, target), LongCol(1f), alpha);
			RenderGate(gateLeft, gateRight, entryY, PriceY(chartScale, stop), ShortCol(1f), alpha);

			if (!live)
				return;

			bool   locked = IsLocked();
			Color4 col    = dir > 0 ? LongCol(1f) : ShortCol(1f);
			string label  = locked ? "LOCK" : "ANCHOR";
			float  tagY   = entryY - 28f;
			float  minY   = ChartPanel.Y + 6f;
			float  maxY   = PriceFloor() - 26f;
			if (tagY < minY)
				tagY = minY;
			if (tagY > maxY)
				tagY = maxY;

			float tagW = 86f;
			float tagX = gateLeft;
			if (tagX + tagW > maxRight - 4f)
				tagX = maxRight - 4f - tagW;

			Round(tagX, tagY, tagW, 20f, PanelCol(0.96f), col, locked ? 1.8f : 1.2f);
			Txt(label, tagX + tagW * 0.5f, tagY + 3f, 12f, col, 1, false);
		}

		/// <summary>
		/// Faint brackets behind the last two unblocked marks; the mark of the open position is
		/// skipped because RenderPlayGates draws it.
		/// </summary>
		private void RenderPlayEchoGates(ChartControl chartControl, ChartScale chartScale)
		{
			if (strikes.Count == 0)
				return;

			int   first    = Math.Max(0, strikes.Count - 2);
			float maxRight = ChartPanel.X + ChartPanel.W - 8f;

			for (int i = first; i < strikes.Count; i++)
			{
				StrikeMark mark = strikes[i];
				if (mark.Blocked)
					continue;
				if (vpDir != 0 && mark.Bar == vpEntryChartBar)
					continue;
				if (mark.Bar < ChartBars.FromIndex - 2 || mark.Bar > ChartBars.ToIndex + 2)
					continue;

				float x         = chartControl.GetXByBarIndex(ChartBars, mark.Bar);
				float gateLeft  = x - 80f;
				float gateRight = x + 24f;
				if (gateRight > maxRight)
					gateRight = maxRight;
				if (gateRight - gateLeft < 36f)
					continue;

				double stop;
				double target;
				BracketFrom(mark.Dir, mark.Px, out stop, out target);
				float entryY = PriceY(chartScale, mark.Px);
				RenderGate(gateLeft, gateRight, entryY, PriceY(chartScale, target), LongCol(1f), 0.16f);
				RenderGate(gateLeft, gateRight, entryY, PriceY(chartScale, stop), ShortCol(1f), 0.16f);
			}
		}

		/// <summary>
		/// The box is clipped to the area above the price floor and opened to at least 12 px. It is
		/// drawn as five fading slices, corner ticks at the right edge and a mid line.
		/// </summary>
		private void RenderGate(float x, float xR, float y0, float y1, Color4 col, float alpha)
		{
			if (y1 < y0)
			{
				float swap = y0;
				y0 = y1;
				y1 = swap;
			}

			float minY = ChartPanel.Y + 4f;
			float maxY = PriceFloor() - 4f;
			if (y0 < minY)
				y0 = minY;
			if (y1 > maxY)
				y1 = maxY;

			float height = y1 - y0;
			if (height < 12f)
			{
				float mid = (y0 + y1) * 0.5f;
				y0     = mid - 6f;
				y1     = mid + 6f;
				height = 12f;
			}

			float width = xR - x;
			if (width < 16f)
				return;

			float step = width / 5f;
			for (int i = 0; i < 5; i++)
			{
				float fade = 1f - i / 5f;
				Fill(x + i * step, y0, step + 0.5f, height, new Color4(col.Red, col.Green, col.Blue, alpha * (0.06f + fade * 0.2f)));
			}

			float arm   = Math.Min(12f, height * 0.4f);
			float thick = 2.2f * alpha + 0.4f;
			Seg(xR, y0 + arm, xR, y0, col, thick);
			Seg(xR, y0, xR - arm, y0, col, thick);
			Seg(xR, y1 - arm, xR, y1, col, thick);
			Seg(xR, y1, xR - arm, y1, col, thick);

			float midY = y0 + height * 0.5f;
			Fill(x, midY - 0.8f, width, 1.6f, new Color4(col.Red, col.Green, col.Blue, alpha * 0.85f));
		}

		/// <summary>
		/// A second-based chart or a bar distance under 6 px counts as fast.
		/// </summary>
		private bool IsFastChart(ChartControl chartControl)
		{
			NinjaTrader.Data.BarsPeriod period = ChartPeriod();
			if (period != null && period.BarsPeriodType == BarsPeriodType.Second)
				return true;
			return chartControl != null && chartControl.Properties.BarDistance < 6;
		}

		/// <summary>
		/// The price area ends 2 px above the tension strip when it is shown, else 20 px above the
		/// panel bottom. If that leaves under 40 px, the full panel is used.
		/// </summary>
		private float PriceFloor()
		{
			float floor = StripLive() ? StripTopY() - 2f : ChartPanel.Y + ChartPanel.H - 20f;
			if (floor < ChartPanel.Y + 40f)
				return ChartPanel.Y + ChartPanel.H;
			return floor;
		}

		/// <summary>
		/// With the strip shown, the whole panel's y range is squeezed into the area above it.
		/// Example: panel Y 0 and height 600 with the strip top at 400: a price at y 300 has frac
		/// 0.5 and is drawn at y 200.
		/// </summary>
		private float PriceY(ChartScale chartScale, double px)
		{
			float y = chartScale.GetYByValue(px);
			if (!StripLive() || ChartPanel == null)
				return y;

			float stripTop = StripTopY();
			float panelH   = ChartPanel.H;
			float usable   = stripTop - ChartPanel.Y;
			if (usable < 24f || usable >= panelH - 8f)
				return y;

			float frac = (y - ChartPanel.Y) / panelH;
			if (frac < 0f)
				frac = 0f;
			if (frac > 1f)
				frac = 1f;
			return ChartPanel.Y + frac * usable;
		}

		/// <summary>
		/// Line and Bricks force their style, and Off draws nothing; any other style value draws
		/// the line on fast charts and bricks otherwise.
		/// </summary>
		private bool UseLine(ChartControl chartControl)
		{
			if (PriceStyle == TaldetoPriceStyle.Off)
				return false;
			if (PriceStyle == TaldetoPriceStyle.Line)
				return true;
			if (PriceStyle == TaldetoPriceStyle.Bricks)
				return false;
			return fastChart;
		}

		/// <summary>
		/// First pass: shades the area under each close, tinted by that bar's setup code. Second
		/// pass: draws each segment as a wide faint glow plus a core whose colour and width follow
		/// the code. A dot marks the last close if it is above the floor.
		/// </summary>
		private void RenderTaldetoLine(ChartControl chartControl, ChartScale chartScale)
		{
			int from = ChartBars.FromIndex;
			int to   = ChartBars.ToIndex;
			if (from < 0)
				from = 0;
			if (to >= Bars.Count)
				to = Bars.Count - 1;
			if (to <= from)
				return;

			float floor   = PriceFloor();
			float barDist = (float)chartControl.Properties.BarDistance;
			if (barDist < 1f)
				barDist = 1f;

			Color4 lineCol = Rgb(150, 214, 240, 0.95f);

			for (int i = from; i <= to; i++)
			{
				float x = chartControl.GetXByBarIndex(ChartBars, i);
				float y = PriceY(chartScale, Bars.GetClose(i));
				if (y < floor)
				{
					int lockCode = LockAt(i);
					Color4 shade = lockCode == 0
						? new Color4(lineCol.Red, lineCol.Green, lineCol.Blue, 0.07f)
						: lockCode > 0 ? LongCol(0.13f) : ShortCol(0.13f);
					Fill(x - barDist * 0.5f, y, barDist + 1f, floor - y, shade);
				}
			}

			bool  hasPrev = false;
			float prevX   = 0f;
			float prevY   = 0f;
			for (int i = from; i <= to; i++)
			{
				float x = chartControl.GetXByBarIndex(ChartBars, i);
				float y = PriceY(chartScale, Bars.GetClose(i));
				if (hasPrev)
				{
					int    lockCode = LockAt(i);
					Color4 segCol   = lockCode == 0 ? lineCol : lockCode > 0 ? LongCol(1f) : ShortCol(1f);
					float  thick    = Math.Abs(lockCode) >= 2 ? 2.3f : lockCode == 0 ? 1.7f : 2f;
					Seg(prevX, prevY, x, y, new Color4(segCol.Red, segCol.Green, segCol.Blue, 0.22f), 4.5f);
					Seg(prevX, prevY, x, y, segCol, thick);
				}
				prevX   = x;
				prevY   = y;
				hasPrev = true;
			}

			if (hasPrev && prevY < floor)
			{
				int    lastLock = LockAt(to);
				Color4 dotCol   = lastLock == 0 ? HotCol(1f) : lastLock > 0 ? LongCol(1f) : ShortCol(1f);
				RenderTarget.FillEllipse(new Ellipse(new Vector2(prevX, prevY), 3.4f, 3.4f), MakeBrush(dotCol));
			}
		}

		/// <summary>
		/// Full-height columns behind bars that had a setup; locked bars get twice the alpha of
		/// coiling bars.
		/// </summary>
		private void RenderLockWash(ChartControl chartControl, ChartScale chartScale)
		{
			int from = ChartBars.FromIndex;
			int to   = ChartBars.ToIndex;
			if (from < 0)
				from = 0;
			if (to >= Bars.Count)
				to = Bars.Count - 1;
			if (to < from)
				return;

			float top     = ChartPanel.Y;
			float floor   = PriceFloor();
			float barDist = (float)chartControl.Properties.BarDistance;
			if (barDist < 1f)
				barDist = 1f;

			for (int i = from; i <= to; i++)
			{
				int lockCode = LockAt(i);
				if (lockCode == 0)
					continue;
				float x      = chartControl.GetXByBarIndex(ChartBars, i);
				bool  locked = Math.Abs(lockCode) >= 2;
				float alpha  = fastChart ? (locked ? 0.16f : 0.07f) : (locked ? 0.08f : 0.04f);
				Fill(x - barDist * 0.5f, top, barDist + 1f, floor - top, lockCode > 0 ? LongCol(alpha) : ShortCol(alpha));
			}
		}

		/// <summary>
		/// Draws candles itself. A locked bar mixes in the side colour, and a strike bar overrides
		/// that with a solid strike colour and a white edge.
		/// </summary>
		private void RenderBricks(ChartControl chartControl, ChartScale chartScale)
		{
			int from = ChartBars.FromIndex;
			int to   = ChartBars.ToIndex;
			if (from < 0)
				from = 0;
			if (to >= Bars.Count)
				to = Bars.Count - 1;

			float barW  = BarW(chartControl);
			float halfW = barW * 0.5f;
			float wickW = Math.Max(1.4f, barW * 0.16f);

			for (int i = from; i <= to; i++)
			{
				float  x      = chartControl.GetXByBarIndex(ChartBars, i);
				double open   = Bars.GetOpen(i);
				double close  = Bars.GetClose(i);
				float  highY  = PriceY(chartScale, Bars.GetHigh(i));
				float  lowY   = PriceY(chartScale, Bars.GetLow(i));
				float  openY  = PriceY(chartScale, open);
				float  closeY = PriceY(chartScale, close);
				bool   up     = close >= open;
				Color4 body   = up ? Rgb(26, 178, 214, 0.95f) : Rgb(34, 54, 82, 0.95f);
				Color4 edge   = up ? Rgb(125, 240, 255, 0.95f) : Rgb(78, 120, 160, 0.95f);

				if (WasLocked(i))
				{
					Color4 lockCol = LockColour(i);
					body = Mix(body, lockCol, 0.42f);
					edge = lockCol;
				}

				for (int s = 0; s < strikes.Count; s++)
				{
					if (strikes[s].Bar == i)
					{
						body = strikes[s].Dir > 0 ? Rgb(0, 255, 255, 0.95f) : Rgb(255, 69, 0, 0.95f);
						edge = Rgb(255, 255, 255, 0.95f);
						break;
					}
				}

				RenderTarget.FillRectangle(new RectangleF(x - wickW * 0.5f, Math.Min(highY, lowY), wickW, Math.Max(1f, Math.Abs(lowY - highY))), MakeBrush(edge));

				float bodyTop = Math.Min(openY, closeY);
				float bodyH   = Math.Max(2f, Math.Abs(closeY - openY));
				RectangleF rect = new RectangleF(x - halfW, bodyTop, barW, bodyH);
				RenderTarget.FillRectangle(rect, MakeBrush(body));
				RenderTarget.DrawRectangle(rect, MakeBrush(edge), 1.1f);
			}
		}

		/// <summary>
		/// Fast charts get only bracket gates. Slow charts get the pad zone, with the charge pips
		/// and text once coiled, or APPROACH/STANDBY and an arrow toward the edge before that.
		/// </summary>
		private void RenderPad(ChartControl chartControl, ChartScale chartScale)
		{
			if (fastChart)
			{
				RenderPlayEchoGates(chartControl, chartScale);
				RenderPlayGates(chartControl, chartScale);
				return;
			}

			if (!padLive)
				return;

			int leftBar = padLeftBar;
			if (leftBar < ChartBars.FromIndex)
				leftBar = ChartBars.FromIndex;
			if (leftBar > Bars.Count - 1)
				leftBar = Bars.Count - 1;
			if (leftBar < 0)
				return;

			float left      = chartControl.GetXByBarIndex(ChartBars, leftBar) - BarW(chartControl);
			float panelLeft = ChartPanel.X;
			float right     = ChartPanel.X + ChartPanel.W - 3f;
			if (left < panelLeft + 2f)
				left = panelLeft + 2f;
			if (right - left < 30f)
				left = Math.Max(panelLeft + 2f, right - 30f);

			float topY = PriceY(chartScale, padTop);
			float btmY = PriceY(chartScale, padBtm);
			if (btmY < topY)
			{
				float swap = topY;
				topY = btmY;
				btmY = swap;
			}

			float height = Math.Max(4f, btmY - topY);
			float width  = right - left;
			// Example: a coiled pad at the default opacity 32 gets alpha 0.3; at opacity 80 it
			// would be 0.75, which the cap lowers to 0.42.
			float alpha  = padCoiled ? 0.3f : padNear ? 0.2f : 0.11f;
			alpha *= PadOpacity / 32f;
			if (alpha > 0.42f)
				alpha = 0.42f;

			Fill(left - 5f, topY - 5f, width + 10f, height + 10f, PadCol(alpha * 0.22f));

			float band = height / 8f;
			bool  bull = padIsBull;
			// Eight bands whose alpha falls from full at the top of a bull pad, or at the bottom
			// of a bear pad, to one eighth at the far end.
			for (int i = 0; i < 8; i++)
			{
				float fade = 1f - i / 8f;
				float y    = bull ? topY + i * band : btmY - (i + 1) * band;
				Fill(left, y, width, band + 0.6f, PadCol(alpha * fade));
			}

			Frame(left, topY, width, height, PadCol(0.5f), 1.2f);

			float edgeY = PriceY(chartScale, padEdge);
			Fill(left, edgeY - 4f, width, 8f, PadCol(0.16f));
			Fill(left, edgeY - 1.5f, width, 3f, PadCol(padCoiled ? 1f : 0.85f));

			float  arm       = Math.Min(14f, width * 0.3f);
			float  armV      = Math.Min(arm, height * 0.4f);
			Color4 cornerCol = PadCol(0.95f);
			Seg(left, topY, left + arm, topY, cornerCol, 2.6f);
			Seg(left, topY, left, topY + armV, cornerCol, 2.6f);
			Seg(right, topY, right - arm, topY, cornerCol, 2.6f);
			Seg(right, topY, right, topY + armV, cornerCol, 2.6f);
			Seg(left, btmY, left + arm, btmY, cornerCol, 2.6f);
			Seg(left, btmY, left, btmY - armV, cornerCol, 2.6f);
			Seg(right, btmY, right - arm, btmY, cornerCol, 2.6f);
			Seg(right, btmY, right, btmY - armV, cornerCol, 2.6f);

			if (padCoiled)
			{
				float pipX = left + 10f;
				float pipY = bull ? topY + 8f : btmY - 14f;
				// The pips reflect the active setup's depth through ChargePips, while the text
				// reflects padCharge, so the two can differ.
				PipRow(pipX, pipY, ChargePips(ActiveDepth()), 15f, 6f, PadCol(1f));
				string charge = padCharge >= ChargeMax ? "ARMED" : "CHARGE " + padCharge + "/" + ChargeMax;
				Txt(charge, pipX, bull ? pipY + 10f : pipY - 18f, 13f, padCharge >= ChargeMax ? HotCol(1f) : PadCol(1f), 0, true);
			}
			else
			{
				string status = padNear ? "APPROACH" : "STANDBY";
				Txt(status, left + 8f, bull ? topY + 6f : btmY - 20f, 12f, PadCol(0.95f), 0, true);
			}

			Txt(padEdge.ToString("0.##"), right - 6f, edgeY - 17f, 13f, PadCol(1f), 2, true);

			if (!padCoiled && padNear)
			{
				float arrowX     = right - 46f;
				bool  priceAbove = PriceY(chartScale, lastPx) < edgeY;
				Arrow(arrowX, priceAbove ? edgeY - 11f : edgeY + 11f, 7f, !priceAbove, PadCol(1f));
			}
		}

		/// <summary>
		/// Lights the first lit pips of a row of ChargeMax; when the row is full, the last pip is
		/// drawn white.
		/// </summary>
		private void PipRow(float x, float y, int lit, float w, float h, Color4 col)
		{
			for (int i = 0; i < ChargeMax; i++)
			{
				float pipX = x + i * (w + 3f);
				if (i < lit)
				{
					Fill(pipX - 1f, y - 1f, w + 2f, h + 2f, HotCol(0.16f));
					Fill(pipX, y, w, h, lit >= ChargeMax && i == ChargeMax - 1 ? HotCol(1f) : col);
				}
				else
				{
					Frame(pipX, y, w, h, DimCol(0.45f), 1f);
				}
			}
		}

		/// <summary>
		/// Blocked marks get a dashed grey column; others get three nested beam widths plus a
		/// bright core within 120 px of the fill. Each mark also gets an edge line, a crosshair at
		/// the fill and an arrow.
		/// </summary>
		private void RenderStrikes(ChartControl chartControl, ChartScale chartScale)
		{
			if (strikes.Count == 0)
				return;

			float top      = ChartPanel.Y;
			float floor    = PriceFloor();
			float left     = ChartPanel.X;
			float right    = ChartPanel.X + ChartPanel.W;
			float barW     = BarW(chartControl);
			float lastTagX = float.MinValue;

			for (int i = 0; i < strikes.Count; i++)
			{
				StrikeMark mark = strikes[i];
				if (mark.Bar < ChartBars.FromIndex - 2 || mark.Bar > ChartBars.ToIndex + 2)
					continue;

				float x = chartControl.GetXByBarIndex(ChartBars, mark.Bar);
				if (x < left - 40f || x > right + 40f)
					continue;

				bool   isLong = mark.Dir > 0;
				float  power  = mark.Power >= ChargeMax ? 1f : 0.72f;
				Color4 col    = mark.Blocked ? DimCol(1f) : isLong ? LongCol(1f) : ShortCol(1f);
				float  pxY    = PriceY(chartScale, mark.Px);
				float  edgeY  = PriceY(chartScale, mark.Edge);
				float  beam   = Math.Max(fastChart ? 6f : 3f, barW * 0.55f);

				if (mark.Blocked)
				{
					float dash = Math.Max(2f, beam * 0.34f);
					for (float y = top; y < floor; y += 15f)
						Fill(x - dash * 0.5f, y, dash, 8f, DimCol(0.3f));
				}
				else
				{
					Fill(x - beam * 2.6f, top, beam * 5.2f, floor - top, isLong ? LongCol(0.05f * power) : ShortCol(0.05f * power));
					Fill(x - beam * 1.4f, top, beam * 2.8f, floor - top, isLong ? LongCol(0.11f * power) : ShortCol(0.11f * power));
					Fill(x - beam * 0.5f, top, beam, floor - top, isLong ? LongCol(0.3f * power) : ShortCol(0.3f * power));
					float reach   = 120f;
					float coreTop = Math.Max(top, pxY - reach);
					float coreH   = Math.Min(floor, pxY + reach) - coreTop;
					Fill(x - beam * 0.5f, coreTop, beam, coreH, isLong ? LongCol(0.62f * power) : ShortCol(0.62f * power));
					Fill(x - beam * 0.18f, coreTop, Math.Max(1.4f, beam * 0.36f), coreH, HotCol(0.55f * power));
				}

				float edgeEnd = Math.Min(right - 2f, x + Math.Max(80f, barW * 8f));
				Seg(x, edgeY, edgeEnd, edgeY, mark.Blocked ? DimCol(0.35f) : isLong ? LongCol(0.45f) : ShortCol(0.45f), 1.6f);
				Seg(x, edgeY, Math.Min(edgeEnd, x + 46f), edgeY, col, 2.6f);

				Seg(x - 13f, pxY, x + 13f, pxY, col, 3.2f);
				Seg(x, pxY - 13f, x, pxY + 13f, col, 3.2f);
				Seg(x - 6f, pxY, x + 6f, pxY, HotCol(1f), 1.4f);
				Seg(x, pxY - 6f, x, pxY + 6f, HotCol(1f), 1.4f);
				Arrow(x, isLong ? pxY - 26f : pxY + 26f, 10f, isLong, col);

				float tagW   = 118f;
				float pipW   = 5f;
				float pipGap = 2.5f;
				float pipsW  = ChargeMax * pipW + (ChargeMax - 1) * pipGap;

				// A tag within its width of the previous tag's x is skipped, so crowded marks keep
				// their beams but show one label.
				if (Math.Abs(x - lastTagX) < tagW + 6f)
					continue;

				lastTagX = x;
				float tagY = isLong ? pxY - 64f : pxY + 42f;
				if (tagY < top + 4f)
					tagY = top + 4f;
				if (tagY > floor - 34f)
					tagY = floor - 34f;

				Round(x - tagW * 0.5f, tagY, tagW, 22f, PanelCol(0.96f), col, 1.6f);
				Txt("STRIKE", x - tagW * 0.5f + 8f, tagY + 4f, 12f, col, 0, false);
				PipRow(x + tagW * 0.5f - 8f - pipsW, tagY + 7f, mark.Pips, pipW, 8f, mark.Blocked ? DimCol(1f) : col);
				Txt(mark.Depth.ToString("0.0"), x, tagY + 23f, 10f, DimCol(0.95f), 1, true);
			}
		}

		// ---------------------------------------------------------------------
		// Pressure
		// ---------------------------------------------------------------------
		private double Pressure()
		{
			int count = Math.Min(PressureBars, dots.Count);
			if (count < 1)
				return 0;
			int sum = 0;
			for (int i = dots.Count - count; i < dots.Count; i++)
				sum += dots[i];
			return (double)sum / count;
		}

		private int PressureVote()
		{
			double pressure = Pressure();
			if (pressure >= 0.25)
				return 1;
			if (pressure <= -0.25)
				return -1;
			return 0;
		}

		// ---------------------------------------------------------------------
		// Tension panel
		// ---------------------------------------------------------------------
		private float StripBottom()
		{
			return ChartPanel.Y + ChartPanel.H - 20f;
		}

		/// <summary>
		/// Second-based charts get a tall strip: 62% of the panel height, at least 160 px, but
		/// never above 70%. Others use CoilHeight capped at a third of the panel; the 40 px floor
		/// is applied after the cap.
		/// </summary>
		private float CoilPx()
		{
			bool secondChart = fastChart;
			if (!secondChart)
			{
				NinjaTrader.Data.BarsPeriod period = ChartPeriod();
				secondChart = period != null && period.BarsPeriodType == BarsPeriodType.Second;
			}

			if (secondChart && ChartPanel != null)
			{
				float tall = ChartPanel.H * 0.62f;
				if (tall < 160f)
					tall = 160f;
				float cap = ChartPanel.H * 0.7f;
				if (tall > cap)
					tall = cap;
				return tall;
			}

			float px    = CoilHeight;
			float limit = ChartPanel != null ? ChartPanel.H * 0.33f : px;
			if (px > limit)
				px = limit;
			if (px < 40f)
				px = 40f;
			return px;
		}

		private float StripTopY()
		{
			return StripBottom() - CoilPx();
		}

		private bool StripLive()
		{
			return ShowCoil && coilSeries != null;
		}

		/// <summary>
		/// Draws the RSI strip under the price area: the visible RSI bars as bricks scaled to their
		/// range, the active anchor's rail and tolerance band, a gate from the last RSI value to
		/// the rail, and a dot for each visible strike.
		/// </summary>
		private void RenderCoil(ChartControl chartControl)
		{
			if (!StripLive() || rsi == null || rsiIdx < 0 || BarsArray == null || rsiIdx >= BarsArray.Length || BarsArray[rsiIdx] == null)
				return;

			float bottom = StripBottom();
			float top    = StripTopY();
			if (top < ChartPanel.Y + 20f)
				return;

			float width  = ChartPanel.W;
			float height = bottom - top;
			if (height < 28f)
				return;

			Fill(ChartPanel.X, top, width, height, PanelCol(0.98f));
			Fill(ChartPanel.X, top, width, 2f, DimCol(0.4f));

			int fromBar = ChartBars.FromIndex;
			int toBar   = ChartBars.ToIndex;
			if (fromBar < 0)
				fromBar = 0;
			if (toBar >= Bars.Count)
				toBar = Bars.Count - 1;
			if (toBar < fromBar)
				return;

			int lastRsiBar = CurrentBars[rsiIdx];
			if (lastRsiBar < 1)
			{
				Txt("RECALL", ChartPanel.X + 10f, top + 6f, 12f, DimCol(0.9f), 0, true);
				Txt("WARMING UP", ChartPanel.X + width * 0.5f, top + height * 0.5f - 7f, 11f, DimCol(0.75f), 1, true);
				return;
			}

			DateTime fromTime = Bars.GetTime(fromBar);
			DateTime toTime   = Bars.GetTime(toBar);
			int      firstRsi = 0;
			int      lastRsi  = lastRsiBar;
			bool     found    = false;
			DateTime rsiTime  = DateTime.MinValue;
			double   value    = 0;

			// Walks back from the newest RSI bar to find the RSI bars whose times fall in the
			// visible chart range; bars after the range are skipped and the walk stops at the
			// first bar before it.
			for (int i = lastRsiBar; i >= 0; i--)
			{
				try
				{
					rsiTime = BarsArray[rsiIdx].GetTime(i);
				}
				catch
				{
					continue;
				}

				if (rsiTime > toTime)
					continue;

				if (rsiTime < fromTime)
				{
					if (!found)
						firstRsi = i;
					break;
				}

				if (!found)
				{
					lastRsi = i;
					found   = true;
				}
				firstRsi = i;
			}

			if (!found)
			{
				Txt("RECALL", ChartPanel.X + 10f, top + 6f, 12f, DimCol(0.9f), 0, true);
				return;
			}

			double lo        = double.MaxValue;
			double hi        = double.MinValue;
			double lastValue = double.NaN;
			float  lastX     = float.NaN;

			for (int i = firstRsi; i <= lastRsi; i++)
			{
				if (TryRsiAbs(i, out value))
				{
					lastValue = value;
					if (value < lo)
						lo = value;
					if (value > hi)
						hi = value;
				}
			}

			if (lo > hi)
			{
				Txt("RECALL", ChartPanel.X + 10f, top + 6f, 12f, DimCol(0.9f), 0, true);
				return;
			}

			int    dir    = ActiveDir();
			double anchor = ActiveAnchor();
			bool   active = dir != 0 && !double.IsNaN(anchor);
			Rung   rung   = active ? ActiveRung() : Rung.Dormant;
			bool   locked = rung == Rung.Lock;
			Color4 col    = active ? (dir > 0 ? LongCol(1f) : ShortCol(1f)) : DimCol(1f);
			double rail   = active ? anchor : 50.0;

			if (active)
			{
				// Keeps the rail and some room around it in view. Example: MinDepartureRsi 5.5
				// gives max(7.5, 8) = 8, so anchor 70 widens the range to at least 62 to 78.
				double margin = Math.Max(MinDepartureRsi + 2, 8);
				if (anchor - margin < lo)
					lo = anchor - margin;
				if (anchor + margin > hi)
					hi = anchor + margin;
			}

			// A range under 12 RSI points is centred and widened to exactly 12, so flat stretches
			// do not fill the strip.
			if (hi - lo < 12)
			{
				double mid = (hi + lo) * 0.5;
				lo = mid - 6;
				hi = mid + 6;
			}

			// Shared with CoilY and RenderFieldGate and set before either is used below.
			coilTop = top + 24f;
			coilH   = height - 32f;
			coilLo = lo;
			coilHi = hi;

			Fill(ChartPanel.X, top, width, height, PanelCol(0.98f));
			Fill(ChartPanel.X, top, width, 2f, DimCol(0.4f));

			float railY     = CoilY(rail);
			float tolUpY    = CoilY(rail + TouchTolerance);
			float tolDnY    = CoilY(rail - TouchTolerance);
			float bandY     = Math.Min(tolUpY, tolDnY);
			float bandH     = Math.Max(6f, Math.Abs(tolDnY - tolUpY));
			float bandAlpha = !active ? 0.08f : locked ? 0.36f : 0.16f;

			Fill(ChartPanel.X, bandY, width, bandH, new Color4(col.Red, col.Green, col.Blue, bandAlpha));
			Fill(ChartPanel.X, railY - (locked ? 1.8f : 1f), width, locked ? 3.6f : 2f, active ? col : DimCol(0.5f));
			if (active && locked)
				Corners(ChartPanel.X + 8f, bandY - 4f, width - 16f, bandH + 8f, col, 14f);

			float barDist = (float)chartControl.Properties.BarDistance;
			if (barDist < 1f)
				barDist = 1f;
			float  rsiBarW = Math.Max(1, RsiSeriesSeconds) * barDist;
			double prev    = double.NaN;

			for (int i = firstRsi; i <= lastRsi; i++)
			{
				if (!TryRsiAbs(i, out value))
				{
					prev = double.NaN;
					continue;
				}

				try
				{
					rsiTime = BarsArray[rsiIdx].GetTime(i);
				}
				catch
				{
					prev = value;
					continue;
				}

				float x = TimeX(chartControl, rsiTime);
				if (float.IsNaN(x))
				{
					prev = value;
					continue;
				}

				// A brick spans 72% of the gap to the next RSI bar when that gap is known, else of
				// the estimated width, kept between 5 and 26 px.
				float brickW = rsiBarW * 0.72f;
				if (i < lastRsiBar)
				{
					try
					{
						float nextX = TimeX(chartControl, BarsArray[rsiIdx].GetTime(i + 1));
						if (!float.IsNaN(nextX) && nextX > x + 3f)
							brickW = (nextX - x) * 0.72f;
					}
					catch
					{
					}
				}
				if (brickW < 5f)
					brickW = 5f;
				if (brickW > 26f)
					brickW = 26f;

				float y        = CoilY(value);
				float prevY    = double.IsNaN(prev) ? y : CoilY(prev);
				float brickTop = Math.Min(prevY, y);
				float brickH   = Math.Abs(y - prevY);
				if (brickH < 6f)
				{
					brickTop = y - 3f;
					brickH   = 6f;
				}

				bool   up   = double.IsNaN(prev) || value >= prev;
				Color4 body = up ? Rgb(26, 178, 214, 0.92f) : Rgb(34, 54, 82, 0.92f);
				Color4 edge = up ? Rgb(125, 240, 255, 0.95f) : Rgb(78, 120, 160, 0.95f);
				if (active)
				{
					body = Mix(body, col, locked ? 0.55f : 0.28f);
					edge = locked ? col : Mix(edge, col, 0.45f);
				}

				Fill(x - brickW * 0.5f, brickTop, brickW, brickH, body);
				Frame(x - brickW * 0.5f, brickTop, brickW, brickH, edge, locked ? 1.6f : 1.1f);
				lastX = x;
				prev  = value;
			}

			if (active && !float.IsNaN(lastX) && !double.IsNaN(lastValue))
			{
				float gateLeft  = lastX + 8f;
				float gateRight = lastX + 88f;
				float maxRight  = ChartPanel.X + width - 8f;
				if (gateRight > maxRight)
					gateRight = maxRight;
				if (gateRight - gateLeft >= 36f)
					RenderFieldGate(gateLeft, gateRight, CoilY(lastValue), railY, col, locked ? 0.88f : 0.42f);
			}

			for (int i = 0; i < strikes.Count; i++)
			{
				StrikeMark mark = strikes[i];
				if (mark.Bar < fromBar || mark.Bar > toBar)
					continue;

				DateTime markTime;
				try
				{
					markTime = Bars.GetTime(mark.Bar);
				}
				catch
				{
					continue;
				}

				float markX = TimeX(chartControl, markTime);
				if (float.IsNaN(markX))
					continue;

				double markRsi;
				// The marker's height uses the RSI stored for the mark's chart bar, or the last
				// visible RSI value when that is missing.
				if (TryCoil(mark.Bar, out markRsi) || TryRsiAbs(lastRsi, out markRsi))
				{
					float  markY   = CoilY(markRsi);
					Color4 markCol = mark.Dir > 0 ? LongCol(1f) : ShortCol(1f);
					Fill(markX - 3f, coilTop, 6f, coilH, new Color4(markCol.Red, markCol.Green, markCol.Blue, 0.2f));
					RenderTarget.FillEllipse(new Ellipse(new Vector2(markX, markY), 5.2f, 5.2f), MakeBrush(markCol));
					RenderTarget.FillEllipse(new Ellipse(new Vector2(markX, markY), 2f, 2f), MakeBrush(HotCol(1f)));
				}
			}

			string label;
			if (!active)
			{
				label = "RECALL";
			}
			else if (locked)
			{
				double distance = ActiveDistance();
				label = dir > 0 ? "RECALL  LONG  LOCK" : "RECALL  SHORT  LOCK";
				if (!double.IsNaN(distance))
					label = label + "  " + distance.ToString("0.0");
			}
			else if (rung == Rung.Coil)
			{
				label = (dir > 0 ? "RECALL  LONG  COILING  " : "RECALL  SHORT  COILING  ") + ActiveDepth().ToString("0.0");
			}
			else
			{
				label = (dir > 0 ? "RECALL  VALLEY " : "RECALL  PEAK ") + anchor.ToString("0.0");
			}

			Txt(label, ChartPanel.X + 10f, top + 5f, 12f, active ? col : DimCol(0.9f), 0, true);

			float rightX = ChartPanel.X + width - 8f;
			if (!double.IsNaN(lastValue))
				Txt(lastValue.ToString("0.0"), rightX, top + 5f, 12f, active ? col : DimCol(0.85f), 2, true);
			if (active)
				Txt("RAIL  " + rail.ToString("0.0"), rightX, bottom - 16f, 10f, col, 2, true);
		}

		/// <summary>
		/// Same shape as RenderGate but clipped to the strip's plot area and opened to at least 10
		/// px.
		/// </summary>
		private void RenderFieldGate(float x, float xR, float y0, float y1, Color4 col, float alpha)
		{
			if (y1 < y0)
			{
				float swap = y0;
				y0 = y1;
				y1 = swap;
			}

			float minY = coilTop;
			float maxY = coilTop + coilH;
			if (y0 < minY)
				y0 = minY;
			if (y1 > maxY)
				y1 = maxY;

			float height = y1 - y0;
			if (height < 10f)
			{
				float mid = (y0 + y1) * 0.5f;
				y0     = mid - 5f;
				y1     = mid + 5f;
				height = 10f;
			}

			float width = xR - x;
			if (width < 16f)
				return;

			float step = width / 5f;
			for (int i = 0; i < 5; i++)
			{
				float fade = 1f - i / 5f;
				Fill(x + i * step, y0, step + 0.5f, height, new Color4(col.Red, col.Green, col.Blue, alpha * (0.06f + fade * 0.2f)));
			}

			float arm   = Math.Min(12f, height * 0.4f);
			float thick = 2.2f * alpha + 0.4f;
			Seg(xR, y0 + arm, xR, y0, col, thick);
			Seg(xR, y0, xR - arm, y0, col, thick);
			Seg(xR, y1 - arm, xR, y1, col, thick);
			Seg(xR, y1, xR - arm, y1, col, thick);
			Fill(x, y0 + height * 0.5f - 0.8f, width, 1.6f, new Color4(col.Red, col.Green, col.Blue, alpha * 0.85f));
		}

		/// <summary>
		/// Places a time at the chart bar containing it. Times past the last bar clamp to it, and a
		/// failed or negative lookup gives NaN, which callers skip.
		/// </summary>
		private float TimeX(ChartControl chartControl, DateTime t)
		{
			int bar;
			try
			{
				bar = Bars.GetBar(t);
			}
			catch
			{
				return float.NaN;
			}

			if (bar < 0)
				return float.NaN;
			if (bar > Bars.Count - 1)
				bar = Bars.Count - 1;
			return chartControl.GetXByBarIndex(ChartBars, bar);
		}

		/// <summary>
		/// Reads the platform RSI by absolute bar; NaN, zero or an invalid point counts as missing.
		/// </summary>
		private bool TryRsiAbs(int abs, out double v)
		{
			v = 0;
			if (rsi == null || abs < 0)
				return false;
			try
			{
				if (!rsi.IsValidDataPointAt(abs))
					return false;
				v = rsi.GetValueAt(abs);
			}
			catch
			{
				return false;
			}
			return !double.IsNaN(v) && v > 0;
		}

		private bool TryCoil(int idx, out double v)
		{
			v = 0;
			if (coilSeries == null)
				return false;
			try
			{
				if (!coilSeries.IsValidDataPointAt(idx))
					return false;
				v = coilSeries.GetValueAt(idx);
			}
			catch
			{
				return false;
			}
			return !double.IsNaN(v) && v > 0;
		}

		/// <summary>
		/// Missing or unreadable values read as 0, no setup.
		/// </summary>
		private int LockAt(int idx)
		{
			if (lockSeries == null)
				return 0;
			try
			{
				if (!lockSeries.IsValidDataPointAt(idx))
					return 0;
				return (int)lockSeries.GetValueAt(idx);
			}
			catch
			{
				return 0;
			}
		}

		private bool WasLocked(int idx)
		{
			return Math.Abs(LockAt(idx)) >= 2;
		}

		private Color4 LockColour(int idx)
		{
			return LockAt(idx) <= 0 ? ShortCol(0.95f) : LongCol(0.95f);
		}

		/// <summary>
		/// Higher values plot higher. Example: range 40 to 80 and a value of 70 give frac 0.25, a
		/// quarter of the way down the plot. Values outside the range clamp to the edges.
		/// </summary>
		private float CoilY(double v)
		{
			double span = coilHi - coilLo;
			if (span <= 0)
				return coilTop + coilH * 0.5f;
			double frac = (coilHi - v) / span;
			if (frac < 0)
				frac = 0;
			if (frac > 1)
				frac = 1;
			return coilTop + (float)(frac * coilH);
		}

		/// <summary>
		/// Prefers the chart's own bars and falls back to the first series when the chart bars are
		/// unavailable.
		/// </summary>
		private NinjaTrader.Data.BarsPeriod ChartPeriod()
		{
			if (ChartBars != null && ChartBars.Bars != null && ChartBars.Bars.BarsPeriod != null)
				return ChartBars.Bars.BarsPeriod;
			if (BarsArray != null && BarsArray.Length != 0 && BarsArray[0] != null)
				return BarsArray[0].BarsPeriod;
			return null;
		}

		// ---------------------------------------------------------------------
		// HUD
		// ---------------------------------------------------------------------
		private string InTradeClock()
		{
			if (vpDir == 0 || vpEntryTime == DateTime.MinValue || ChartBars == null || Bars == null)
				return string.Empty;

			DateTime now;
			try
			{
				now = Bars.GetTime(ChartBars.ToIndex);
			}
			catch
			{
				return string.Empty;
			}

			TimeSpan held = now - vpEntryTime;
			if (held.TotalSeconds < 0)
				return string.Empty;
			if (held.TotalHours >= 1)
				return (int)held.TotalHours + "h " + held.Minutes + "m";
			if (held.TotalMinutes >= 1)
				return held.Minutes + "m " + held.Seconds + "s";
			return (int)held.TotalSeconds + "s";
		}

		/// <summary>
		/// Stage 1 is a setup at Anchor or Coil, 2 is Lock, 3 is in a trade. The headline checks in
		/// order: in trade, reload, off hours, no setup, then the active side.
		/// </summary>
		private void RenderHud()
		{
			float width = Math.Min(560f, ChartPanel.W * 0.52f);
			if (width < 320f)
				width = Math.Min(320f, ChartPanel.W - 24f);
			float height = 64f;
			float left   = ChartPanel.X + (ChartPanel.W - width) * 0.5f;
			float top    = ChartPanel.Y + 10f;
			if (width < 220f)
				return;

			int    dir      = ActiveDir();
			Rung   rung     = ActiveRung();
			bool   inTrade  = vpDir != 0;
			int    reload   = ReloadBarsLeft();
			double distance = ActiveDistance();

			int stage = 0;
			if (inTrade)
				stage = 3;
			else if (rung == Rung.Lock)
				stage = 2;
			else if (rung == Rung.Anchor || rung == Rung.Coil)
				stage = 1;

			Color4 col = inTrade
				? (vpDir > 0 ? LongCol(1f) : ShortCol(1f))
				: dir == 0 ? DimCol(1f) : dir > 0 ? LongCol(1f) : ShortCol(1f);
			Color4 panel = PanelCol(1f);
			Round(left, top, width, height,
				new Color4(panel.Red, panel.Green, panel.Blue, 0.72f),
				new Color4(col.Red, col.Green, col.Blue, 0.35f), 1.2f);

			string headline;
			string clock   = string.Empty;
			Color4 headCol = col;

			if (inTrade)
			{
				headline = vpDir > 0 ? "LONG" : "SHORT";
				clock    = InTradeClock();
			}
			else if (reload > 0)
			{
				headline = "RELOAD";
				double seconds = ReloadSecondsLeft();
				// Example: 35 s left shows "35s"; 150 s shows "3m", rounded up.
				clock   = seconds < 120 ? (int)seconds + "s" : Math.Ceiling(seconds / 60) + "m";
				headCol = WaitCol(1f);
			}
			else if (!IsEntryTimeOk())
			{
				headline = "OFF";
				headCol  = WaitCol(1f);
			}
			else if (stage == 0)
			{
				headline = "WATCHING";
				headCol  = DimCol(0.9f);
			}
			else
			{
				headline = dir > 0 ? "LONG" : "SHORT";
			}

			string hint;
			if (inTrade)
				hint = "IN TRADE";
			else if (reload > 0)
				hint = clock;
			else if (!IsEntryTimeOk())
				hint = "OFF HOURS";
			else if (stage == 0)
				hint = "NO SETUP";
			else if (rung == Rung.Anchor)
				hint = "LEAVE FIRST";
			else if (rung == Rung.Coil)
				hint = "HOLD";
			else if (rung == Rung.Lock && !double.IsNaN(distance) && distance <= 0)
				hint = dir > 0 ? "CROSS DOWN" : "CROSS UP";
			else if (rung == Rung.Lock)
				hint = "WAIT FOR THE CROSS";
			else
				hint = "WATCHING";

			Txt(headline, left + 18f, top + 8f, 22f, headCol, 0, true);
			if (hint.Length > 0)
				Txt(hint, left + width - 18f, top + 12f, 13f, stage > 0 || inTrade ? col : DimCol(0.85f), 2, true);

			float    rowY  = top + 36f;
			float    gap   = 10f;
			float    cellW = (width - 36f - gap * 2f) / 3f;
			string[] steps = { "ANCHOR", "LOCK", "STRIKE" };

			for (int i = 0; i < 3; i++)
			{
				float cellX   = left + 18f + i * (cellW + gap);
				bool  current = stage == i + 1;
				bool  passed  = stage > i + 1;

				if (i > 0)
				{
					float linkEnd   = cellX - gap + 1f;
					float linkStart = cellX - gap - 1f;
					Seg(linkStart, rowY + 10f, linkEnd, rowY + 10f, passed || current ? col : DimCol(0.35f), 2f);
				}

				if (current)
				{
					Fill(cellX, rowY, cellW, 20f, col);
					Txt(steps[i], cellX + cellW * 0.5f, rowY + 3f, 11f, InkCol(0.95f), 1, false);
				}
				else if (passed)
				{
					Fill(cellX, rowY, cellW, 20f, new Color4(col.Red, col.Green, col.Blue, 0.3f));
					Txt(steps[i], cellX + cellW * 0.5f, rowY + 3f, 11f, col, 1, false);
				}
				else
				{
					Frame(cellX + 0.5f, rowY + 0.5f, cellW - 1f, 19f, DimCol(0.32f), 1.2f);
					Txt(steps[i], cellX + cellW * 0.5f, rowY + 3f, 11f, DimCol(0.58f), 1, false);
				}
			}

			if (reload > 0)
			{
				// Example: 7 of 12 bars left fills 1 − 7/12, about 42%, of the bar.
				float progress = 1f - (float)reload / Math.Max(1, CooldownBars());
				if (progress < 0f)
					progress = 0f;
				if (progress > 1f)
					progress = 1f;
				Fill(left + 18f, top + height - 5f, width - 36f, 3f, DimCol(0.18f));
				Fill(left + 18f, top + height - 5f, (width - 36f) * progress, 3f, WaitCol(0.85f));
			}
		}

		/// <summary>
		/// Linear blend per channel, alpha included; t = 0 gives from and t = 1 gives to.
		/// </summary>
		private static Color4 Mix(Color4 from, Color4 to, float t)
		{
			return new Color4(
				from.Red + (to.Red - from.Red) * t,
				from.Green + (to.Green - from.Green) * t,
				from.Blue + (to.Blue - from.Blue) * t,
				from.Alpha + (to.Alpha - from.Alpha) * t);
		}

		// ---------------------------------------------------------------------
		// Properties
		// ---------------------------------------------------------------------
		[Range(1, 60)]
		[Display(Name = "RSI series seconds", GroupName = "1. Recall NQ-PF", Order = 2)]
		public int RsiSeriesSeconds { get; set; }

		[Range(2, 50)]
		[Display(Name = "RSI length", GroupName = "1. Recall NQ-PF", Order = 3)]
		public int RsiLength { get; set; }

		[Range(1, 50)]
		[Display(Name = "RSI smooth length", GroupName = "1. Recall NQ-PF", Order = 4)]
		public int RsiSmoothLength { get; set; }

		[Range(5, 300)]
		[Display(Name = "Pivot lookback (chart bars)", GroupName = "1. Recall NQ-PF", Order = 5)]
		public int PivotLookbackBars { get; set; }

		[Range(1, 200)]
		[Display(Name = "Min swing (ticks)", GroupName = "1. Recall NQ-PF", Order = 6)]
		public int MinSwingTicks { get; set; }

		/// <summary>
		/// Width of the touch band on each side of an anchor; a fire needs RSI to cross into it
		/// from outside.
		/// </summary>
		[Display(Name = "Touch tolerance (RSI pts)", GroupName = "1. Recall NQ-PF", Order = 7)]
		public double TouchTolerance { get; set; }

		/// <summary>
		/// No range limit here. ChargePips and ChargeNow floor it at 0.1 and 0.5, and the pad
		/// treats zero or less as no depth charge.
		/// </summary>
		[Display(Name = "Min departure (RSI pts)", Description = "SHORT-bias template: 5.5. Schedule templates use 7.", GroupName = "1. Recall NQ-PF", Order = 8)]
		public double MinDepartureRsi { get; set; }

		[Range(1, 120)]
		[Display(Name = "Min bars after anchor (RSI bars)", Description = "SHORT-bias template: 7. Schedule templates use 9.", GroupName = "1. Recall NQ-PF", Order = 9)]
		public int MinBarsAfterAnchor { get; set; }

		/// <summary>
		/// Counted in pivot-series bars, which are the 1-second series when the chart already runs
		/// at the RSI seconds.
		/// </summary>
		[Range(100, 20000)]
		[Display(Name = "Anchor max age (chart bars)", Description = "Counted on the chart series. 1800 on a 1-minute chart is 30 hours.", GroupName = "1. Recall NQ-PF", Order = 10)]
		public int AnchorMaxAgePrimaryBars { get; set; }

		[Range(0, 36000)]
		[Display(Name = "Cooldown (seconds)", Description = "Minimum wall-clock gap between entries. Rounded up to whole RSI bars, so with a 5-second RSI series it moves in steps of 5. The strategy's own input is in RSI bars: divide by 5 to set it there (60 seconds = 12).", GroupName = "1. Recall NQ-PF", Order = 11)]
		public int CooldownSeconds { get; set; }

		[Display(Name = "Stop loss ($)", Description = "Drives the virtual position that reproduces the strategy's in-trade lock. SHORT-bias template: 225.", GroupName = "1. Recall NQ-PF", Order = 12)]
		public double StopLossDollars { get; set; }

		[Display(Name = "Take profit ($)", Description = "SHORT-bias template: 200.", GroupName = "1. Recall NQ-PF", Order = 13)]
		public double TakeProfitDollars { get; set; }

		[Range(1, 100)]
		[Display(Name = "Order quantity", Description = "Only used to convert dollars to ticks.", GroupName = "1. Recall NQ-PF", Order = 14)]
		public int OrderQuantity { get; set; }

		[Display(Name = "Debug print", Description = "Log every fire and exit to the Output window so you can diff against the strategy's tape.", GroupName = "1. Recall NQ-PF", Order = 15)]
		public bool DebugPrint { get; set; }

		[Display(Name = "Enable schedule filter", Description = "OFF by default — the SHORT-bias template runs 24/7. Turn on only to match a schedule template (4 AM–12 PM / 6 PM–2 AM ET).", GroupName = "1. Recall NQ-PF", Order = 16)]
		public bool EnableScheduleFilter { get; set; }

		[Display(Name = "Block weekend", GroupName = "1. Recall NQ-PF", Order = 17)]
		public bool BlockWeekendTrades { get; set; }

		[Display(Name = "Use Eastern Time", GroupName = "1. Recall NQ-PF", Order = 18)]
		public bool UseEasternTimeForSession { get; set; }

		[Range(0, 23)]
		[Display(Name = "Window 1 start hour", GroupName = "1. Recall NQ-PF", Order = 19)]
		public int Window1StartHour { get; set; }

		[Range(0, 24)]
		[Display(Name = "Window 1 duration (hours)", GroupName = "1. Recall NQ-PF", Order = 20)]
		public int Window1DurationHours { get; set; }

		[Range(0, 23)]
		[Display(Name = "Window 2 start hour", GroupName = "1. Recall NQ-PF", Order = 21)]
		public int Window2StartHour { get; set; }

		[Range(0, 24)]
		[Display(Name = "Window 2 duration (hours)", GroupName = "1. Recall NQ-PF", Order = 22)]
		public int Window2DurationHours { get; set; }

		[Range(4, 30)]
		[Display(Name = "Pad width (bars)", GroupName = "2. Look", Order = 1)]
		public int PadWidth { get; set; }

		/// <summary>
		/// Also the cap for chargeBars and padCharge, and the charge a pad must reach to show
		/// ARMED.
		/// </summary>
		[Range(2, 20)]
		[Display(Name = "Charge pips", Description = "Pips in a charge row. The first lights at the arming threshold, a full row is four times it.", GroupName = "2. Look", Order = 2)]
		public int ChargeMax { get; set; }

		[Range(8, 200)]
		[Display(Name = "Approach ticks", GroupName = "2. Look", Order = 3)]
		public int ApproachTicks { get; set; }

		[Range(5, 80)]
		[Display(Name = "Pad opacity", GroupName = "2. Look", Order = 4)]
		public int PadOpacity { get; set; }

		[Display(Name = "Show HUD", GroupName = "2. Look", Order = 5)]
		public bool ShowHud { get; set; }

		[Display(Name = "Price style", Description = "OFF by default: the chart style owns price. Use Taldeto for bricks or Taldeto Recall Line for the line. These are a fallback for charts running a stock NinjaTrader style, and drawing price here on top of a Taldeto style will ghost it.", GroupName = "2. Look", Order = 6)]
		public TaldetoPriceStyle PriceStyle { get; set; }

		[Range(1, 100)]
		[Display(Name = "Strike marks kept", GroupName = "2. Look", Order = 7)]
		public int MaxStrikeMarks { get; set; }

		[Range(5, 60)]
		[Display(Name = "Pressure bars (tape length)", GroupName = "3. Pressure", Order = 1)]
		public int PressureBars { get; set; }

		[Range(2, 50)]
		[Display(Name = "Pressure speed (EMA)", GroupName = "3. Pressure", Order = 2)]
		public int PressureSpeed { get; set; }

		[Display(Name = "Show tension panel", Description = "Slow charts only. Not drawn on 1-second.", GroupName = "4. Tension panel", Order = 1)]
		public bool ShowCoil { get; set; }

		[Range(40, 260)]
		[Display(Name = "Tension panel height", Description = "Slow charts only. Capped at a third of the chart.", GroupName = "4. Tension panel", Order = 2)]
		public int CoilHeight { get; set; }

		[Range(2, 100)]
		[Display(Name = "ATR period (5s)", Description = "Not drawn. Published on the feed so the auto tool can size an ATR bracket the way the strategy would.", GroupName = "5. Exhaustion (feed only)", Order = 1)]
		public int AtrPeriod { get; set; }

		[Range(2, 100)]
		[Display(Name = "Exhaustion period", Description = "Not drawn. Computed for the feed so the auto tool can test it as a filter.", GroupName = "5. Exhaustion (feed only)", Order = 2)]
		public int ExhaustionPeriod { get; set; }

		[Range(1, 50)]
		[Display(Name = "Exhaustion smooth", GroupName = "5. Exhaustion (feed only)", Order = 3)]
		public int ExhaustionSmooth { get; set; }

		/// <summary>
		/// Compared against the signed exhaustion reading, which runs from -100 to 100.
		/// </summary>
		[Range(10, 95)]
		[Display(Name = "Exhaustion rail", Description = "Signed reading at which the move counts as exhausted. 40 = the usual 70/30.", GroupName = "5. Exhaustion (feed only)", Order = 4)]
		public int ExhaustionRail { get; set; }
	}
}
