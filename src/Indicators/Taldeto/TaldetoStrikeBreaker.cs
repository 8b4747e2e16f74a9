/*
 * On each closed bar the indicator tracks swing highs and lows. When a close takes one out, it
 * builds a zone from one candle between that swing and now, and keeps newest-first lists of bull
 * and bear zones. Zones whose body closes through the far side become breakers and set the
 * direction bias. Bars that overlap a live zone in the bias direction build a charge count. A
 * later close through the zone's edge records a strike, recolours the bar, publishes a snapshot to
 * TaldetoStrikeBreakerFeed and may play a sound. A close-versus-EMA dot tape and a smoothed
 * RSI-style reading are kept beside this and feed OnRender's candles, pad, strike shafts, lower
 * strip and scoring HUD, all gated by EnsureLicense.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using Brush = SharpDX.Direct2D1.Brush;

namespace NinjaTrader.NinjaScript.Indicators.Taldeto
{
    public class TaldetoStrikeBreaker : Indicator
    {
        /// <summary>
        /// Converts 0–255 channels to Color4's 0–1 floats and passes alpha through unchanged;
        /// C(255, 59, 92, 1) gives roughly (1.0, 0.231, 0.361, 1).
        /// </summary>
        private static Color4 C(int r, int g, int b, float a) { return new Color4(r / 255f, g / 255f, b / 255f, a); }
        private Color4 LongCol(float a) { return C(34, 211, 238, a); }
        private Color4 ShortCol(float a) { return C(255, 59, 92, a); }
        private Color4 WaitCol(float a) { return C(245, 183, 0, a); }
        private Color4 HotCol(float a) { return C(255, 255, 255, a); }
        private Color4 InkCol(float a) { return C(6, 14, 22, a); }
        private Color4 DimCol(float a) { return C(128, 156, 178, a); }
        /// <summary>
        /// Follows the sign of bias and falls back to the dim grey while bias is flat.
        /// </summary>
        private Color4 BiasCol(float a) { return bias > 0 ? LongCol(a) : bias < 0 ? ShortCol(a) : DimCol(a); }
        /// <summary>
        /// Amber while the shown pad is neither coiled nor near price; otherwise the pad takes its
        /// own side's colour, whatever the current bias.
        /// </summary>
        private Color4 PadCol(float a) { if (!padCoiled && !padNear) return WaitCol(a); return padIsBull ? LongCol(a) : ShortCol(a); }

        // Taldeto pad geometry
        private readonly List<Block> bullBlocks = new List<Block>();
        /// <summary>
        /// Both lists are newest first, because UpdateStructure inserts at index 0. FirstOverlap
        /// and FirstLive only scan the first ShowBullBlocks or ShowBearBlocks entries.
        /// </summary>
        private readonly List<Block> bearBlocks = new List<Block>();
        /// <summary>
        /// -1 before any swing is confirmed. 0 once the lookback bar was the highest of the window,
        /// 1 once it was the lowest. A new swing level is captured only on the change into that
        /// state.
        /// </summary>
        private int swingSide = -1;
        /// <summary>
        /// NaN until the first swing of each side is seen; the take-out tests in UpdateStructure
        /// skip NaN levels.
        /// </summary>
        private double swingHigh = double.NaN, swingLow = double.NaN;
        private int swingHighBar = 0, swingLowBar = 0;
        /// <summary>
        /// Each captured swing level can produce at most one zone; the flag resets only when a new
        /// swing of that side is captured.
        /// </summary>
        private bool swingHighTaken = false, swingLowTaken = false;
        /// <summary>
        /// Gives every zone a unique tag, which the coil logic compares to tell whether consecutive
        /// bars sit in the same zone.
        /// </summary>
        private int tagSeq = 0;
        private int bias = 0; // 1 long, -1 short, 0 flat

        // coil charge
        private Block coilBlock = null;
        /// <summary>
        /// The strike test runs only when the previous bar ended inside coilBlock, so a strike
        /// needs at least one coil bar before the breakout bar.
        /// </summary>
        private bool wasInside = false;
        /// <summary>
        /// Consecutive bars overlapping the same zone tag, capped at ChargeMax, and reset to 0
        /// whenever price leaves every zone or a strike fires.
        /// </summary>
        private int chargeBars = 0;
        private string lastCoilTag = string.Empty;

        // The verdict: bright shafts where we struck
        private readonly List<StrikeMark> strikes = new List<StrikeMark>();

        // Status capital strip
        private bool printedReady = false;

        // Unlicensed state: one honest line across the live chart
        private bool licenseOk = false;
        private string licenseMsg = "unlicensed";
        private const string LicenseProduct = "taldeto-strike-breaker";

        // live pad state, published at panel scope
        private bool padLive = false;
        /// <summary>
        /// Snapshot of the zone chosen on the last bar update. OnRender reads it, and it is sent to
        /// TaldetoStrikeBreakerFeed.SetLive after every licensed bar.
        /// </summary>
        private double padTop, padBtm, padEdge;
        private int padLeftBar;
        private bool padIsBull, padCoiled, padNear;
        private int padCharge;
        private double lastPx;
        /// <summary>
        /// Static, and incremented with Interlocked, so snapshot sequence numbers are unique across
        /// every instance of this indicator in the process.
        /// </summary>
        private static int strikeSeq = 0;
        private const string StrikeSoundFile = "TaldetoStrike-lightning-whip.wav";

        // pressure: close against its EMA, one dot per bar
        private double pressEma;
        private bool pressSeeded;
        /// <summary>
        /// One entry per processed bar: +1 when the close is at or above the pressure EMA, -1
        /// below. It is capped at 1000, so readers index it from the end.
        /// </summary>
        private readonly List<int> dots = new List<int>();

        // exhaustion filter: signed RSI, display + veto only
        private double tensionAvgUp, tensionAvgDn, tensionSeedUp, tensionSeedDn;
        private int tensionBars;
        private bool tensionReady;
        private double tensionVal;
        private bool tensionSmoothSeeded;

        /// <summary>
        /// Created with infinite lookback so the strip renderer can read any visible bar's value by
        /// absolute index with GetValueAt.
        /// </summary>
        private Series<double> tensionSeries;
        private Series<double> pressSeries;

        // Direct2D brushes created during a render pass, disposed at its end
        private readonly List<IDisposable> junk = new List<IDisposable>();

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "Taldeto Strike Breaker";
                Description = "Taldeto Strike Breaker: pad, coil, strike.";
                // Everything runs on closed bars, so Close[0] is the just-finished bar and a
                // strike is decided once per bar.
                Calculate = Calculate.OnBarClose;
                IsOverlay = true;
                DisplayInDataBox = false;
                DrawOnPricePanel = true;
                PaintPriceMarkers = false;
                IsAutoScale = false;
                IsSuspendedWhileInactive = false;
                // Keeps values for every bar so that old visible bars stay readable when rendered.
                MaximumBarsLookBack = MaximumBarsLookBack.Infinite;
                SwingLookback = 8;
                ShowBullBlocks = 4; ShowBearBlocks = 4;
                MinTicksThrough = 2;
                PadWidth = 16;
                ChargeMax = 6;
                ApproachTicks = 48;
                PadOpacity = 32;
                ShowHud = true; ShowBricks = true;
                MaxStrikeMarks = 24;
                PressureBars = 20; PressureSpeed = 8;
                ShowTension = true; TensionPeriod = 14; TensionSmooth = 3; TensionRail = 40;
                ShowTensionStrip = true; TensionStripHeight = 120;
                ShowPressureLane = true; PressureLaneHeight = 21;
                PlayStrikeSound = true;
            }
            else if (State == State.Configure)
            {
                // All working state lives in fields, so it is cleared here; re-applying or
                // reloading the indicator then starts from empty lists and a flat bias.
                bullBlocks.Clear(); bearBlocks.Clear(); strikes.Clear();
                swingSide = -1; swingHigh = double.NaN; swingLow = double.NaN; swingHighTaken = false; swingLowTaken = false;
                tagSeq = 0; bias = 0; coilBlock = null; wasInside = false; lastCoilTag = string.Empty; chargeBars = 0;
                printedReady = false; padLive = false;
                dots.Clear(); pressEma = 0; pressSeeded = false;
                tensionAvgUp = 0; tensionAvgDn = 0; tensionSeedUp = 0; tensionSeedDn = 0; tensionBars = 0;
                // 50 is the neutral midpoint, which TensionSigned maps to 0.
                tensionReady = false; tensionVal = 50; tensionSmoothSeeded = false;
            }
            else if (State == State.DataLoaded)
            {
                // The series can only be built once bars exist, which is why every reader
                // null-checks them.
                tensionSeries = new NinjaScript.Series<double>(this, MaximumBarsLookBack.Infinite);
                pressSeries = new NinjaScript.Series<double>(this, MaximumBarsLookBack.Infinite);
                RemoveDrawObjects();
                EnsureLicense();
            }
            else if (State == State.Historical)
            {
                // A very high z-order keeps this indicator's drawing above other indicators on the
                // panel.
                SetZOrder(10000); // paint over every other indicator's geometry
            }
            else if (State == State.Realtime)
            {
                // The status line prints once per run, on the first switch to realtime.
                if (!printedReady)
                {
                    printedReady = true;
                    if (EnsureLicense())
                        Print("Taldeto Strike Breaker online  pads=" + bullBlocks.Count + "+" + bearBlocks.Count + "  bias=" + bias);
                    else
                        Print("Taldeto Strike Breaker unlicensed — activate in Tools > Taldeto License Manager.");
                }
            }
        }

        private bool EnsureLicense()
        {
            try
            {
                // A null decision, or one that is not Allowed, counts as unlicensed.
                global::Taldeto.Licensing.LicenseDecision decision = global::Taldeto.Licensing.LicenseGuard.Check(LicenseProduct, null);
                licenseOk = decision != null && decision.Allowed;
                // Uses the decision's message when it has one, otherwise a plain "ok" or
                // "unlicensed".
                licenseMsg = decision == null || string.IsNullOrEmpty(decision.Message) ? (licenseOk ? "ok" : "unlicensed") : decision.Message;
            }
            catch
            {
                // Any exception from the check is treated as unlicensed rather than allowed to
                // break bar processing.
                licenseOk = false;
                licenseMsg = "unlicensed";
            }
            return licenseOk;
        }

        protected override void OnBarUpdate()
        {
            // The check runs on every bar, so the state can change mid-session. An unlicensed bar
            // publishes "no pad" and returns before the EMA, dots or tension are updated, so those
            // stay frozen meanwhile.
            if (!EnsureLicense())
            {
                if (Instrument != null)
                    TaldetoStrikeBreakerFeed.SetLive(Instrument.FullName, false, 0, 0, 0);
                return;
            }
            try
            {
                // Kept for OnRender: the HUD tick distance and the approach arrow's side both use
                // it.
                lastPx = Close[0];

                // EMA with k = 2/(PressureSpeed+1); PressureSpeed 8 gives k ≈ 0.222. It is seeded
                // to the first close, so the first dot is always +1.
                if (!pressSeeded) { pressEma = Close[0]; pressSeeded = true; }
                else { double pk = 2.0 / (PressureSpeed + 1); pressEma += pk * (Close[0] - pressEma); }
                dots.Add(Close[0] >= pressEma ? 1 : -1);
                // Drops the oldest dot once the tape reaches 1000 entries, bounding memory on long
                // charts.
                if (dots.Count > 1000) dots.RemoveAt(0);

                UpdateTension();
                // Written before the lookback guard so the strip has a value for early bars too;
                // TensionSigned returns 0 until the reading is ready.
                if (tensionSeries != null) tensionSeries[0] = TensionSigned();
                if (pressSeries != null) pressSeries[0] = Pressure();

                // High[SwingLookback] needs that many bars of history; the structure and coil
                // logic waits until then.
                if (CurrentBar < SwingLookback + 2) return;

                UpdateStructure();
                UpdateBreakers();

                Block zone = FindCoilZone();
                bool inside = zone != null;
                bool struck = false;
                int dir = 0;
                // Tests the zone the previous bar coiled in, not this bar's zone, and only while
                // the bias still stands on that zone's side, so a zone broken on this bar cannot
                // strike against itself. Example: bias 1, MinTicksThrough 2, TickSize 0.25, Top
                // 100 strikes on any close at or above 100.5. With bias 0 nothing can strike.
                if (wasInside && coilBlock != null && bias == (coilBlock.IsBull ? 1 : -1) && !coilBlock.Spent)
                {
                    double through = MinTicksThrough * TickSize;
                    if (bias > 0 && Close[0] >= coilBlock.Top + through) { struck = true; dir = 1; }
                    else if (bias < 0 && Close[0] <= coilBlock.Btm - through) { struck = true; dir = -1; }
                }

                if (struck)
                {
                    Block hit = coilBlock;
                    // chargeBars is at least 1 whenever wasInside holds, and the floor keeps the
                    // reported power at 1 or more.
                    int power = chargeBars < 1 ? 1 : chargeBars;
                    // A spent zone is skipped by FirstOverlap and FirstLive, so one zone can
                    // strike only once.
                    coilBlock.Spent = true;
                    // A strike still prints when tension blocks its side; Blocked only changes how
                    // it is drawn and reported.
                    strikes.Add(new StrikeMark
                    {
                        Bar = CurrentBar, Px = Close[0], Edge = StrikeEdge(hit), Dir = dir, Power = power,
                        Blocked = TensionBlocks(dir), Tension = TensionSigned()
                    });
                    while (strikes.Count > MaxStrikeMarks) strikes.RemoveAt(0);

                    // Historical strikes are published as well, and the Historical flag lets
                    // consumers tell them apart from live ones.
                    TaldetoStrikeBreakerFeed.Publish(new TaldetoStrikeBreakerSnap
                    {
                        Seq = Interlocked.Increment(ref strikeSeq),
                        FullName = Instrument != null ? Instrument.FullName : string.Empty,
                        Time = Time[0],
                        Bar = CurrentBar,
                        Dir = dir,
                        Px = Close[0],
                        Power = power,
                        PressureVote = PressureVote(),
                        Pressure = Pressure(),
                        TensionReady = tensionReady,
                        TensionBlocks = TensionBlocks(dir),
                        Tension = TensionSigned(),
                        Historical = State != State.Realtime,
                        PadLive = hit != null,
                        PadTop = hit != null ? hit.Top : double.NaN,
                        PadBtm = hit != null ? hit.Btm : double.NaN,
                        PadEdge = hit != null ? StrikeEdge(hit) : double.NaN
                    });

                    BarBrushes[0] = dir > 0 ? Brushes.Aqua : Brushes.OrangeRed;
                    CandleOutlineBrushes[0] = Brushes.White;
                    // The sound only plays for strikes on realtime bars, never while historical
                    // bars load.
                    if (State == State.Realtime && PlayStrikeSound) PlayStrikeWhip();

                    // Clears the coil so the next charge starts from zero. padLive false leaves no
                    // pad drawn until a later bar picks one.
                    coilBlock = null; wasInside = false; lastCoilTag = string.Empty; chargeBars = 0;
                    padLive = false;
                }
                else if (inside)
                {
                    // The same tag continues the count and a different zone restarts it. With
                    // ChargeMax 6, five bars in zone D3 give 1..5, and every further bar stays at
                    // 6.
                    if (zone.Tag == lastCoilTag) chargeBars++;
                    else chargeBars = 1;
                    if (chargeBars > ChargeMax) chargeBars = ChargeMax;
                    lastCoilTag = zone.Tag;
                    coilBlock = zone;
                    wasInside = true;
                    // A flat bias adopts the coiled zone's side, so the next bar's strike test has
                    // a direction.
                    if (bias == 0) bias = zone.IsBull ? 1 : -1;
                    SnapPad(zone, true, true, chargeBars);
                    // Paints the bar white once charge reaches ChargeMax−1; with ChargeMax 6 that
                    // is from the fifth coil bar on.
                    if (chargeBars >= ChargeMax - 1)
                    {
                        BarBrushes[0] = Brushes.White;
                        CandleOutlineBrushes[0] = Brushes.White;
                    }
                }
                else
                {
                    // Leaving every zone discards the charge. The pad falls back to the newest
                    // unbroken, unspent zone on the bias side, flagged near when within
                    // ApproachTicks.
                    coilBlock = null; wasInside = false; lastCoilTag = string.Empty; chargeBars = 0;
                    Block live = FindLivePad();
                    if (live != null) SnapPad(live, false, NearPad(live), 0);
                    else padLive = false;
                }
            }
            catch (Exception ex)
            {
                // An error skips the rest of this bar's logic, but SetLive below still publishes
                // the last pad state.
                Print("Taldeto Strike Breaker error bar " + CurrentBar + ": " + ex.Message);
            }
            // Publishes the live pad state after every licensed bar, including bars that threw.
            if (Instrument != null)
                TaldetoStrikeBreakerFeed.SetLive(Instrument.FullName, padLive, padTop, padBtm, padEdge);
        }

        // --- Taldeto pad geometry ---
        private int PadLeft(Block zone)
        {
            // From the zone's event bar, clamped between 6 bars and the pad width.
            int age = CurrentBar - zone.LocBar;
            // Example: a zone whose candle is 3 bars old gets 6 bars. One 40 bars old with
            // PadWidth 16 gets 16. The CurrentBar bound keeps padLeftBar non-negative, and the
            // floor is 2 bars.
            if (age < 6)  age = 6;
            if (age > PadWidth) age = PadWidth;
            if (age > CurrentBar) age = CurrentBar;
            return age >= 2 ? age : 2;
        }
        private void SnapPad(Block zone, bool coiled, bool near, int charge)
        {
            padLive = true;
            padTop = zone.Top; padBtm = zone.Btm;
            padEdge = StrikeEdge(zone);
            padIsBull = zone.IsBull;
            padCoiled = coiled; padNear = near; padCharge = charge;
            // Stored as an absolute bar index so RenderPad can map it to x on any scroll position.
            padLeftBar = CurrentBar - PadLeft(zone);
        }
        /// <summary>
        /// With SwingLookback 8, bar n−8 is a swing high if its high exceeds the highs of bars
        /// n−7..n, and a swing low if its low is below all their lows.
        /// </summary>
        private void UpdateStructure()
        {
            int n = CurrentBar;
            double hh = High[0], ll = Low[0];
            for (int i = 1; i < SwingLookback; i++) { if (High[i] > hh) hh = High[i]; if (Low[i] < ll) ll = Low[i]; }
            int prev = swingSide;
            // The high test wins when one bar is both the highest and the lowest, and swingSide keeps its
            // old value when neither holds.
            if (High[SwingLookback] > hh) swingSide = 0; else if (Low[SwingLookback] < ll) swingSide = 1;
            // Capturing only on the change of state means repeated confirmations of the same side
            // don't move the level.
            if (swingSide == 0 && prev != 0)
            {
                swingHigh = High[SwingLookback]; swingHighBar = n - SwingLookback; swingHighTaken = false;
            }
            if (swingSide == 1 && prev != 1)
            {
                swingLow = Low[SwingLookback]; swingLowBar = n - SwingLookback; swingLowTaken = false;
            }
            // The first close above the swing high builds a bull zone from the bars between the
            // swing and now; later closes above it are ignored.
            if (!double.IsNaN(swingHigh) && Close[0] > swingHigh && !swingHighTaken)
            {
                swingHighTaken = true;
                var b = BuildBlock(true, n, swingHighBar);
                // The first zone sets bias only when it is flat; breakers in UpdateBreakers
                // override it afterwards.
                if (b != null) { bullBlocks.Insert(0, b); if (bias == 0) bias = 1; }
            }
            if (!double.IsNaN(swingLow) && Close[0] < swingLow && !swingLowTaken)
            {
                swingLowTaken = true;
                var b = BuildBlock(false, n, swingLowBar);
                if (b != null) { bearBlocks.Insert(0, b); if (bias == 0) bias = -1; }
            }
        }
        /// <summary>
        /// Scans the bars strictly between the swing bar and the current bar: the lowest low for a
        /// bull zone, the highest high for a bear zone. The zone is that one candle's full range.
        /// Example: n = 100, swingBar = 92 gives seg = 7, scanning bars 99 down to 93.
        /// </summary>
        private Block BuildBlock(bool isBull, int n, int swingBar)
        {
            // No bar lies between the swing and the break when the swing bar is the previous bar,
            // so no zone is built.
            int seg = n - swingBar - 1;
            if (seg < 1) return null;
            double hi, lo;
            int locBar = n - 1;
            if (isBull)
            {
                // Starting lo at High[1] means bar 1 always qualifies on the first pass. The <=
                // test then lets an equal, older low take over, so ties go to the older candle.
                lo = High[1]; hi = Low[1];
                for (int i = 1; i <= seg; i++)
                    if (Low[i] <= lo) { lo = Low[i]; hi = High[i]; locBar = n - i; }
            }
            else
            {
                hi = Low[1]; lo = High[1];
                for (int i = 1; i <= seg; i++)
                    if (High[i] >= hi) { hi = High[i]; lo = Low[i]; locBar = n - i; }
            }
            // A candle with no range gives hi == lo and yields no zone; the tag counter isn't
            // advanced in that case.
            if (hi <= lo) return null;
            tagSeq++;
            // Tags are "D" or "S" plus the sequence, so they never repeat within a run.
            return new Block { Top = hi, Btm = lo, LocBar = locBar, IsBull = isBull, Tag = (isBull ? "D" : "S") + tagSeq };
        }
        private void UpdateBreakers()
        {
            // Walks backwards so RemoveAt doesn't skip the entry that slides into the removed
            // slot.
            for (int i = bullBlocks.Count - 1; i >= 0; i--)
            {
                var b = bullBlocks[i];
                // The lower end of the body must pass the bottom, so a wick alone doesn't break a
                // bull zone. A break flips bias short, and a later close back above the top
                // retires the zone.
                if (!b.Breaker && Math.Min(Close[0], Open[0]) < b.Btm) { b.Breaker = true; bias = -1; }
                else if (b.Breaker && Close[0] > b.Top) bullBlocks.RemoveAt(i); // busted AND reclaimed: retired
            }
            for (int i = bearBlocks.Count - 1; i >= 0; i--)
            {
                var b = bearBlocks[i];
                // Mirror of the bull case: the body's upper end above Top breaks it and flips bias
                // long, and a close back below Btm removes it.
                if (!b.Breaker && Math.Max(Close[0], Open[0]) > b.Top) { b.Breaker = true; bias = 1; }
                else if (b.Breaker && Close[0] < b.Btm) bearBlocks.RemoveAt(i);
            }
        }
        /// <summary>
        /// Only the bias side is searched; with a flat bias, bull zones are tried before bear
        /// zones.
        /// </summary>
        private Block FindCoilZone()
        {
            if (bias > 0) return FirstOverlap(bullBlocks, ShowBullBlocks);
            if (bias < 0) return FirstOverlap(bearBlocks, ShowBearBlocks);
            return FirstOverlap(bullBlocks, ShowBullBlocks) ?? FirstOverlap(bearBlocks, ShowBearBlocks);
        }
        private Block FirstOverlap(List<Block> list, int show)
        {
            // The window counts breaker and spent zones still in the list, so they use up search
            // slots while being skipped.
            int m = Math.Min(show, list.Count);
            for (int i = 0; i < m; i++)
            {
                var b = list[i];
                // Inclusive overlap: a bar whose range just touches the zone's edge counts as
                // inside.
                if (!b.Breaker && !b.Spent && High[0] >= b.Btm && Low[0] <= b.Top) return b;
            }
            return null;
        }
        private Block FindLivePad()
        {
            if (bias > 0) return FirstLive(bullBlocks, ShowBullBlocks);
            if (bias < 0) return FirstLive(bearBlocks, ShowBearBlocks);
            return FirstLive(bullBlocks, ShowBullBlocks) ?? FirstLive(bearBlocks, ShowBearBlocks);
        }
        private Block FirstLive(List<Block> list, int show)
        {
            int m = Math.Min(show, list.Count);
            for (int i = 0; i < m; i++)
            {
                var b = list[i];
                if (!b.Breaker && !b.Spent) return b;
            }
            return null;
        }
        /// <summary>
        /// Distance is 0 inside the zone. Example: Top 100, close 105, TickSize 0.25, ApproachTicks
        /// 48 gives a 12-point limit, so the pad is near.
        /// </summary>
        private bool NearPad(Block zone)
        {
            if (zone == null) return false;
            double dist = Close[0] > zone.Top ? Close[0] - zone.Top : Close[0] < zone.Btm ? zone.Btm - Close[0] : 0;
            return dist <= ApproachTicks * TickSize;
        }
        /// <summary>
        /// A bull zone strikes upward through its Top and a bear zone downward through its Btm, so
        /// that is the edge drawn and reported.
        /// </summary>
        private double StrikeEdge(Block zone) { return zone.IsBull ? zone.Top : zone.Btm; }

        // --- Presentation primitives ---
        private Brush B(Color4 c) { var b = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, c); junk.Add(b); return b; }
        /// <summary>
        /// Every primitive gets its brush from B, which needs RenderTarget and queues the brush in
        /// junk. These helpers therefore only work inside OnRender. Zero or negative sizes draw
        /// nothing.
        /// </summary>
        private void Fill(float x, float y, float w, float h, Color4 c)
        {
            if (w <= 0 || h <= 0) return;
            RenderTarget.FillRectangle(new RectangleF(x, y, w, h), B(c));
        }
        private void Frame(float x, float y, float w, float h, Color4 c, float thick)
        {
            if (w <= 0 || h <= 0) return;
            RenderTarget.DrawRectangle(new RectangleF(x, y, w, h), B(c), thick);
        }
        /// <summary>
        /// Corner radius is fixed at 3 px, and the outline is skipped when thick is 0.
        /// </summary>
        private void Round(float x, float y, float w, float h, Color4 fill, Color4 edge, float thick)
        {
            var rr = new RoundedRectangle { Rect = new RectangleF(x, y, w, h), RadiusX = 3, RadiusY = 3 };
            RenderTarget.FillRoundedRectangle(rr, B(fill));
            if (thick > 0) RenderTarget.DrawRoundedRectangle(rr, B(edge), thick);
        }
        private void Seg(float x1, float y1, float x2, float y2, Color4 c, float thick)
        {
            RenderTarget.DrawLine(new Vector2(x1, y1), new Vector2(x2, y2), B(c), thick);
        }

        /// <summary>
        /// align 0 anchors x at the left, 1 at the centre and 2 at the right, using the measured
        /// width. The layout box is 900 px wide. The shadow is ink offset 1.4 px down-right. It
        /// returns the width, or 0 for empty text.
        /// </summary>
        private float Txt(string s, float x, float y, float size, Color4 c, int align, bool shadow)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            var f = new TextFormat(Core.Globals.DirectWriteFactory, "Consolas", FontWeight.Bold, FontStyle.Normal, size);
            var lay = new TextLayout(Core.Globals.DirectWriteFactory, s, f, 900, size * 2.2f);
            float w = lay.Metrics.Width;
            float ox = align == 2 ? -w : align == 1 ? -w * 0.5f : 0f;
            if (shadow) RenderTarget.DrawTextLayout(new Vector2(x + ox + 1.4f, y + 1.4f), lay, B(InkCol(0.85f)), DrawTextOptions.NoSnap);
            RenderTarget.DrawTextLayout(new Vector2(x + ox, y), lay, B(c), DrawTextOptions.NoSnap);
            // The text objects are created per call and disposed here; their brushes go through
            // junk.
            lay.Dispose(); f.Dispose();
            return w;
        }

        // A directional arrow: stem ending in a pointed head, so the eye reads direction not just position.
        private void Arrow(float cx, float cy, float size, bool pointUp, Color4 c)
        {
            // Screen y grows downward, so dir 1 sends the head strokes below the tip and makes an
            // upward caret. The stem is 1.9×size long and starts 0.35×size behind the tip.
            float dir = pointUp ? 1f : -1f;
            float tail = Math.Max(2.5f, size * 0.5f);
            float th = size * 1.9f;
            float baseY = pointUp ? cy + size * 0.35f : cy - size * 0.35f - th;
            // A faint white halo one pixel larger than the stem sets it off on dark fills.
            Fill(cx - tail * 0.5f - 1f, baseY - 1f, tail + 2f, th + 2f, HotCol(0.12f));
            Fill(cx - tail * 0.5f, baseY, tail, th, c);           // stem
            Seg(cx, cy, cx - size, cy + dir * size, c, 4.0f);      // head left
            Seg(cx, cy, cx + size, cy + dir * size, c, 4.0f);      // head right
            Seg(cx, cy, cx - size * 0.55f, cy + dir * size * 0.55f, HotCol(0.95f), 1.6f);
            Seg(cx, cy, cx + size * 0.55f, cy + dir * size * 0.55f, HotCol(0.95f), 1.6f);
        }

        // --- Master candles ---
        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            // Rendering needs a live chart and at least two bars; otherwise nothing is drawn.
            if (Bars == null || ChartBars == null || RenderTarget == null || ChartPanel == null || Bars.Count < 2) return;

            // The antialias mode is changed for this pass and restored in finally, so other
            // drawing keeps its own setting.
            AntialiasMode prev = RenderTarget.AntialiasMode;
            RenderTarget.AntialiasMode = AntialiasMode.PerPrimitive;
            try
            {
                // Unlicensed charts get only the centred notice.
                if (!EnsureLicense()) { RenderUnlicensed(); return; }
                // Draw order sets layering: candles, pad, strike shafts, strip, then the HUD on
                // top.
                if (ShowBricks) RenderBricks(chartControl, chartScale);
                RenderPad(chartControl, chartScale);
                RenderStrikes(chartControl, chartScale);
                RenderTensionStrip(chartControl);
                if (ShowHud) RenderHud();
            }
            catch (Exception ex) { Print("Taldeto Strike Breaker render: " + ex.Message); }
            finally
            {
                RenderTarget.AntialiasMode = prev;
                // Each brush is disposed separately, with errors ignored, so one failure doesn't
                // keep the rest alive; the list is then emptied for the next pass.
                for (int i = 0; i < junk.Count; i++) { try { junk[i].Dispose(); } catch { } }
                junk.Clear();
            }
        }

        /// <summary>
        /// Bar spacing less 2.2 px, clamped to 3–26 px; BarDistance 10 gives 7.8.
        /// </summary>
        private float BarW(ChartControl cc) { float w = (float)cc.Properties.BarDistance - 2.2f; return w < 3 ? 3 : (w > 26 ? 26 : w); }

        private void RenderBricks(ChartControl cc, ChartScale cs)
        {
            int i0 = ChartBars.FromIndex, i1 = ChartBars.ToIndex;
            // Clamps the visible range to existing bars before indexing.
            if (i0 < 0) i0 = 0; if (i1 >= Bars.Count) i1 = Bars.Count - 1;
            float bw = BarW(cc), hw = bw * 0.5f;
            float wickW = Math.Max(1.4f, bw * 0.16f);
            for (int i = i0; i <= i1; i++)
            {
                float x = cc.GetXByBarIndex(ChartBars, i);
                double o = Bars.GetOpen(i), c = Bars.GetClose(i);
                float yH = cs.GetYByValue(Bars.GetHigh(i));
                float yL = cs.GetYByValue(Bars.GetLow(i));
                float yO = cs.GetYByValue(o);
                float yC = cs.GetYByValue(c);
                bool up = c >= o;
                Color4 cup = C(26, 178, 214, 0.95f), cup2 = C(125, 240, 255, 0.95f);
                Color4 cdn = C(34, 54, 82, 0.95f), cdn2 = C(78, 120, 160, 0.95f);
                Color4 body = up ? cup : cdn, wick = up ? cup2 : cdn2;
                // Override brushes set in OnBarUpdate (strike, charge and white outline colours)
                // win over the palette. They belong to the chart and are never added to junk.
                var ol = cc.GetBarOverrideBrush(ChartBars, i);
                var oln = cc.GetCandleOutlineOverrideBrush(ChartBars, i);
                // The wick is at least 1 px tall and the body at least 2 px, so doji and flat bars
                // stay visible.
                RenderTarget.FillRectangle(new RectangleF(x - wickW * 0.5f, Math.Min(yH, yL), wickW, Math.Max(1, Math.Abs(yL - yH))), oln ?? B(wick));
                float top = Math.Min(yO, yC), bh = Math.Max(2, Math.Abs(yC - yO));
                var bodyRect = new RectangleF(x - hw, top, bw, bh);
                RenderTarget.FillRectangle(bodyRect, ol ?? B(body));
                RenderTarget.DrawRectangle(bodyRect, oln ?? B(wick), 1.1f);
            }
        }

        /// <summary>
        /// The pad runs from padLeftBar, clamped to the first visible bar, to the right edge of the
        /// panel. It is pulled left when that would leave it narrower than 30 px.
        /// </summary>
        private void RenderPad(ChartControl cc, ChartScale cs)
        {
            if (!padLive) return;
            int ci = padLeftBar;
            if (ci < ChartBars.FromIndex) ci = ChartBars.FromIndex;
            if (ci > Bars.Count - 1) ci = Bars.Count - 1;
            if (ci < 0) return;
            float x = cc.GetXByBarIndex(ChartBars, ci) - BarW(cc);
            float panL = ChartPanel.X, panR = ChartPanel.X + ChartPanel.W - 3;
            if (x < panL + 2) x = panL + 2;
            if (panR - x < 30) x = Math.Max(panL + 2, panR - 30);

            float yT = cs.GetYByValue(padTop), yB = cs.GetYByValue(padBtm);
            // Swaps in case the scale maps prices inverted, so yT is always the upper pixel row.
            if (yB < yT) { float t = yT; yT = yB; yB = t; }
            float h = Math.Max(4, yB - yT);
            float w = panR - x;

            // Fill strength by state: coiled 0.30, near 0.20, standby 0.11, scaled by
            // PadOpacity/32 and capped at 0.42. PadOpacity 64 on a coiled pad gives 0.60, capped
            // to 0.42.
            float bright = padCoiled ? 0.30f : padNear ? 0.20f : 0.11f;
            bright *= PadOpacity / 32f; if (bright > 0.42f) bright = 0.42f;
            Fill(x - 5, yT - 5, w + 10, h + 10, PadCol(bright * 0.22f));

            // Eight bands fade away from the strike edge: bull pads are brightest at the top, bear
            // pads at the bottom.
            float bandH = h / 8f;
            for (int s = 0; s < 8; s++)
            {
                float f = 1.0f - s / 8f;
                float y = padIsBull ? yT + s * bandH : yB - (s + 1) * bandH;
                Fill(x, y, w, bandH + 0.6f, PadCol(bright * f));
            }
            Frame(x, yT, w, h, PadCol(0.5f), 1.2f);

            // A soft 8 px band plus a 3 px line marks the strike edge, fully opaque while coiling.
            float ey = cs.GetYByValue(padEdge);
            Fill(x, ey - 4, w, 8, PadCol(0.16f));
            Fill(x, ey - 1.5f, w, 3, PadCol(padCoiled ? 1.0f : 0.85f));

            // Corner brackets up to 14 px long or 30% of the width, with vertical legs at most 40%
            // of the height.
            float cl = Math.Min(14, w * 0.30f), ct = Math.Min(cl, h * 0.4f);
            var cm = PadCol(0.95f);
            Seg(x, yT, x + cl, yT, cm, 2.6f); Seg(x, yT, x, yT + ct, cm, 2.6f);
            Seg(x + w, yT, x + w - cl, yT, cm, 2.6f); Seg(x + w, yT, x + w, yT + ct, cm, 2.6f);
            Seg(x, yB, x + cl, yB, cm, 2.6f); Seg(x, yB, x, yB - ct, cm, 2.6f);
            Seg(x + w, yB, x + w - cl, yB, cm, 2.6f); Seg(x + w, yB, x + w, yB - ct, cm, 2.6f);

            if (padCoiled)
            {
                // Pips and charge label sit just inside the strike-edge side of the pad.
                float px = x + 10, py = padIsBull ? yT + 8 : yB - 14;
                PipRow(px, py, padCharge, 15, 6);
                string lab = padCharge >= ChargeMax ? "ARMED" : "CHARGE " + padCharge + "/" + ChargeMax;
                Txt(lab, px, padIsBull ? py + 10 : py - 18, 13, padCharge >= ChargeMax ? HotCol(1f) : PadCol(1f), 0, true);
            }
            else
            {
                string lab = padNear ? "APPROACH" : "STANDBY";
                Txt(lab, x + 8, padIsBull ? yT + 6 : yB - 20, 12, PadCol(0.95f), 0, true);
            }
            // The edge price is right-aligned at the panel edge, just above the edge line.
            Txt(padEdge.ToString("0.##"), panR - 6, ey - 17, 13, PadCol(1f), 2, true);

            // While approaching, the arrow sits on price's side of the edge and points toward it.
            // Price above the edge draws a down arrow above the line.
            if (!padCoiled && padNear)
            {
                float arrowX = panR - 46;
                bool above = cs.GetYByValue(lastPx) < ey;
                Arrow(arrowX, above ? ey - 11 : ey + 11, 7, !above, PadCol(1f));
            }
        }

        /// <summary>
        /// Draws ChargeMax slots spaced w+3 apart. Lit slots take the pad colour and turn white
        /// once the count is full; unlit slots are outlines.
        /// </summary>
        private void PipRow(float x, float y, int lit, float w, float h)
        {
            for (int i = 0; i < ChargeMax; i++)
            {
                float px = x + i * (w + 3);
                if (i < lit)
                {
                    Fill(px - 1, y - 1, w + 2, h + 2, HotCol(0.16f));
                    Fill(px, y, w, h, lit >= ChargeMax ? HotCol(1f) : PadCol(1f));
                }
                else Frame(px, y, w, h, DimCol(0.45f), 1f);
            }
        }

        // --- Strikes ---
        private void RenderStrikes(ChartControl cc, ChartScale cs)
        {
            // Only strikes still in the list, within two bars or 40 px of the visible area, are
            // drawn.
            if (strikes.Count == 0) return;
            float topY = ChartPanel.Y, botY = ChartPanel.Y + ChartPanel.H;
            float panL = ChartPanel.X, panR = ChartPanel.X + ChartPanel.W;
            float bw = BarW(cc);
            for (int i = 0; i < strikes.Count; i++)
            {
                var s = strikes[i];
                if (s.Bar < ChartBars.FromIndex - 2 || s.Bar > ChartBars.ToIndex + 2) continue;
                float x = cc.GetXByBarIndex(ChartBars, s.Bar);
                if (x < panL - 40 || x > panR + 40) continue;
                bool up = s.Dir > 0;
                // Full-charge strikes draw at full strength, weaker ones at 72%.
                float fb = s.Power >= ChargeMax ? 1f : 0.72f;
                Color4 lit = s.Blocked ? DimCol(1f) : (up ? LongCol(1f) : ShortCol(1f));
                float bodyY = cs.GetYByValue(s.Px);
                float edgeY = cs.GetYByValue(s.Edge);

                float tailW = Math.Max(3, bw * 0.55f);
                // A tension-blocked strike gets a dim dashed shaft, 8 px on and 15 px off, in
                // place of the glow.
                if (s.Blocked)
                {
                    // Exhausted: a thinner, dead-looking shaft top to bottom.
                    float dw = Math.Max(2, tailW * 0.34f);
                    for (float y = topY; y < botY; y += 15) Fill(x - dw * 0.5f, y, dw, 8, DimCol(0.30f));
                }
                else
                {
                    // Three nested translucent columns form a full-height glow. A brighter core
                    // spans 120 px each side of the strike close, clipped to the panel.
                    Fill(x - tailW * 2.6f, topY, tailW * 5.2f, botY - topY, up ? LongCol(0.05f * fb) : ShortCol(0.05f * fb));
                    Fill(x - tailW * 1.4f, topY, tailW * 2.8f, botY - topY, up ? LongCol(0.11f * fb) : ShortCol(0.11f * fb));
                    Fill(x - tailW * 0.5f, topY, tailW, botY - topY, up ? LongCol(0.30f * fb) : ShortCol(0.30f * fb));
                    float span = 120f;
                    float fy = Math.Max(topY, bodyY - span);
                    float fh = Math.Min(botY, bodyY + span) - fy;
                    Fill(x - tailW * 0.5f, fy, tailW, fh, up ? LongCol(0.62f * fb) : ShortCol(0.62f * fb));
                    Fill(x - tailW * 0.18f, fy, Math.Max(1.4f, tailW * 0.36f), fh, HotCol(0.55f * fb));
                }

                // The edge ray runs at least 80 px or eight bar widths, stopping 2 px short of the
                // panel's right edge.
                float rEnd = Math.Min(panR - 2, x + Math.Max(80f, bw * 8f));
                Seg(x, edgeY, rEnd, edgeY, s.Blocked ? DimCol(0.35f) : (up ? LongCol(0.45f) : ShortCol(0.45f)), 1.6f);
                Seg(x, edgeY, Math.Min(rEnd, x + 46), edgeY, lit, 2.6f);
                Seg(x - 13, bodyY, x + 13, bodyY, lit, 3.2f);
                Seg(x, bodyY - 13, x, bodyY + 13, lit, 3.2f);
                Seg(x - 6, bodyY, x + 6, bodyY, HotCol(1f), 1.4f);
                Seg(x, bodyY - 6, x, bodyY + 6, HotCol(1f), 1.4f);
                // Arrow points the way we read: up over a top, down under a floor.
                Arrow(x, up ? bodyY - 26 : bodyY + 26, 10, up, lit);

                // The label sits above up strikes and below down strikes, clamped so the pill
                // stays inside the panel.
                float cy = up ? bodyY - 64 : bodyY + 42;
                if (cy < topY + 4) cy = topY + 4;
                if (cy > botY - 26) cy = botY - 26;
                float pillW = 96;
                Round(x - pillW * 0.5f, cy, pillW, 22, InkCol(0.88f), lit, 1.6f);
                Txt("STRIKE", x - 10, cy + 3, 14, lit, 1, false);
                // Power text is white only for full-charge strikes that aren't blocked.
                Txt("x" + s.Power, x + 33, cy + 4, 12, s.Blocked ? DimCol(0.8f) : (s.Power >= ChargeMax ? HotCol(1f) : DimCol(1f)), 1, false);
                if (s.Blocked) Txt("EXHAUSTED", x, cy + 23, 10, WaitCol(0.95f), 1, true);
            }
        }

        // =========================================================
        // TENSION ROW
        //
        // Signed internal read: + favors long, - favors short.
        // =========================================================

        private void UpdateTension()
        {
            // Wilder-style RSI. With TensionPeriod 14, changes 1–12 are only summed. At change 13
            // that sum is divided by 14 to seed the averages. After that each average becomes
            // (avg×13 + new)/14. Bar 0 is skipped because it has no previous close.
            if (CurrentBar < 1) return;
            double ch = Close[0] - Close[1];
            double gain = ch > 0 ? ch : 0, loss = ch < 0 ? -ch : 0;
            tensionBars++;
            if (tensionBars < TensionPeriod - 1)
            {
                tensionSeedUp += gain; tensionSeedDn += loss;
                return;
            }
            if (tensionBars == TensionPeriod - 1)
            {
                tensionSeedUp += gain; tensionSeedDn += loss;
                tensionAvgUp = tensionSeedUp / TensionPeriod;
                tensionAvgDn = tensionSeedDn / TensionPeriod;
            }
            else
            {
                tensionAvgUp = (tensionAvgUp * (TensionPeriod - 1) + gain) / TensionPeriod;
                tensionAvgDn = (tensionAvgDn * (TensionPeriod - 1) + loss) / TensionPeriod;
            }
            // No average loss gives 100, which also covers a run with no change at all.
            double rsi = tensionAvgDn <= 0 ? 100 : 100 - 100 / (1 + tensionAvgUp / tensionAvgDn);
            // The RSI is then EMA-smoothed with k = 2/(TensionSmooth+1). TensionSmooth 1 gives k =
            // 1, which passes the raw RSI through.
            if (!tensionSmoothSeeded) { tensionVal = rsi; tensionSmoothSeeded = true; }
            else { double ak = 2.0 / (TensionSmooth + 1); tensionVal += ak * (rsi - tensionVal); }
            tensionReady = true;
        }
        // signed reading: 0 is balance, +100 and -100 the extremes
        private double TensionSigned() { return tensionReady ? (tensionVal - 50) * 2 : 0; }
        /// <summary>
        /// With TensionRail 40, a signed reading of +40 or more (RSI ≥ 70) blocks longs and −40 or
        /// less (RSI ≤ 30) blocks shorts. It never blocks while the row is hidden, the reading is
        /// warming up, or dir is 0.
        /// </summary>
        private bool TensionBlocks(int dir)
        {
            if (!ShowTension || !tensionReady || dir == 0) return false;
            double s = TensionSigned();
            if (dir > 0 && s >= TensionRail) return true;       // stretched: long exhausted
            if (dir < 0 && s <= -TensionRail) return true;      // stretched: short exhausted
            return false;
        }

        // =========================================================
        // CAPITAL-READABLE OUTPUT
        // =========================================================
        private string HudSymbol()
        {
            // An empty symbol is shown if the instrument or its master is missing or throws.
            try { return Instrument != null && Instrument.MasterInstrument != null ? Instrument.MasterInstrument.Name : string.Empty; }
            catch { return string.Empty; }
        }
        // One honest block, no fake data, panel-centred
        private void RenderUnlicensed()
        {
            // Text height is 13% of the smaller panel side, clamped to 36–84 px. The box is at
            // most 14 heights or 86% of the panel wide.
            if (ChartPanel == null || RenderTarget == null) return;
            float cx = ChartPanel.X + ChartPanel.W * 0.5f, cy = ChartPanel.Y + ChartPanel.H * 0.46f;
            float h = Math.Min(ChartPanel.W, ChartPanel.H) * 0.13f;
            if (h < 36) h = 36; if (h > 84) h = 84;
            float w = Math.Min(ChartPanel.W * 0.86f, h * 14);
            float bh = h * 2.15f;
            // A zero-alpha edge with thickness 0 means the box is drawn without an outline.
            Round(cx - w * 0.5f, cy - h * 0.85f, w, bh, InkCol(0.42f), WaitCol(0), 0);
            Txt("License not active", cx, cy - h * 0.55f, h, WaitCol(0.88f), 1, true);
            Txt("Activate in Tools  >  Taldeto License Manager", cx, cy + h * 0.72f, Math.Max(14, h * 0.26f), DimCol(0.92f), 1, true);
        }
        // Pass rule when the tension row is on: struct yes, press same, tens same.
        // Without it: struct yes, press same.
        private void Verdict(out int dir, out int score, out int scoreMax, out bool blocked)
        {
            // Direction comes from bias, or from the pressure vote when flat, with one point each
            // for structure, pressure and an unblocked, ready tension. Example: bias 1, pressure
            // 1, signed tension 20, rail 40 gives 3/3. Tension 45 blocks and gives 2/3. A flat
            // bias caps the score one short of the maximum.
            int press = PressureVote();
            dir = bias != 0 ? bias : press;
            scoreMax = ShowTension ? 3 : 2;
            score = 0; blocked = false;
            if (dir == 0) return;
            if (bias == dir) score++;
            if (press == dir) score++;
            if (ShowTension)
            {
                blocked = TensionBlocks(dir);
                if (tensionReady && !blocked) score++;
            }
        }

        // Honest tally across the recent tape.
        private int PressureGreen(int count)
        {
            // Counts positive dots among the last count entries; indices before the start of the
            // tape are skipped.
            int n = 0;
            for (int i = dots.Count - count; i < dots.Count; i++)
                if (i >= 0 && dots[i] > 0) n++;
            return n;
        }

        /// <summary>
        /// A filled square marks a lit row and an outline an unlit one. Label, vote and
        /// right-aligned reason sit at fixed offsets across the width w.
        /// </summary>
        private void HudRow(float x, float y, float w, string label, string vote, string reason, Color4 col, bool lit)
        {
            if (lit) Fill(x, y + 3, 8, 8, col);
            else Frame(x + 0.5f, y + 3.5f, 7, 7, DimCol(0.50f), 1);
            Txt(label, x + 15, y + 2, 10, DimCol(0.95f), 0, false);
            Txt(vote, x + 88, y + 0, 13, col, 0, false);
            Txt(reason, x + w, y + 2, 10, DimCol(0.80f), 2, false);
        }

        // --- TENSION STRIP ---
        // Bottom of the price panel, bar by bar: a two-way column from the midline.
        private float StripBottom() { return ChartPanel.Y + ChartPanel.H - 20f; }
        /// <summary>
        /// The strip sits 20 px above the panel bottom and is TensionStripHeight tall; the HUD is
        /// placed above it.
        /// </summary>
        private float StripTopY() { return StripBottom() - TensionStripHeight; }

        /// <summary>
        /// Both the tension row and the strip switch must be on, and the series must exist.
        /// </summary>
        private bool StripLive()
        {
            return ShowTension && ShowTensionStrip && tensionSeries != null;
        }


        // Recorded pressure dot for a bar, +1 green / -1 red / 0 unknown, matching index by age.
        private int DotAt(int idx)
        {
            // Maps an absolute bar index to the dot tape by age from the current bar, assuming one
            // dot per processed bar. It returns 0 outside the tape.
            int k = dots.Count - 1 - (CurrentBar - idx);
            if (k < 0 || k >= dots.Count) return 0;
            return dots[k];
        }

        // Mean of the recent dots: +1 all above the EMA, -1 all below.
        private double Pressure()
        {
            // Mean of the last PressureBars dots. Example: 20 bars with 14 above and 6 below gives
            // 8/20 = 0.4.
            int n = Math.Min(PressureBars, dots.Count);
            if (n < 1) return 0;
            int sum = 0;
            for (int i = dots.Count - n; i < dots.Count; i++) sum += dots[i];
            return (double)sum / n;
        }

        private int PressureVote()
        {
            double p = Pressure();
            // ±0.25 is the vote threshold. Over 20 bars, 13 above (sum 6, 0.3) votes long, while
            // 12 above (0.2) stays flat.
            return p >= 0.25 ? 1 : p <= -0.25 ? -1 : 0;
        }

        /// <summary>
        /// Reserves a pressure lane of PressureLaneHeight px at the bottom of the strip and a 3 px
        /// gap. The rest holds tension columns growing up or down from a midline.
        /// </summary>
        private void RenderTensionStrip(ChartControl cc)
        {
            if (!StripLive()) return;
            float bottomY = StripBottom();
            float topY = StripTopY();
            // Skipped when the strip would reach above the panel top, and also when less than 14
            // px remains for columns.
            if (topY < ChartPanel.Y + 20) return;

            float stH = TensionStripHeight;
            float w = ChartPanel.W;
            float gap = 3;
            float lane = ShowPressureLane ? PressureLaneHeight : 0;
            float tensBottom = bottomY - lane;
            float usH = (ShowPressureLane ? tensBottom - gap : bottomY) - topY;
            if (usH < 14) return;
            float mid = topY + usH * 0.5f;
            float halfRoom = usH * 0.5f - 3;
            // span = rail/0.75, so a reading equal to the rail fills 75% of the half-height,
            // exactly on the amber rail lines. Rail 40 gives span ≈ 53.3, and a reading of 40
            // gives mag 0.75.
            float span = TensionRail / 0.75f;

            // Backdrop, rail markers at three quarters of the room, midline.
            Fill(ChartPanel.X, topY, w, stH, InkCol(0.52f));
            Fill(ChartPanel.X, topY, w, 1, DimCol(0.20f));
            float railOffset = halfRoom * 0.75f;
            Fill(ChartPanel.X, mid - railOffset, w, 1.0f, WaitCol(0.22f));
            Fill(ChartPanel.X, mid + railOffset, w, 1.0f, WaitCol(0.22f));
            Fill(ChartPanel.X, mid - 0.6f, w, 1.2f, DimCol(0.8f));

            int i0 = ChartBars.FromIndex, i1 = ChartBars.ToIndex;
            if (i0 < 0) i0 = 0;
            if (i1 >= Bars.Count) i1 = Bars.Count - 1;
            float bw = BarW(cc);
            float barPitch = (float)cc.Properties.BarDistance;
            // A floor of 1 px keeps the lane blocks from vanishing when bars are packed tightly.
            if (barPitch < 1) barPitch = 1;
            for (int i = i0; i <= i1; i++)
            {
                float x = cc.GetXByBarIndex(ChartBars, i);

                // PRESSURE LANE: one block per bar, blended from dim toward the
                // side's colour by the pressure's magnitude.
                if (ShowPressureLane && pressSeries != null)
                {
                    try
                    {
                        // The colour blends from dim toward the side colour by |pressure|/0.6, so
                        // 0.6 or more gives full colour.
                        if (pressSeries.IsValidDataPointAt(i))
                        {
                            double pv = pressSeries.GetValueAt(i);
                            float ph = (float)(Math.Abs(pv) / 0.6); if (ph > 1) ph = 1;
                            Color4 pf = pv >= 0 ? LongCol(1f) : ShortCol(1f);
                            Fill(x - barPitch * 0.5f, tensBottom, barPitch + 1f, lane, Mix(DimCol(0.55f), pf, ph));
                        }
                    }
                    catch { }
                }

                double v;
                try { if (!tensionSeries.IsValidDataPointAt(i)) continue; v = tensionSeries.GetValueAt(i); }
                catch { continue; }
                // Zero readings, which include every bar before tension was ready, draw no column.
                if (v == 0) continue;
                bool up = v >= 0;
                float mag = (float)(Math.Abs(v) / span); if (mag > 1) mag = 1;
                float bh = mag * halfRoom;
                // Any nonzero reading draws at least 2 px.
                if (bh < 2) bh = 2;
                float by = up ? mid - bh : mid;
                Color4 col = up ? LongCol(1f) : ShortCol(1f);
                // Columns darken toward ink as the reading nears the rail and get an outline past
                // 0.25 drain. Example with rail 40: a reading of 32 gives drain 0.5.
                float drain = DrainAt(i);
                Fill(x - bw * 0.5f, by, bw, bh, drain > 0 ? Mix(col, InkCol(0.92f), drain) : col);
                if (drain > 0.25f) Frame(x - bw * 0.5f + 0.5f, by + 0.5f, bw - 1, bh - 1, col, 1);
            }

            float rx = ChartPanel.X + w - 6;
            // The label turns amber when the current reading is at or past the rail on either
            // side.
            Txt(tensionReady ? "TENSION  " + TensionReading() : "TENSION", rx, topY + 3, 12,
                tensionReady && Math.Abs(TensionSigned()) >= TensionRail ? WaitCol(1f) : DimCol(0.95f), 2, true);
            if (ShowPressureLane)
                Txt("PRESSURE", rx, tensBottom - 14, 10, DimCol(0.85f), 2, true);
        }

        // Verdict pill, structure/pressure/tension rows and charge pips, bottom-left;
        // reads out structure vote and spacing.
        private void RenderHud()
        {
            float panL = ChartPanel.X;
            float w = 306;
            float x = panL + 14, x0 = x + 12, x1 = x + w - 12, tw = w - 24;

            int dir, score, scoreMax;
            bool blocked;
            Verdict(out dir, out score, out scoreMax, out blocked);
            // The verdict lights only at full score with a direction.
            bool lit = dir != 0 && score >= scoreMax;
            // Amber marks a tension block and dim grey marks any other shortfall.
            Color4 col = lit ? (dir > 0 ? LongCol(1) : ShortCol(1)) : (blocked ? WaitCol(1) : DimCol(1));
            float panelH = ShowTension ? 148 : 128;
            // Just above the strip.
            float y = StripLive() ? StripTopY() - 8 - panelH : ChartPanel.Y + ChartPanel.H - 26 - panelH;
            if (y < ChartPanel.Y + 4) y = ChartPanel.Y + 4;
            Round(x, y, w, panelH, InkCol(0.92f), col, 1.6f);
            Fill(x + 1.5f, y + 1.5f, 4, panelH - 3, col);

            Txt("TALDETO STRIKE BREAKER", x0, y + 7, 11, DimCol(1f), 0, false);
            Txt(HudSymbol(), x1, y + 7, 11, DimCol(0.8f), 2, false);
            Txt(lit ? (dir > 0 ? "LOCK LONG" : "LOCK SHORT") : "NO LOCK", x0, y + 20, 23, col, 0, true);
            Txt(score + "/" + scoreMax, x1, y + 26, 15, col, 2, true);

            float barsY = y + 50;
            // One segment per scoring point, separated by 2 px gaps.
            float segW = (tw - 2 * (scoreMax - 1)) / scoreMax;
            for (int k = 0; k < scoreMax; k++)
                Fill(x0 + k * (segW + 2), barsY, segW, 4, k < score ? col : DimCol(0.28f));

            float ry = y + 60;
            string sBias = bias > 0 ? "LONG" : bias < 0 ? "SHORT" : "FLAT";
            string sWhy = bias > 0 ? "breaker up" : bias < 0 ? "breaker down" : "no bias";
            // Structure lights only when bias is set and agrees with the verdict direction.
            bool rl = bias != 0 && bias == dir;
            HudRow(x0, ry, tw, "STRUCTURE", sBias, sWhy, rl ? col : DimCol(0.95f), rl);
            ry += 18;

            int pv = PressureVote();
            int pn = Math.Min(PressureBars, dots.Count);
            string pLab = pv > 0 ? "LONG" : pv < 0 ? "SHORT" : "FLAT";
            string pWhy = pn > 0 ? PressureGreen(pn) + " of " + pn + " bars" : "warming up";
            bool pl = pv != 0 && pv == dir;
            HudRow(x0, ry, tw, "PRESSURE", pLab, pWhy, pl ? col : DimCol(0.95f), pl);
            ry += 18;

            if (ShowTension)
            {
                string tLab; string tWhy; Color4 tc; bool tl;
                // Blocked applies only once tension is ready, since TensionBlocks returns false
                // before that.
                if (!tensionReady) { tLab = "WAIT"; tWhy = "warming up"; tc = DimCol(0.95f); tl = false; }
                else if (blocked) { tLab = dir > 0 ? "BLOCKS LONG" : "BLOCKS SHORT"; tWhy = TensionReading(); tc = WaitCol(1f); tl = true; }
                else { tLab = "CLEAR"; tWhy = TensionReading(); tc = dir != 0 ? col : DimCol(0.95f); tl = dir != 0; }
                HudRow(x0, ry, tw, "TENSION", tLab, tWhy, tc, tl);
                ry += 20;
            }

            // The footer shows pips only while coiling, plus the pad state.
            float sy = y + panelH - 30;
            Fill(x0, sy, tw, 1, DimCol(0.22f));
            float py = y + panelH - 22;
            PipRow(x0, py, padLive && padCoiled ? padCharge : 0, 18, 7);
            string padState = !padLive ? "NO PAD" : padCoiled ? (padCharge >= ChargeMax ? "ARMED" : "COILING") : padNear ? "APPROACH" : "STANDBY";
            string sTxt = padState;
            if (padLive && TickSize > 0)
            {
                // Distance from the last close to the strike edge in whole ticks, rounded.
                // Example: edge 100.00, close 99.25, tick 0.25 gives "3 ticks".
                int ticks = (int)Math.Round(Math.Abs(lastPx - padEdge) / TickSize);
                sTxt = padState + "  " + ticks + (ticks == 1 ? " tick" : " ticks");
            }
            Txt(sTxt, x1, py - 3, 12, padLive ? PadCol(1f) : DimCol(1f), 2, false);
        }

        // 0 below 60% of the rail, rising to 1 at the rail.
        private float TensionDrain(double v)
        {
            // Example with rail 40: the drain starts at 24 and is 0.5 at 32 and 1 at 40 or beyond.
            // A rail of 0 or less disables it.
            if (TensionRail <= 0) return 0;
            double a = Math.Abs(v);
            double start = TensionRail * 0.6;
            if (a <= start) return 0;
            if (a >= TensionRail) return 1;
            return (float)((a - start) / (TensionRail - start));
        }
        private float DrainAt(int idx)
        {
            if (tensionSeries == null) return 0;
            try { return tensionSeries.IsValidDataPointAt(idx) ? TensionDrain(tensionSeries.GetValueAt(idx)) : 0f; }
            catch { return 0; }
        }
        private static Color4 Mix(Color4 a, Color4 b, float t)
        {
            // Per-channel linear blend, alpha included: t 0 returns a and t 1 returns b.
            return new Color4(a.Red + (b.Red - a.Red) * t, a.Green + (b.Green - a.Green) * t, a.Blue + (b.Blue - a.Blue) * t, a.Alpha + (b.Alpha - a.Alpha) * t);
        }
        private string TensionReading()
        {
            double s = TensionSigned();
            // Rounded signed value with an explicit plus sign, for example "+12", with "
            // exhausted" appended at or past the rail.
            string txt = (s >= 0 ? "+" : "") + Math.Round(s);
            return Math.Abs(s) >= TensionRail ? txt + " exhausted" : txt;
        }

        private void PlayStrikeWhip()
        {
            try
            {
                // Checks the user data sounds folder first. A missing file prints a hint and skips
                // the sound rather than calling PlaySound.
                if (!File.Exists(Path.Combine(Core.Globals.UserDataDir, "sounds", StrikeSoundFile)))
                {
                    Print("Taldeto Strike Breaker: strike sound missing — put TaldetoStrike-lightning-whip.wav in Documents\\NinjaTrader 8\\sounds");
                    return;
                }
                PlaySound(StrikeSoundFile);
            }
            catch (Exception ex)
            {
                Print("Taldeto Strike Breaker: strike sound failed — " + ex.Message);
            }
        }

        // --- Parameters ---
        [NinjaScriptProperty]
        [Range(3, 50)]
        [Display(Name = "Swing lookback", GroupName = "1. Taldeto", Order = 1)]
        public int SwingLookback { get; set; }
        /// <summary>
        /// Only this many newest support zones are scanned, and breaker or spent zones still in the
        /// list count toward it.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 10)]
        [Display(Name = "Support pads to search", GroupName = "1. Taldeto", Order = 2)]
        public int ShowBullBlocks { get; set; }
        [NinjaScriptProperty]
        [Range(1, 10)]
        [Display(Name = "Resistance pads to search", GroupName = "1. Taldeto", Order = 3)]
        public int ShowBearBlocks { get; set; }
        /// <summary>
        /// 0 lets a close exactly at the edge strike.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 40)]
        [Display(Name = "Min ticks through", GroupName = "1. Taldeto", Order = 4)]
        public int MinTicksThrough { get; set; }
        /// <summary>
        /// Upper limit, in bars, on how far left of the current bar the pad starts.
        /// </summary>
        [Range(4, 30)]
        [Display(Name = "Pad width (bars)", GroupName = "1. Taldeto", Order = 5)]
        public int PadWidth { get; set; }
        /// <summary>
        /// Also the number of pips drawn. Reaching it shows ARMED and gives full-strength strike
        /// marks.
        /// </summary>
        [Range(2, 20)]
        [Display(Name = "Coil bars to full", GroupName = "1. Taldeto", Order = 6)]
        public int ChargeMax { get; set; }
        /// <summary>
        /// Distance in ticks from the zone within which a non-coiled pad reads APPROACH and shows
        /// the arrow.
        /// </summary>
        [Range(8, 200)]
        [Display(Name = "Approach ticks", GroupName = "1. Taldeto", Order = 7)]
        public int ApproachTicks { get; set; }
        [Range(5, 80)]
        [Display(Name = "Pad opacity", GroupName = "2. Look", Order = 1)]
        public int PadOpacity { get; set; }
        [Display(Name = "Show HUD", GroupName = "2. Look", Order = 2)]
        public bool ShowHud { get; set; }
        [Display(Name = "Paint Taldeto bricks", GroupName = "2. Look", Order = 3)]
        public bool ShowBricks { get; set; }
        /// <summary>
        /// Once this many strikes are stored, each new strike drops the oldest.
        /// </summary>
        [Range(1, 100)]
        [Display(Name = "Strike marks kept", GroupName = "2. Look", Order = 4)]
        public int MaxStrikeMarks { get; set; }
        /// <summary>
        /// Sounds only for realtime strikes, and only if the named file exists in the user sounds
        /// folder.
        /// </summary>
        [Display(Name = "Strike sound", Description = "Play Mixkit Lightning whip when a live strike prints. Historical bars stay quiet.", GroupName = "2. Look", Order = 5)]
        public bool PlayStrikeSound { get; set; }
        [Range(5, 60)]
        [Display(Name = "Pressure bars (tape length)", GroupName = "3. Pressure", Order = 1)]
        public int PressureBars { get; set; }
        /// <summary>
        /// EMA length for the close-versus-average dots; a smaller value makes the dots flip
        /// sooner.
        /// </summary>
        [Range(2, 50)]
        [Display(Name = "Pressure speed (EMA)", GroupName = "3. Pressure", Order = 2)]
        public int PressureSpeed { get; set; }
        /// <summary>
        /// When off, TensionBlocks always returns false, the score maximum drops to 2, and the
        /// strip is hidden.
        /// </summary>
        [Display(Name = "Show tension row", Description = "Exhaustion filter. Display only — it never gates a strike.", GroupName = "4. Tension", Order = 1)]
        public bool ShowTension { get; set; }
        [Range(2, 100)]
        [Display(Name = "Tension period", GroupName = "4. Tension", Order = 2)]
        public int TensionPeriod { get; set; }
        [Range(1, 50)]
        [Display(Name = "Tension smooth", GroupName = "4. Tension", Order = 3)]
        public int TensionSmooth { get; set; }
        [Display(Name = "Show tension strip", Description = "Per-bar column low in the price panel. Colour is pressure, height is stretch, hollow means exhausted. Display only.", GroupName = "4. Tension", Order = 5)]
        public bool ShowTensionStrip { get; set; }
        [Range(30, 200)]
        [Display(Name = "Tension strip height", GroupName = "4. Tension", Order = 6)]
        public int TensionStripHeight { get; set; }
        [Display(Name = "Pressure lane in strip", Description = "Pressure blocks, one per bar, along the bottom of the strip.", GroupName = "3. Pressure", Order = 3)]
        public bool ShowPressureLane { get; set; }
        [Range(6, 40)]
        [Display(Name = "Pressure lane height", GroupName = "3. Pressure", Order = 4)]
        public int PressureLaneHeight { get; set; }
        /// <summary>
        /// Also scales the strip's columns and sets where their darkening starts, at 60% of this
        /// value.
        /// </summary>
        [Range(10, 95)]
        [Display(Name = "Tension rail", Description = "Signed reading at which tension vetoes that side. 40 = the usual 70/30.", GroupName = "4. Tension", Order = 4)]
        public int TensionRail { get; set; }

        /// <summary>
        /// One zone: Top and Btm are the source candle's high and low. IsBull marks a support zone
        /// formed on an upside break.
        /// </summary>
        private sealed class Block
        {
            public double Top;
            public double Btm;
            /// <summary>
            /// Absolute bar index of the source candle, used for the pad's left edge.
            /// </summary>
            public int LocBar;
            public bool IsBull;
            /// <summary>
            /// Set once the body closes through the far side. Such zones can't coil or be shown and
            /// are removed if price then closes back through the other side.
            /// </summary>
            public bool Breaker;
            /// <summary>
            /// Set after a strike so the zone is never offered again.
            /// </summary>
            public bool Spent;
            /// <summary>
            /// Unique per run; the coil logic compares tags to keep counting within one zone.
            /// </summary>
            public string Tag;
        }

        /// <summary>
        /// One recorded strike: Bar is the absolute index and Px the strike close.
        /// </summary>
        private sealed class StrikeMark
        {
            public int Bar;
            public double Px;
            /// <summary>
            /// Strike-edge price of the zone, where the horizontal ray is drawn.
            /// </summary>
            public double Edge;
            public int Dir;
            /// <summary>
            /// Coil bars before the strike, 1 to ChargeMax. It sets the brightness and the "x"
            /// count.
            /// </summary>
            public int Power;
            /// <summary>
            /// True when tension was past the rail for this direction at the strike; it is drawn
            /// dim and dashed.
            /// </summary>
            public bool Blocked;
            public double Tension;
        }
    }
}
