/*
 * Listens for live strike signals and turns each accepted one into a market entry on the account,
 * instrument and quantity chosen in Chart Trader. The bracket comes either from an ATM template or
 * from a stop and target pair this code builds itself. Strikes arrive through the feed's static
 * Fired event and move to the chart dispatcher. There they pass the license check, the arm state,
 * the side filter and a process-wide set of taken strikes before Enter places the order. For
 * dollar and ATR brackets, Enter leaves pending state that TryFinishBracket turns into an OCO pair
 * once a position appears; OnBarUpdate and a 400 ms timer poll it on the chart dispatcher. A
 * floating WPF card on the chart window arms the layer, cycles settings and shows status, and the
 * timer keeps it current.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using Taldeto.Licensing;
#endregion

// Taldeto Strike - Recall Auto.
//
// An optional full-auto layer for the discretionary indicator. It is a SEPARATE indicator on
// purpose: the discretionary tool stays untouched, and this one is the only thing in the suite
// that will put an order on the wire by itself.
//
// Signals come from Taldeto Strike - Recall through TaldetoRecallStrikeFeed. Orders go to the account
// selected in Chart Trader, and size is Chart Trader's quantity box, read live. Three bracket sources:
//   ATM     - the entry starts the ATM Strategy selected in Chart Trader.
//   DOLLAR  - stop and target in dollars, translated to ticks on the instrument's point value.
//   ATR     - stop and target as multiples of the ATR carried by the strike, clamped in ticks.
//
// Sides picks which direction may fire. Semi auto turns the layer off after the first take.
//
// MICROS (experimental). With Use micros on, an NQ signal is sent on the matching MNQ contract.
// Quantity is not translated, and dollar and ATR ticks are resolved on NQ.
namespace NinjaTrader.NinjaScript.Indicators.Taldeto
{
    public class TaldetoRecallAuto : Indicator
    {
        /// <summary>
        /// Static, so every instance in the process shares it. The key is the instrument full name
        /// plus the strike sequence, and a failed TryAdd stops a second copy on the same instrument
        /// from entering the same strike. Nothing in this file removes keys, so a key stays taken
        /// for the life of the process. The byte value is ignored.
        /// </summary>
        static readonly ConcurrentDictionary<string, byte> taken = new ConcurrentDictionary<string, byte>();

        /// <summary>
        /// These arrays are indexed by BracketSource, Direction and AutoMode. Their lengths set the
        /// cycle length of the panel buttons, so a new option needs a name here, a constant below
        /// and a wider Range on its property.
        /// </summary>
        static readonly string[] SrcName = { "ATM", "DOLLAR", "ATR" };
        static readonly string[] DirName = { "BOTH", "LONGS", "SHORTS" };
        static readonly string[] ModeName = { "FULL", "SEMI" };

        /// <summary>
        /// These values are the array positions above and match the Range attributes on the
        /// properties.
        /// </summary>
        const int SrcAtm = 0;
        const int SrcDollar = 1;
        const int SrcAtr = 2;

        const int DirBoth = 0;
        const int DirLongs = 1;
        const int DirShorts = 2;

        const int ModeFull = 0;
        const int ModeSemi = 1;

        /// <summary>
        /// SetDefaults fills the property defaults and Configure caches the license state.
        /// DataLoaded subscribes to strikes once and builds the panel on the chart thread.
        /// Terminated unsubscribes and removes the panel.
        /// </summary>
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "Taldeto Strike - Recall Auto";
                Description = "Optional full-auto panel for Taldeto Strike - Recall. Bracket from ATM, dollars, "
                            + "or ATR. Size comes from Chart Trader. Not part of the default suite.";
                // On bar close, OnBarUpdate runs once per finished bar; the card's 400 ms timer
                // polls for the fill between bars after the first attempt made inside Enter.
                Calculate = Calculate.OnBarClose;
                IsOverlay = true;
                DisplayInDataBox = false;
                DrawOnPricePanel = false;
                PaintPriceMarkers = false;
                IsAutoScale = false;
                // Keeps OnBarUpdate running while the chart is not in view, so a pending bracket
                // can still be finished.
                IsSuspendedWhileInactive = false;

                BracketSource = SrcAtm;
                Direction = DirBoth;
                AutoMode = ModeFull;

                // Worked example for the dollar defaults: with a point value of 20 and a tick size
                // of 0.25, a tick is worth 5, so 225 becomes 45 stop ticks and 200 becomes 40
                // target ticks.
                StopDollars = 225;
                TargetDollars = 200;

                AtrStopMultiplier = 1.0;
                AtrTargetMultiplier = 1.0;
                // These tick bounds apply only to the ATR source. Dollar brackets are not clamped.
                MinStopTicks = 8;
                MaxStopTicks = 80;
                MinTargetTicks = 8;
                MaxTargetTicks = 80;

                UseMicros = false;
            }
            else if (State == State.Configure)
            {
                // Caches licenseOk before any strike arrives. Every later gate retries the check
                // while it is false.
                RefreshLicense();
            }
            else if (State == State.DataLoaded)
            {
                // Without a ChartControl (no chart window) there is no subscription at all, so
                // strikes are never received. The wired flag stops the handler from being added
                // twice, and Detach resets it.
                if (ChartControl != null && !wired)
                {
                    wired = true;
                    TaldetoRecallStrikeFeed.Fired += OnStrike;
                    // WPF elements belong to the thread that owns the window, so the card is built
                    // through the chart dispatcher. InvokeAsync returns without waiting, so layer
                    // and card are still null for a short while after this.
                    ChartControl.Dispatcher.InvokeAsync(new Action(Attach));
                }
            }
            else if (State == State.Terminated)
            {
                // A static event holds a reference to its subscribers, so unsubscribing first
                // stops strikes from reaching an instance that is being torn down.
                TaldetoRecallStrikeFeed.Fired -= OnStrike;
                // Detach touches WPF elements, so it goes through the dispatcher when a chart
                // exists. Without a chart it runs inline and mainly resets the fields.
                if (ChartControl != null)
                    ChartControl.Dispatcher.InvokeAsync(new Action(Detach));
                else
                    Detach();
            }
        }

        protected override void OnBarUpdate()
        {
            // Re-checks on every bar while the license is inactive, so activating a key later
            // takes effect without reloading the indicator.
            if (!licenseOk) RefreshLicense();
            if (!licenseOk) return;

            // Polls for the entry's fill while a dollar/ATR bracket is pending, on the chart's
            // thread, where Enter and the timer also run and Chart Trader lives.
            if (ChartControl != null)
                ChartControl.Dispatcher.InvokeAsync(new Action(TryFinishBracket));
            else
                TryFinishBracket();
        }

        // Cached from the license check. The panel still shows, but strikes are ignored and
        // nothing can be armed until a key is active.
        bool licenseOk;

        /// <summary>
        /// A null decision counts as not allowed. licenseMsg gets the same activation hint on every
        /// call, and HandleStrike, Enter and ToggleArm show that text when they are blocked.
        /// </summary>
        void RefreshLicense()
        {
            LicenseDecision d = LicenseGuard.Check(LicenseProduct, null);
            licenseOk = d != null && d.Allowed;
            licenseMsg = "Activate in Tools  >  Taldeto License Manager";
        }

        /// <summary>
        /// Runs on whatever thread raises the feed's event. Historical replays are dropped, and so
        /// is any strike whose full name differs from this chart's, for example another contract
        /// month of the same master.
        /// </summary>
        void OnStrike(TaldetoRecallStrikeSnap snap)
        {
            // Hand the strike to the chart's UI thread before touching Chart Trader.
            if (!licenseOk) RefreshLicense();
            if (!licenseOk) return;

            if (snap == null || snap.Historical)
                return;
            if (Instrument == null || snap.FullName != Instrument.FullName)
                return;

            if (ChartControl != null)
                ChartControl.Dispatcher.InvokeAsync(new Action(() => HandleStrike(snap)));
            else
                HandleStrike(snap);
        }

        /// <summary>
        /// The order of the gates matters. ATR and tick size are cached before the arm check, so
        /// the SL/TP preview updates even while auto is off. The taken key is claimed after the
        /// side filter, so a strike skipped for its side stays free for another panel. Any
        /// exception is shown on the panel and in the output window instead of propagating.
        /// </summary>
        void HandleStrike(TaldetoRecallStrikeSnap snap)
        {
            try
            {
                if (!licenseOk) RefreshLicense();
                if (!licenseOk)
                {
                    SetStatus(licenseMsg, 3);
                    return;
                }

                // Only positive values replace the cache, so a strike without an ATR keeps the
                // previous reading for the preview.
                if (snap.Atr > 0) lastAtr = snap.Atr;
                if (snap.TickSz > 0) lastTick = snap.TickSz;
                RefreshChrome();

                // A strike seen while disarmed returns here and never enters the taken set.
                if (!armed)
                {
                    SetStatus((snap.Dir > 0 ? "Long" : "Short") + " Strike — auto is off.", KindIdle);
                    return;
                }

                // The Sides filter works on the sign of Dir: a negative Dir is blocked under
                // longs-only, and a positive Dir under shorts-only.
                if (Direction == DirLongs && snap.Dir < 0) { Skip(snap, "shorts are off"); return; }
                if (Direction == DirShorts && snap.Dir > 0) { Skip(snap, "longs are off"); return; }

                // The key is the full name, a colon and the sequence; sequence 42 on this chart's
                // contract gives "<full name>:42". TryAdd is atomic, so two instances racing on
                // one strike cannot both pass.
                string key = snap.FullName + ":" + snap.Seq;
                if (!taken.TryAdd(key, 0))
                {
                    SetStatus("Strike already taken.", KindSkip);
                    return;
                }

                Enter(snap);
            }
            catch (Exception ex)
            {
                SetStatus("Error: " + ex.Message, KindFault);
                Print("Taldeto Strike - Recall Auto: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs its checks in order: license, Chart Trader found, account and instrument picked,
        /// instrument matches this chart, execution instrument resolved, flat on that instrument,
        /// ATM template present for the ATM source, quantity, then bracket sizing. Any failed check
        /// returns with a status message and nothing submitted. Only after all of them is the
        /// market order created. It is then handed to StartAtmStrategy or submitted directly with
        /// pending bracket state.
        /// </summary>
        void Enter(TaldetoRecallStrikeSnap snap)
        {
            if (!licenseOk) RefreshLicense();
            if (!licenseOk)
            {
                SetStatus(licenseMsg, 3);
                return;
            }

            // FindTrader does nothing once a Chart Trader is cached, so this searches the visual
            // tree only until the first one is found.
            FindTrader();
            if (chartTrader == null)
            {
                SetStatus("Open Chart Trader, then re-arm.", KindFault);
                Print("Taldeto Strike - Recall Auto: Chart Trader is not open.");
                return;
            }

            Account acct = chartTrader.Account;
            Instrument chartIns = chartTrader.Instrument;
            if (acct == null || chartIns == null)
            {
                SetStatus("Pick an account in Chart Trader.", KindFault);
                return;
            }

            // Never trade a different instrument than this chart is signalling on.
            if (Instrument != null && chartIns.FullName != Instrument.FullName)
            {
                SetStatus("Chart Trader instrument does not match this chart.", KindFault);
                Print("Taldeto Strike - Recall Auto skip — instrument mismatch "
                    + chartIns.FullName + " vs " + Instrument.FullName);
                return;
            }

            Instrument exec;
            string fault;
            // With Use micros off, or for any master other than NQ, exec is simply chartIns.
            if (!TryExecInstrument(chartIns, out exec, out fault))
            {
                SetStatus(fault, KindFault);
                Print("Taldeto Strike - Recall Auto: " + fault);
                return;
            }

            // Flatness is checked on the execution instrument. With micros on, an open MNQ
            // position blocks a new NQ-signalled entry, while an open NQ position does not.
            if (!IsFlat(acct, exec))
            {
                SetStatus("Skip — already in a " + MasterName(exec) + " position.", KindSkip);
                Print("Taldeto Strike - Recall Auto skip " + Side(snap.Dir) + " — already in " + exec.FullName + ".");
                return;
            }

            AtmStrategy atm = chartTrader.AtmStrategy;
            // A null template becomes empty text, and the check below treats empty text and "None"
            // alike as no selection.
            string atmName = atm != null ? (atm.Template ?? "") : "";
            bool viaAtm = BracketSource == SrcAtm;

            if (viaAtm)
            {
                if (string.IsNullOrWhiteSpace(atmName) || atmName == "None")
                {
                    SetStatus("Pick an ATM Strategy in Chart Trader.", KindFault);
                    Print("Taldeto Strike - Recall Auto: no ATM selected.");
                    return;
                }
            }

            // Fallback example: Chart Trader quantity 0 with an ATM whose EntryQuantity is 0 and
            // DefaultQuantity is 2 gives 2. If every source is below 1, the order goes out for 1.
            // The ATM fallback applies for every bracket source, because atm is read whenever
            // Chart Trader has one.
            int qty = chartTrader.Quantity;
            if (qty < 1 && atm != null)
                qty = atm.EntryQuantity > 0 ? atm.EntryQuantity : atm.DefaultQuantity;
            if (qty < 1) qty = 1;

            int slT = 0, tpT = 0;
            string why = string.Empty;
            // Sizing runs only for the dollar and ATR sources. On failure why holds the reason,
            // such as "no tick size" or "atr not ready".
            if (!viaAtm && !ResolveBracket(snap, out slT, out tpT, out why))
            {
                SetStatus("Skip — could not size the bracket (" + why + ").", KindFault);
                Print("Taldeto Strike - Recall Auto: bracket unresolved — " + why + "  " + Reading(snap));
                return;
            }

            // A positive Dir buys; any other value sells short.
            OrderAction action = snap.Dir > 0 ? OrderAction.Buy : OrderAction.SellShort;
            // A day market order with no limit or stop price and no OCO id. Here it is only
            // created: the ATM path hands it to StartAtmStrategy, and the other path submits it.
            Order entry = acct.CreateOrder(exec, action, OrderType.Market, TimeInForce.Day,
                qty, 0, 0, string.Empty, "Entry", null);

            if (viaAtm)
            {
                // A null return means no ATM started. This method then returns without submitting
                // the created order itself.
                AtmStrategy placed = AtmStrategy.StartAtmStrategy(atmName, entry);
                if (placed == null)
                {
                    SetStatus("ATM did not start. Check the Log tab.", KindFault);
                    Print("Taldeto Strike - Recall Auto: StartAtmStrategy returned null for '" + atmName + "' on " + exec.FullName + ".");
                    return;
                }

                SetStatus("Took " + Side(snap.Dir) + "  " + qty + " " + MasterName(exec) + " via " + atmName, KindTake);
                Print("Taldeto Strike - Recall Auto TAKE " + Side(snap.Dir) + " qty " + qty + " " + exec.FullName + " ATM '" + atmName + "'  " + Reading(snap));
            }
            else
            {
                // The pending fields store the direction and tick distances, not prices, because
                // the prices are worked out later from the position's average fill. pendingUtc
                // starts the timeout window.
                acct.Submit(new[] { entry });
                pending = true;
                pendingDir = snap.Dir;
                pendingStop = slT;
                pendingTarget = tpT;
                pendingUtc = DateTime.UtcNow;
                SetStatus("Took " + Side(snap.Dir) + "  " + qty + " " + MasterName(exec) + "  SL " + slT + "  TP " + tpT, KindTake);
                Print("Taldeto Strike - Recall Auto TAKE " + Side(snap.Dir) + " qty " + qty + " " + exec.FullName
                    + " SL " + slT + " TP " + tpT + " (" + why + ")  " + Reading(snap));
                // Tries the bracket at once. If the fill already shows in Positions, the pair goes
                // out now; otherwise the timer and OnBarUpdate keep retrying.
                TryFinishBracket();
            }

            // The last-action line shows the side and the current Sides filter in lower case, for
            // example "TAKE LONG  both".
            ShowLast("TAKE " + Side(snap.Dir) + "  " + DirName[Direction].ToLowerInvariant());
            // Runs only after a successful take on either path. Every failure returns earlier, so
            // a failed entry leaves the layer armed.
            DisarmIfSemi(snap.Dir);
        }

        // Semi auto: fire once on the selected side(s), then turn the layer off. Trader can arm again.
        void DisarmIfSemi(int dir)
        {
            // In full mode the layer stays armed and keeps firing on every later strike.
            if (AutoMode != ModeSemi)
                return;
            armed = false;
            SetStatus("Took " + Side(dir) + " — semi auto off. Enable again.", KindTake);
            Print("Taldeto Strike - Recall Auto SEMI disarm after TAKE " + Side(dir));
            RefreshChrome();
        }

        // Bracket sizing in ticks, from dollars or from the strike's ATR.
        bool ResolveBracket(TaldetoRecallStrikeSnap snap, out int slTicks, out int tpTicks, out string why)
        {
            // Live entries size from the strike's own ATR and tick size.
            return ResolveBracket(snap.Atr, snap.TickSz, out slTicks, out tpTicks, out why);
        }

        /// <summary>
        /// The panel preview sizes from the cached values of the last strike and discards the
        /// reason text.
        /// </summary>
        bool PreviewBracket(out int slTicks, out int tpTicks)
        {
            string why;
            return ResolveBracket(lastAtr, lastTick, out slTicks, out tpTicks, out why);
        }

        /// <summary>
        /// Tick size comes from the strike when it is positive, otherwise from the chart's master
        /// instrument. Both sizes are rounded with Math.Round, which rounds a half to the even
        /// neighbour (2.5 becomes 2), and are floored at 1 tick. Returns false with a reason when a
        /// tick size, tick value or ATR is missing.
        /// </summary>
        bool ResolveBracket(double atr, double tickSz, out int slTicks, out int tpTicks, out string why)
        {
            slTicks = 0;
            tpTicks = 0;
            why = string.Empty;

            // Every input here comes from the chart instrument, never the execution instrument, so
            // with micros on the tick counts are still sized on NQ.
            double tick = tickSz > 0 ? tickSz : (Instrument != null && Instrument.MasterInstrument != null
                ? Instrument.MasterInstrument.TickSize : 0);
            if (tick <= 0) { why = "no tick size"; return false; }

            if (BracketSource == SrcDollar)
            {
                // Tick value is the point value times the tick size.
                double pointValue = Instrument != null && Instrument.MasterInstrument != null
                    ? Instrument.MasterInstrument.PointValue : 0;
                double tickValue = pointValue * tick;
                if (tickValue <= 0) { why = "no tick value"; return false; }

                // StopDollars of 0 or below gives Round of 0 or less, which the floor lifts to 1
                // tick.
                slTicks = (int)Math.Max(1.0, Math.Round(StopDollars / tickValue));
                tpTicks = (int)Math.Max(1.0, Math.Round(TargetDollars / tickValue));
                why = "$" + StopDollars + "/$" + TargetDollars;
                return true;
            }

            // ATR example: ATR 3.1, multiplier 1.0 and tick 0.25 give 12.4, which rounds to 12
            // ticks and stays within 8..80. A stop of 30 with a clamped target of 20 makes the
            // target Min(80, 60) = 60, because a target below the stop is reset to twice the stop,
            // capped at MaxTargetTicks.
            if (atr <= 0) { why = "atr not ready"; return false; }

            int sl = (int)Math.Max(1.0, Math.Round((atr * AtrStopMultiplier) / tick));
            int tp = (int)Math.Max(1.0, Math.Round((atr * AtrTargetMultiplier) / tick));
            slTicks = Clamp(sl, MinStopTicks, MaxStopTicks);
            tpTicks = Clamp(tp, MinTargetTicks, MaxTargetTicks);
            if (tpTicks < slTicks) tpTicks = Math.Min(MaxTargetTicks, slTicks * 2);
            why = "atr " + atr.ToString("0.00") + " x" + AtrStopMultiplier + "/" + AtrTargetMultiplier;
            return slTicks > 0 && tpTicks > 0;
        }

        /// <summary>
        /// When min exceeds max (say 50 and 20), the bounds are ignored and the value passes
        /// through unchanged, since no single value can satisfy both.
        /// </summary>
        static int Clamp(int value, int min, int max)
        {
            if (min > max) return value;
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        // The bracket orders are priced off the position's average fill. Waits for the entry to
        // show up as a position, then submits the OCO pair; gives up after 12 seconds.
        void TryFinishBracket()
        {
            // The timeout is checked only when this runs, at Enter, a timer tick or a bar close,
            // so the actual give-up happens at the first call after 12 seconds. When it times out,
            // no bracket is sent and pending is cleared. Each call resolves the execution
            // instrument again from the current Chart Trader and micros setting before searching
            // positions.
            if (!pending) return;
            if ((DateTime.UtcNow - pendingUtc).TotalSeconds > 12)
            {
                pending = false;
                SetStatus("Entry submitted — attach the bracket by hand if the fill is open.", KindFault);
                Print("Taldeto Strike - Recall Auto: bracket timed out waiting for a fill.");
                return;
            }

            FindTrader();
            if (chartTrader == null) return;

            Account acct = chartTrader.Account;
            Instrument chartIns = chartTrader.Instrument;
            if (acct == null || chartIns == null) return;
            Instrument exec;
            string why;
            if (!TryExecInstrument(chartIns, out exec, out why))
                return;

            // Takes the first non-flat position on the execution instrument. Until one appears,
            // the call returns and pending stays set.
            Position pos = null;
            foreach (Position p in acct.Positions)
                if (p.Instrument != null && p.Instrument.FullName == exec.FullName
                    && p.MarketPosition != MarketPosition.Flat && p.Quantity > 0)
                {
                    pos = p;
                    break;
                }
            if (pos == null) return;

            bool pLong = pos.MarketPosition == MarketPosition.Long;
            // A position on the other side from the pending entry is not bracketed. The call keeps
            // waiting until a matching position appears or the timeout hits.
            if ((pendingDir > 0 && !pLong) || (pendingDir < 0 && pLong)) return;

            double tick = pos.Instrument.MasterInstrument.TickSize;
            double fill = pos.AveragePrice;
            // Example for a long filled at 100.00 with tick 0.25, target 40 and stop 45: target
            // 110.00 and stop 88.75. Rounding to the tick size covers average prices that fall
            // between ticks after partial fills.
            double target = pLong ? fill + pendingTarget * tick : fill - pendingTarget * tick;
            double stop = pLong ? fill - pendingStop * tick : fill + pendingStop * tick;
            target = pos.Instrument.MasterInstrument.RoundToTickSize(target);
            stop = pos.Instrument.MasterInstrument.RoundToTickSize(stop);

            // Exits sell out of a long or buy to cover a short, as a limit target and a
            // stop-market stop.
            OrderAction exit = pLong ? OrderAction.Sell : OrderAction.BuyToCover;
            // The current UTC tick count makes the OCO id unique for each pair, so a new pair
            // never links to an older one.
            string oco = "RecallBk" + DateTime.UtcNow.Ticks;
            // The pair covers the whole position quantity at the time of the call, which can
            // differ from the entry quantity if the account already held more on this side.
            int qty = pos.Quantity;

            Order t = acct.CreateOrder(pos.Instrument, exit, OrderType.Limit, TimeInForce.Day,
                qty, target, 0, oco, "RecallTarget", null);
            Order s = acct.CreateOrder(pos.Instrument, exit, OrderType.StopMarket, TimeInForce.Day,
                qty, 0, stop, oco, "RecallStop", null);
            acct.Submit(new[] { t, s });
            // Clearing pending right after submitting means each entry gets at most one pair.
            pending = false;

            Print("Taldeto Strike - Recall Auto bracket SL " + pendingStop + " TP " + pendingTarget + " from " + fill);
        }

        /// <summary>
        /// Reports a filtered strike in three places: the status line in skip colour, the output
        /// window with the strike reading, and the last-action line.
        /// </summary>
        void Skip(TaldetoRecallStrikeSnap snap, string why)
        {
            SetStatus("Skip — " + why + ".", KindSkip);
            Print("Taldeto Strike - Recall Auto SKIP " + Side(snap.Dir) + "  " + why + "  " + Reading(snap));
            ShowLast("SKIP " + Side(snap.Dir) + "  " + why);
        }

        /// <summary>
        /// Builds the strike summary added to output lines, for example "| x=1.2 depth=3.4 pips=5 @
        /// 100.25 09:30:01", with a 24-hour clock.
        /// </summary>
        static string Reading(TaldetoRecallStrikeSnap snap)
        {
            return "| x=" + snap.Exhaustion.ToString("0.0")
                 + " depth=" + snap.Depth.ToString("0.0")
                 + " pips=" + snap.Pips
                 + " @ " + snap.Px.ToString("0.00")
                 + " " + snap.Time.ToString("HH:mm:ss");
        }

        /// <summary>
        /// lastLine is null until the card is built, and the text is dropped until then.
        /// </summary>
        void ShowLast(string text)
        {
            if (lastLine != null) lastLine.Text = text;
        }

        /// <summary>
        /// Matches by full name, so another contract month of the same master does not count. Any
        /// non-flat position with a positive quantity makes it return false.
        /// </summary>
        static bool IsFlat(Account acct, Instrument ins)
        {
            foreach (Position p in acct.Positions)
                if (p.Instrument != null && p.Instrument.FullName == ins.FullName
                    && p.MarketPosition != MarketPosition.Flat && p.Quantity > 0)
                    return false;
            return true;
        }

        static string Side(int dir) { return dir > 0 ? "LONG" : "SHORT"; }

        /// <summary>
        /// Returns the master name in upper case, or empty text when it is missing, so the "NQ" and
        /// "MNQ" comparisons elsewhere do not depend on case.
        /// </summary>
        static string MasterName(Instrument ins)
        {
            return ins != null && ins.MasterInstrument != null && !string.IsNullOrEmpty(ins.MasterInstrument.Name)
                ? ins.MasterInstrument.Name.ToUpperInvariant()
                : "";
        }

        // Chart Trader decides what you trade; Use micros only redirects the NQ family to MNQ.
        // Every other contract is left untouched.
        bool TryExecInstrument(Instrument chartIns, out Instrument exec, out string fault)
        {
            // exec starts as the chart instrument, so every early return below sends on it
            // unchanged.
            exec = chartIns;
            fault = null;
            if (!UseMicros || chartIns == null)
                return true;

            string name = MasterName(chartIns);
            // An MNQ chart already trades micros, and every master other than NQ is left as it is.
            if (name == "MNQ")
                return true;
            if (name != "NQ")
                return true;

            string micro = MapNqToMnq(chartIns);
            Instrument m = Instrument.GetInstrument(micro, false);
            // If the micro contract cannot be found, the fault text is returned and Enter skips
            // the strike instead of falling back to NQ.
            if (m == null)
            {
                fault = "Could not find " + micro + ".";
                return false;
            }
            exec = m;
            return true;
        }

        /// <summary>
        /// Swaps the master prefix of the full name, so "NQ MM-YY" becomes "MNQ MM-YY". A missing
        /// master is treated as "NQ". A full name that does not start with the master gets "MNQ "
        /// placed in front.
        /// </summary>
        static string MapNqToMnq(Instrument nq)
        {
            string full = nq.FullName ?? "";
            string master = nq.MasterInstrument != null ? nq.MasterInstrument.Name : "NQ";
            if (full.StartsWith(master, StringComparison.OrdinalIgnoreCase))
                return "MNQ" + full.Substring(master.Length);
            return "MNQ " + full;
        }

        /// <summary>
        /// Builds the destination text shown when arming or toggling micros. It prefers this
        /// chart's instrument and falls back to Chart Trader's. A master outside the NQ family gets
        /// a note that micros do not apply, and a failed micro lookup returns the fault text.
        /// </summary>
        string DescribeDest()
        {
            Instrument chartIns = Instrument;
            if (chartIns == null && chartTrader != null)
                chartIns = chartTrader.Instrument;
            if (chartIns == null)
                return "the Chart Trader instrument";

            string master = MasterName(chartIns);
            if (UseMicros && master != "NQ" && master != "MNQ")
                return chartIns.FullName + " (Use micros only maps NQ to MNQ)";

            Instrument exec;
            string fault;
            if (!TryExecInstrument(chartIns, out exec, out fault))
                return fault;

            return exec != null ? exec.FullName : chartIns.FullName;
        }

        // ---------------------------------------------------------------------
        // Panel
        // ---------------------------------------------------------------------

        const string LayerTag = "TaldetoRecallAutoLayer";
        /// <summary>
        /// Namespace declarations placed in each XAML template string, so XamlReader.Parse can
        /// resolve the WPF elements and the x: prefix.
        /// </summary>
        const string XmlNs = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" "
                           + "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

        static readonly FontFamily Mono = new FontFamily("Consolas");

        /// <summary>
        /// The byte argument is the alpha that replaces the colour's own, so one colour gives a
        /// solid and a faint variant; 34 of 255 is a light tint.
        /// </summary>
        static readonly SolidColorBrush Ink = Freeze(Color.FromRgb(0x06, 0x0E, 0x16), 238);
        static readonly SolidColorBrush Dim = Freeze(Color.FromRgb(0x80, 0x9C, 0xB2), 255);
        static readonly SolidColorBrush DimSoft = Freeze(Color.FromRgb(0x80, 0x9C, 0xB2), 170);
        static readonly SolidColorBrush DimEdge = Freeze(Color.FromRgb(0x80, 0x9C, 0xB2), 110);
        static readonly SolidColorBrush RuleBrush = Freeze(Color.FromRgb(0x80, 0x9C, 0xB2), 48);
        static readonly SolidColorBrush Gold = Freeze(Color.FromRgb(0xF5, 0xB7, 0x00), 255);
        static readonly SolidColorBrush GoldFill = Freeze(Color.FromRgb(0xF5, 0xB7, 0x00), 34);
        static readonly SolidColorBrush Cyan = Freeze(Color.FromRgb(0x22, 0xD3, 0xEE), 255);
        static readonly SolidColorBrush CyanFill = Freeze(Color.FromRgb(0x22, 0xD3, 0xEE), 34);
        static readonly SolidColorBrush Red = Freeze(Color.FromRgb(0xFF, 0x3B, 0x5C), 255);

        /// <summary>
        /// layer is the full-window canvas added to the host grid; card is the draggable panel
        /// inside it; body is the part collapsed when minimised.
        /// </summary>
        Canvas layer;
        Border card;
        Grid body;

        TextBlock titleState;
        TextBlock atmLine;
        TextBlock qtyLine;
        TextBlock statusLine;
        Border spine;
        Border statusTick;
        Button armBtn;
        TextBlock lastLine;
        Button srcBtn;
        Button dirBtn;
        Button modeBtn;
        TextBlock bkLine;
        CheckBox microBox;

        /// <summary>
        /// The last positive ATR and tick size from strikes, used only for the panel preview.
        /// </summary>
        double lastAtr;
        double lastTick;
        /// <summary>
        /// Pending bracket state, written by Enter and read and cleared by TryFinishBracket.
        /// Distances are in ticks and pendingDir holds the strike sign.
        /// </summary>
        bool pending;
        int pendingDir;
        int pendingStop;
        int pendingTarget;
        DateTime pendingUtc;

        /// <summary>
        /// Cached after the first successful search and cleared only by Detach.
        /// </summary>
        ChartTrader chartTrader;
        DispatcherTimer clock;
        bool wired;
        bool minimized;
        bool armed;
        bool dragging;
        Point dragOffset;
        /// <summary>
        /// Status text and kind survive until the card exists; BuildCard seeds the status label
        /// from lastStatus, and lastKind picks a colour through KindBrush.
        /// </summary>
        string lastStatus = "Waiting for a strike.";
        int lastKind;

        const int KindIdle = 0;
        const int KindTake = 1;
        const int KindSkip = 2;
        const int KindFault = 3;

        const string LicenseProduct = "taldeto-auto";
        string licenseMsg = string.Empty;

        /// <summary>
        /// Finds the grid at the root of the chart window and lays a full-size canvas over it. If a
        /// canvas tagged with LayerTag is already there, this instance reuses it and returns
        /// without building a card or starting the timer. Any exception is only printed, so a
        /// failed attach leaves the trading logic running without a panel.
        /// </summary>
        void Attach()
        {
            try
            {
                Window win = Window.GetWindow(ChartControl);
                if (win == null) return;
                Grid host = FindHost(win);
                if (host == null) return;

                foreach (UIElement child in host.Children)
                {
                    FrameworkElement fe = child as FrameworkElement;
                    if (fe != null && LayerTag.Equals(fe.Tag))
                    {
                        layer = fe as Canvas;
                        return;
                    }
                }

                layer = new Canvas
                {
                    Tag = LayerTag,
                    IsHitTestVisible = true,
                    ClipToBounds = false,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                // The high Z-index keeps the card above the chart's other children. Row and column
                // spans cover the whole grid, and Max(1) handles grids with no definitions, since
                // a span must be at least 1.
                Panel.SetZIndex(layer, 2000);
                Grid.SetRowSpan(layer, Math.Max(1, host.RowDefinitions.Count));
                Grid.SetColumnSpan(layer, Math.Max(1, host.ColumnDefinitions.Count));
                host.Children.Add(layer);

                card = BuildCard();
                // Starts 18 px from the left and 46 px from the top of the window grid; dragging
                // moves it from there.
                Canvas.SetLeft(card, 18);
                Canvas.SetTop(card, 46);
                layer.Children.Add(card);

                FindTrader();
                RefreshChrome();

                // The timer refreshes the card and retries a pending bracket every 400 ms.
                // RefreshChrome calls FindTrader, so a Chart Trader opened later is picked up
                // without re-arming.
                clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                clock.Tick += delegate { RefreshChrome(); TryFinishBracket(); };
                clock.Start();
            }
            catch (Exception ex)
            {
                Print("Taldeto Strike - Recall Auto attach: " + ex.Message);
            }
        }

        /// <summary>
        /// The finally block resets the fields even if removal throws, so a reload starts over with
        /// wired false and a fresh Chart Trader search.
        /// </summary>
        void Detach()
        {
            try
            {
                if (clock != null) { clock.Stop(); clock = null; }
                if (layer != null)
                {
                    Grid host = layer.Parent as Grid;
                    if (host != null && host.Children.Contains(layer))
                        host.Children.Remove(layer);
                }
            }
            catch (Exception ex)
            {
                Print("Taldeto Strike - Recall Auto detach: " + ex.Message);
            }
            finally
            {
                layer = null;
                card = null;
                chartTrader = null;
                wired = false;
            }
        }

        /// <summary>
        /// A new template is parsed for each button. The border dims to 0.80 opacity on hover and
        /// 0.58 while pressed.
        /// </summary>
        static ControlTemplate ButtonSkin()
        {
            return (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate TargetType=\"Button\" " + XmlNs + ">"
                + "  <Border x:Name=\"b\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\""
                + "          BorderThickness=\"{TemplateBinding BorderThickness}\" SnapsToDevicePixels=\"True\">"
                + "    <ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/>"
                + "  </Border>"
                + "  <ControlTemplate.Triggers>"
                + "    <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"b\" Property=\"Opacity\" Value=\"0.80\"/></Trigger>"
                + "    <Trigger Property=\"IsPressed\" Value=\"True\"><Setter TargetName=\"b\" Property=\"Opacity\" Value=\"0.58\"/></Trigger>"
                + "  </ControlTemplate.Triggers>"
                + "</ControlTemplate>");
        }

        // A toggle drawn as a small box that fills with the foreground colour when checked.
        static ControlTemplate ToggleSkin()
        {
            // When checked, the box takes the CheckBox's own Foreground for its fill and border,
            // so the colour PaintToggle sets shows in the box.
            return (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate TargetType=\"CheckBox\" " + XmlNs + ">"
                + "  <StackPanel Orientation=\"Horizontal\" Background=\"Transparent\">"
                + "    <Border x:Name=\"box\" Width=\"11\" Height=\"11\" Margin=\"0,2,9,0\" VerticalAlignment=\"Top\""
                + "            BorderThickness=\"1.2\" BorderBrush=\"#6E8598\" Background=\"Transparent\" SnapsToDevicePixels=\"True\"/>"
                + "    <ContentPresenter VerticalAlignment=\"Center\"/>"
                + "  </StackPanel>"
                + "  <ControlTemplate.Triggers>"
                + "    <Trigger Property=\"IsChecked\" Value=\"True\">"
                + "      <Setter TargetName=\"box\" Property=\"Background\" Value=\"{Binding Foreground, RelativeSource={RelativeSource TemplatedParent}}\"/>"
                + "      <Setter TargetName=\"box\" Property=\"BorderBrush\" Value=\"{Binding Foreground, RelativeSource={RelativeSource TemplatedParent}}\"/>"
                + "    </Trigger>"
                + "    <Trigger Property=\"IsMouseOver\" Value=\"True\">"
                + "      <Setter TargetName=\"box\" Property=\"BorderBrush\" Value=\"#A8C0D2\"/>"
                + "    </Trigger>"
                + "  </ControlTemplate.Triggers>"
                + "</ControlTemplate>");
        }

        /// <summary>
        /// Builds the card tree and assigns the fields RefreshChrome later paints; labels start as
        /// "—" until the first refresh. The header strip is the drag handle and holds the minimise
        /// chip. Each setting button steps its property modulo the length of its name array.
        /// </summary>
        Border BuildCard()
        {
            TextBlock title = Label("STRIKE - RECALL AUTO", DimSoft, 10.5, FontWeights.Bold);
            title.Margin = new Thickness(0, 0, 9, 0);
            titleState = Label("OFF", Dim, 10.5, FontWeights.Bold);
            StackPanel titleLeft = new StackPanel { Orientation = Orientation.Horizontal };
            titleLeft.Children.Add(title);
            titleLeft.Children.Add(titleState);

            Button chip = ChromeButton("—", DimSoft);
            chip.Click += delegate { ToggleMin(); };

            DockPanel head = new DockPanel
            {
                LastChildFill = true,
                Cursor = Cursors.SizeAll,
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 0, 0, 9)
            };
            DockPanel.SetDock(chip, Dock.Right);
            head.Children.Add(chip);
            head.Children.Add(titleLeft);
            head.MouseLeftButtonDown += OnDragStart;
            head.MouseLeftButtonUp += OnDragEnd;
            head.MouseMove += OnDragMove;

            armBtn = new Button
            {
                Content = "ENABLE AUTO",
                Template = ButtonSkin(),
                Height = 32,
                Margin = new Thickness(0, 0, 0, 11),
                Foreground = Gold,
                Background = GoldFill,
                BorderBrush = Gold,
                BorderThickness = new Thickness(1.3),
                FontFamily = Mono,
                FontWeight = FontWeights.Bold,
                FontSize = 12.5,
                Cursor = Cursors.Hand
            };
            armBtn.Click += delegate { ToggleArm(); };

            atmLine = Label("—", Dim, 11.5, FontWeights.Normal);
            qtyLine = Label("—", Dim, 11.5, FontWeights.Normal);

            srcBtn = SettingBtn();
            srcBtn.Click += delegate
            {
                // Stepping wraps around: ATR (2) plus 1 modulo 3 gives ATM (0). A bracket that is
                // already pending keeps the tick distances fixed at entry.
                BracketSource = (BracketSource + 1) % SrcName.Length;
                RefreshChrome();
                Print("Taldeto Strike - Recall Auto bracket source " + SrcName[BracketSource]);
            };

            bkLine = Label("—", Dim, 11.5, FontWeights.Normal);

            dirBtn = SettingBtn();
            dirBtn.Click += delegate
            {
                Direction = (Direction + 1) % DirName.Length;
                RefreshChrome();
                Print("Taldeto Strike - Recall Auto direction " + DirName[Direction]);
            };

            modeBtn = SettingBtn();
            modeBtn.Click += delegate
            {
                AutoMode = (AutoMode + 1) % ModeName.Length;
                RefreshChrome();
                Print("Taldeto Strike - Recall Auto mode " + ModeName[AutoMode]);
            };

            // Row order on the card: mode, side and risk source as buttons, then ATM, SL/TP and
            // quantity as read-only text.
            StackPanel meta = new StackPanel();
            meta.Children.Add(MetaRow("MODE", null, modeBtn));
            meta.Children.Add(MetaRow("SIDE", null, dirBtn));
            meta.Children.Add(MetaRow("RISK", null, srcBtn));
            meta.Children.Add(MetaRow("ATM", atmLine));
            meta.Children.Add(MetaRow("SL/TP", bkLine));
            meta.Children.Add(MetaRow("QTY", qtyLine));

            microBox = new CheckBox
            {
                Content = "Use micros (experimental)",
                IsChecked = UseMicros,
                Template = ToggleSkin(),
                Margin = new Thickness(0, 6, 0, 2),
                FontFamily = Mono,
                FontSize = 11.5,
                Cursor = Cursors.Hand
            };
            // The handlers are attached after IsChecked is set in the initializer, so building the
            // card does not call OnMicrosChanged.
            microBox.Checked += delegate { OnMicrosChanged(true); };
            microBox.Unchecked += delegate { OnMicrosChanged(false); };
            PaintToggle(microBox, UseMicros);

            lastLine = Label("—", DimSoft, 10.5, FontWeights.Normal);
            lastLine.TextTrimming = TextTrimming.CharacterEllipsis;
            lastLine.Margin = new Thickness(0, 7, 0, 0);

            statusTick = new Border
            {
                Width = 3,
                Background = Dim,
                Margin = new Thickness(0, 1, 8, 1)
            };

            // Seeded from lastStatus, so a status set before the card existed still shows.
            statusLine = Label(lastStatus, Dim, 10.5, FontWeights.Normal);
            statusLine.TextWrapping = TextWrapping.Wrap;

            DockPanel status = new DockPanel
            {
                LastChildFill = true,
                Margin = new Thickness(0, 9, 0, 0)
            };
            DockPanel.SetDock(statusTick, Dock.Left);
            status.Children.Add(statusTick);
            status.Children.Add(statusLine);

            StackPanel content = new StackPanel();
            content.Children.Add(armBtn);
            content.Children.Add(meta);
            content.Children.Add(microBox);
            content.Children.Add(Rule());
            content.Children.Add(lastLine);
            content.Children.Add(Rule());
            content.Children.Add(status);

            body = new Grid();
            body.Children.Add(content);

            StackPanel right = new StackPanel { Margin = new Thickness(13, 9, 13, 11) };
            right.Children.Add(head);
            right.Children.Add(body);

            // The narrow left bar that RefreshChrome colours by arm state.
            spine = new Border { Width = 4, Background = Dim };

            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(spine, 0);
            Grid.SetColumn(right, 1);
            row.Children.Add(spine);
            row.Children.Add(right);

            // Width 272 matches the width ToggleMin restores.
            return new Border
            {
                Background = Ink,
                BorderBrush = DimEdge,
                BorderThickness = new Thickness(1.4),
                Width = 272,
                Child = row,
                SnapsToDevicePixels = true
            };
        }

        /// <summary>
        /// Shared style for the three cycling setting buttons. RefreshChrome sets their text and
        /// colours.
        /// </summary>
        static Button SettingBtn()
        {
            return new Button
            {
                Content = "—",
                Template = ButtonSkin(),
                Height = 19,
                MinWidth = 86,
                Padding = new Thickness(7, 0, 7, 0),
                Foreground = DimSoft,
                Background = Brushes.Transparent,
                BorderBrush = DimEdge,
                BorderThickness = new Thickness(1),
                FontFamily = Mono,
                FontWeight = FontWeights.Bold,
                FontSize = 10,
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// A one-pixel separator between the settings, the last-action line and the status.
        /// </summary>
        static Border Rule()
        {
            return new Border
            {
                Height = 1,
                Background = RuleBrush,
                Margin = new Thickness(0, 11, 0, 10)
            };
        }

        static DockPanel MetaRow(string key, TextBlock value)
        {
            return MetaRow(key, value, null);
        }

        /// <summary>
        /// When control is given it fills the row and value is ignored; otherwise value must be
        /// non-null and is trimmed with an ellipsis. The key column is a fixed 38 px, so the values
        /// line up.
        /// </summary>
        static DockPanel MetaRow(string key, TextBlock value, UIElement control)
        {
            TextBlock k = Label(key, DimSoft, 9.5, FontWeights.Bold);
            k.Width = 38;
            k.Margin = new Thickness(0, 1, 0, 0);
            DockPanel row = new DockPanel
            {
                LastChildFill = true,
                Margin = new Thickness(0, 0, 0, 3)
            };
            DockPanel.SetDock(k, Dock.Left);
            row.Children.Add(k);
            if (control != null)
                row.Children.Add(control);
            else
            {
                value.TextTrimming = TextTrimming.CharacterEllipsis;
                row.Children.Add(value);
            }
            return row;
        }

        /// <summary>
        /// Cyan when on and soft dim when off. Through ToggleSkin this also fills the box.
        /// </summary>
        static void PaintToggle(CheckBox box, bool on)
        {
            if (box != null)
                box.Foreground = on ? Cyan : DimSoft;
        }

        static TextBlock Label(string text, Brush fg, double size, FontWeight weight)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = fg,
                FontFamily = Mono,
                FontSize = size,
                FontWeight = weight,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        static Button ChromeButton(string text, Brush fg)
        {
            return new Button
            {
                Content = text,
                Template = ButtonSkin(),
                Width = 18,
                Height = 18,
                Margin = new Thickness(6, 0, 0, 0),
                Foreground = fg,
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontFamily = Mono,
                FontSize = 11,
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Freezing makes the brush immutable, so the shared static brushes can be used from any
        /// thread and any instance.
        /// </summary>
        static SolidColorBrush Freeze(Color c, byte a)
        {
            SolidColorBrush b = new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Collapsing body leaves only the header. 176 px keeps the title and chip visible.
        /// </summary>
        void ToggleMin()
        {
            minimized = !minimized;
            if (body != null) body.Visibility = minimized ? Visibility.Collapsed : Visibility.Visible;
            if (card != null) card.Width = minimized ? 176 : 272;
        }

        /// <summary>
        /// Without an active license, arming is forced off instead of toggled. On arm, Chart Trader
        /// is looked up first, so the destination in the status text is current.
        /// </summary>
        void ToggleArm()
        {
            if (!licenseOk) RefreshLicense();
            if (!licenseOk)
            {
                armed = false;
                SetStatus(licenseMsg, 3);
                RefreshChrome();
                return;
            }
            armed = !armed;
            // Resolve Chart Trader on arm so the destination shown is current.
            if (armed) FindTrader();
            RefreshChrome();
            if (!armed)
                Print("Taldeto Strike - Recall Auto OFF");
            else
            {
                string dest = DescribeDest();
                Print("Taldeto Strike - Recall Auto ARMED — will send " + dest);
                SetStatus("Armed — will send " + dest + ".", KindIdle);
            }
        }

        /// <summary>
        /// Writes the property directly, so the next Enter and TryFinishBracket resolve the
        /// execution instrument with the new setting. The status text is refreshed only while
        /// armed.
        /// </summary>
        void OnMicrosChanged(bool on)
        {
            UseMicros = on;
            PaintToggle(microBox, on);
            RefreshChrome();
            if (armed)
            {
                string dest = DescribeDest();
                Print("Taldeto Strike - Recall Auto will send " + dest);
                SetStatus("Armed — will send " + dest + ".", KindIdle);
            }
        }

        /// <summary>
        /// Runs on every timer tick, after each strike and after each setting change. Chart
        /// Trader's ATM and quantity are read fresh each time, so the card follows edits made
        /// there. The quantity uses the same fallback as Enter but shows "—" where Enter would send
        /// 1.
        /// </summary>
        void RefreshChrome()
        {
            FindTrader();

            if (titleState != null)
            {
                if (!licenseOk)
                {
                    titleState.Text = "License not active";
                    titleState.Foreground = Gold;
                }
                else
                {
                    titleState.Text = armed
                        ? (AutoMode == ModeSemi ? "ARMED SEMI" : "ARMED FULL")
                        : "OFF";
                    titleState.Foreground = armed ? Cyan : Dim;
                }
            }
            if (spine != null) spine.Background = armed ? Cyan : Dim;
            if (card != null) card.BorderBrush = armed ? Cyan : DimEdge;

            if (armBtn != null)
            {
                armBtn.Content = armed ? "DISABLE AUTO" : "ENABLE AUTO";
                armBtn.Foreground = armed ? Cyan : Gold;
                armBtn.BorderBrush = armBtn.Foreground;
                armBtn.Background = armed ? CyanFill : GoldFill;
            }

            string atmName = "open Chart Trader";
            string qty = "—";
            if (chartTrader != null)
            {
                AtmStrategy atm = chartTrader.AtmStrategy;
                atmName = atm == null || string.IsNullOrWhiteSpace(atm.Template) || atm.Template == "None"
                    ? "none selected" : atm.Template;

                int q = chartTrader.Quantity;
                if (q < 1 && atm != null) q = atm.EntryQuantity > 0 ? atm.EntryQuantity : atm.DefaultQuantity;
                qty = q < 1 ? "—" : q.ToString();
            }

            // With micros on, a failed MNQ lookup marks the quantity "MNQ?" (painted gold below),
            // and an NQ or MNQ chart gets "MNQ" appended. Other masters show the plain number.
            if (qty != "—")
            {
                Instrument chartIns = chartTrader != null && chartTrader.Instrument != null
                    ? chartTrader.Instrument : Instrument;
                Instrument exec;
                string fault;
                if (UseMicros && !TryExecInstrument(chartIns, out exec, out fault))
                    qty = qty + " MNQ?";
                else if (UseMicros && chartIns != null)
                {
                    string master = MasterName(chartIns);
                    if (master == "NQ" || master == "MNQ")
                        qty = qty + " MNQ";
                }
            }

            bool viaAtm = BracketSource == SrcAtm;

            if (modeBtn != null)
            {
                modeBtn.Content = ModeName[AutoMode];
                bool semi = AutoMode == ModeSemi;
                modeBtn.Foreground = !armed ? DimSoft : (semi ? Gold : Cyan);
                modeBtn.BorderBrush = !armed ? DimEdge : (semi ? Gold : Cyan);
            }

            if (srcBtn != null)
            {
                srcBtn.Content = SrcName[BracketSource];
                srcBtn.Foreground = armed ? Cyan : DimSoft;
                srcBtn.BorderBrush = armed ? Cyan : DimEdge;
            }

            if (dirBtn != null)
            {
                dirBtn.Content = DirName[Direction];
                bool bothSides = Direction == DirBoth;
                dirBtn.Foreground = !armed ? DimSoft : (bothSides ? Cyan : Gold);
                dirBtn.BorderBrush = !armed ? DimEdge : (bothSides ? Cyan : Gold);
            }

            if (atmLine != null)
            {
                atmLine.Text = viaAtm ? atmName : "not used";
                // Gold warns that the ATM source is selected but no template is set or Chart
                // Trader is not open; otherwise the line is dim, or softer when ATM is not used.
                atmLine.Foreground = viaAtm && (atmName == "none selected" || atmName == "open Chart Trader")
                    ? Gold : (viaAtm ? Dim : DimSoft);
            }

            if (bkLine != null)
            {
                if (viaAtm)
                {
                    bkLine.Text = "from ATM";
                    bkLine.Foreground = DimSoft;
                }
                else
                {
                    int sl, tp;
                    // When the preview cannot size, it shows the configured dollars or multipliers
                    // instead, with "(waiting)" for ATR until a strike supplies one.
                    bkLine.Text = PreviewBracket(out sl, out tp)
                        ? sl + " / " + tp + " ticks"
                        : (BracketSource == SrcDollar
                            ? "$" + StopDollars + " / $" + TargetDollars
                            : "atr x" + AtrStopMultiplier + " / x" + AtrTargetMultiplier + "  (waiting)");
                    bkLine.Foreground = Dim;
                }
            }

            if (qtyLine != null)
            {
                qtyLine.Text = qty;
                qtyLine.Foreground = qty.EndsWith("MNQ?", StringComparison.Ordinal) ? Gold : Dim;
            }

            PaintStatus();
        }

        /// <summary>
        /// Any unknown kind falls back to the dim idle colour.
        /// </summary>
        static SolidColorBrush KindBrush(int kind)
        {
            if (kind == KindTake) return Cyan;
            if (kind == KindSkip) return Gold;
            if (kind == KindFault) return Red;
            return Dim;
        }

        void PaintStatus()
        {
            SolidColorBrush col = KindBrush(lastKind);
            if (statusLine != null)
            {
                statusLine.Text = lastStatus;
                statusLine.Foreground = col;
            }
            if (statusTick != null) statusTick.Background = col;
        }

        /// <summary>
        /// Stores the text and kind before painting. This works before the card exists, because
        /// PaintStatus skips null controls and BuildCard later seeds from lastStatus.
        /// </summary>
        void SetStatus(string text, int kind)
        {
            lastStatus = text;
            lastKind = kind;
            PaintStatus();
        }

        /// <summary>
        /// Stores the grab point inside the card and captures the mouse, so moves still arrive when
        /// the pointer leaves the header. Handled keeps the click from reaching the chart.
        /// </summary>
        void OnDragStart(object sender, MouseButtonEventArgs e)
        {
            if (layer == null || card == null) return;
            dragging = true;
            dragOffset = e.GetPosition(card);
            ((UIElement)sender).CaptureMouse();
            e.Handled = true;
        }

        void OnDragEnd(object sender, MouseButtonEventArgs e)
        {
            dragging = false;
            ((UIElement)sender).ReleaseMouseCapture();
        }

        void OnDragMove(object sender, MouseEventArgs e)
        {
            if (!dragging || layer == null || card == null) return;
            Point p = e.GetPosition(layer);
            // Max(0) keeps the card from being dragged past the left or top edge of the layer.
            Canvas.SetLeft(card, Math.Max(0, p.X - dragOffset.X));
            Canvas.SetTop(card, Math.Max(0, p.Y - dragOffset.Y));
        }

        /// <summary>
        /// Searches the chart window's visual tree depth-first for the first ChartTrader and caches
        /// it. It stays null, and the search repeats, until one exists.
        /// </summary>
        void FindTrader()
        {
            if (chartTrader != null || ChartControl == null) return;
            Window win = Window.GetWindow(ChartControl);
            if (win == null) return;
            chartTrader = FindChild<ChartTrader>(win);
        }

        /// <summary>
        /// Uses the window's Content when it is a Grid, otherwise the first Grid found in the
        /// visual tree.
        /// </summary>
        static Grid FindHost(Window win)
        {
            Grid grid = win.Content as Grid;
            if (grid != null) return grid;
            return FindChild<Grid>(win);
        }

        /// <summary>
        /// A depth-first, pre-order search that returns the first descendant of type T. The parent
        /// itself is never tested, and null means no match.
        /// </summary>
        static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            int n = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < n; i++)
            {
                DependencyObject c = VisualTreeHelper.GetChild(parent, i);
                T hit = c as T;
                if (hit != null) return hit;
                hit = FindChild<T>(c);
                if (hit != null) return hit;
            }
            return null;
        }

        // ---------------------------------------------------------------------
        // Properties
        // ---------------------------------------------------------------------

        [NinjaScriptProperty]
        [Range(0, 1)]
        [Display(Name = "Mode", Description = "0 full auto (keeps firing), 1 semi auto (one trade then off). Cycle it on the panel.", GroupName = "Taldeto Strike - Recall", Order = 0)]
        public int AutoMode { get; set; }

        /// <summary>
        /// 0 both, 1 longs only, 2 shorts only; the panel's SIDE button changes it at runtime.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 2)]
        [Display(Name = "Sides", Description = "0 both, 1 longs only, 2 shorts only. Cycle it on the panel.", GroupName = "Taldeto Strike - Recall", Order = 1)]
        public int Direction { get; set; }

        /// <summary>
        /// Changing it from the panel affects the next entry and the SL/TP preview, not a bracket
        /// already pending.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 2)]
        [Display(Name = "Bracket source", Description = "0 ATM template, 1 dollar brackets, 2 ATR. Cycle it on the panel.", GroupName = "Taldeto Strike - Recall", Order = 2)]
        public int BracketSource { get; set; }

        /// <summary>
        /// Not range-limited; zero or a negative value ends up as a 1-tick stop after the floor in
        /// ResolveBracket.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Stop loss ($)", Description = "Dollar source only. 225 is what the strategy runs.", GroupName = "Taldeto Strike - Recall", Order = 3)]
        public double StopDollars { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Take profit ($)", Description = "Dollar source only. 200 is what the strategy runs.", GroupName = "Taldeto Strike - Recall", Order = 4)]
        public double TargetDollars { get; set; }

        /// <summary>
        /// A zero multiplier gives a raw size of 1 tick, which the min-stop clamp then raises.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "ATR stop multiplier", Description = "ATR source only. Applied to the 5-second ATR, as the strategy does.", GroupName = "Taldeto Strike - Recall", Order = 5)]
        public double AtrStopMultiplier { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "ATR target multiplier", GroupName = "Taldeto Strike - Recall", Order = 6)]
        public double AtrTargetMultiplier { get; set; }

        /// <summary>
        /// All four tick bounds must satisfy min ≤ max to take effect; otherwise Clamp passes the
        /// raw value through.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 400)]
        [Display(Name = "Min stop (ticks)", Description = "ATR source only.", GroupName = "Taldeto Strike - Recall", Order = 7)]
        public int MinStopTicks { get; set; }

        [NinjaScriptProperty]
        [Range(1, 400)]
        [Display(Name = "Max stop (ticks)", GroupName = "Taldeto Strike - Recall", Order = 8)]
        public int MaxStopTicks { get; set; }

        [NinjaScriptProperty]
        [Range(1, 400)]
        [Display(Name = "Min target (ticks)", GroupName = "Taldeto Strike - Recall", Order = 9)]
        public int MinTargetTicks { get; set; }

        [NinjaScriptProperty]
        [Range(1, 400)]
        [Display(Name = "Max target (ticks)", GroupName = "Taldeto Strike - Recall", Order = 10)]
        public int MaxTargetTicks { get; set; }

        /// <summary>
        /// Also toggled from the panel checkbox, which writes this property directly.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Use micros (experimental)", Description = "Keep the NQ Recall signal, but send the order on the matching MNQ "
            + "contract. Quantity is not scaled. Dollar and ATR ticks stay on NQ so the bracket does not jump 10×.", GroupName = "Taldeto Strike - Recall", Order = 11)]
        public bool UseMicros { get; set; }
    }
}
