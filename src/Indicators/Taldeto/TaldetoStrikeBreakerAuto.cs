/*
 * Watches a shared strike feed and, when a live signal for this chart's instrument arrives,
 * filters it and places a market entry through the account picked in Chart Trader, then protects
 * the entry with a stop and a target. Feed events are moved onto the chart's dispatcher and
 * checked in HandleStrike. Enter then either hands the order to an ATM template, or sends it alone
 * and keeps the bracket ticks in the pending fields until TryFinishBracket sees the position and
 * submits an OCO stop and limit. Bracket ticks come from ResolveBracket and ComputeBook, which use
 * a 14-bar ATR kept by OnBarUpdate, a live pad and nearby pins. A card drawn on a canvas over the
 * chart window shows and cycles the settings, and a 400 ms timer repaints it and retries the
 * pending bracket.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.NinjaScript.Indicators.Taldeto {
    public class TaldetoStrikeBreakerAuto : Indicator {
        /// <summary>
        /// Marks the canvas so Attach can find a layer already placed in the host grid instead of
        /// adding a second one.
        /// </summary>
        private const string LayerTag = "TaldetoStrikeBreakerAutoLayer";
        /// <summary>
        /// Cached by FindTrader on the first successful lookup and cleared only in Detach; every
        /// trading path reads the account, instrument, quantity and ATM from it.
        /// </summary>
        private ChartTrader chartTrader;
        private Canvas layer;
        private Border card;
        private Grid body;
        private TextBlock titleState;
        private TextBlock atmLine;
        private TextBlock qtyLine;
        private TextBlock statusLine;
        private Border spine;
        private Border statusTick;
        private Button armBtn;
        private Button srcBtn;
        private Button dirBtn;
        private Button modeBtn;
        private TextBlock bkLine;
        private TextBlock lastLine;
        private CheckBox pressBox;
        private CheckBox tensBox;
        private CheckBox microBox;
        private DispatcherTimer clock;
        /// <summary>
        /// Set once DataLoaded has subscribed to the feed and queued Attach, so a repeated
        /// DataLoaded pass does not subscribe twice; Detach clears it.
        /// </summary>
        private bool wired;
        private bool minimized;
        /// <summary>
        /// Only the arm button and the semi-mode disarm change this; while it is false,
        /// HandleStrike reports the strike and stops before any filter runs.
        /// </summary>
        private bool armed;
        /// <summary>
        /// Values of BracketSource, also used as indexes into SrcName; the panel cycles them 0, 1,
        /// 2, 0.
        /// </summary>
        private const int SrcAtm = 0;
        private const int SrcDollar = 1;
        private const int SrcAtr = 2;
        /// <summary>
        /// Values of Direction, used as indexes into DirName.
        /// </summary>
        private const int DirBoth = 0;
        private const int DirLongs = 1;
        private const int DirShorts = 2;
        /// <summary>
        /// Values of AutoMode; in semi mode the panel disarms after one take.
        /// </summary>
        private const int ModeFull = 0;
        private const int ModeSemi = 1;
        private bool dragging;
        private Point dragOffset;
        /// <summary>
        /// Colour class of lastStatus: 0 idle, 1 take, 2 skip, 3 fault, as KindBrush maps them.
        /// </summary>
        private int lastKind;
        /// <summary>
        /// Holds the running sum of true ranges until atrReady is set, then the smoothed ATR in
        /// price units.
        /// </summary>
        private double atr;
        private bool atrReady;
        /// <summary>
        /// The pending fields describe an entry sent without an ATM whose bracket is not yet
        /// placed; TryFinishBracket uses them up within 12 seconds of pendingUtc.
        /// </summary>
        private bool pending;
        private int pendingDir;
        private int pendingStop;
        private int pendingTarget;
        private DateTime pendingUtc;
        /// <summary>
        /// Result of the last EnsureLicense call; RefreshChrome uses it to choose the title text.
        /// </summary>
        private bool licenseOk;
        private const string LicenseProduct = "taldeto-auto";
        /// <summary>
        /// Named forms of the status kinds that SetStatus and KindBrush take.
        /// </summary>
        private const int KindIdle = 0;
        private const int KindTake = 1;
        private const int KindSkip = 2;
        private const int KindFault = 3;
        /// <summary>
        /// Default WPF and XAML namespaces, spliced into the template strings so XamlReader.Parse
        /// can resolve the elements and x:Name.
        /// </summary>
        private const string XmlNs = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

        /// <summary>
        /// SetDefaults fills property defaults, Configure checks the licence, DataLoaded wires the
        /// feed and builds the panel once, and Terminated undoes both. UI work goes through the
        /// chart dispatcher because the card lives in the chart window.
        /// </summary>
        protected override void OnStateChange() {
            if (State == State.SetDefaults) {
                Name = "Taldeto Strike Breaker Auto";
                Description = "Optional full-auto panel. Enters on Strike. Bracket from ATM, dollars, or ATR + pad + pin. Size comes from Chart Trader.";
                // Bars are processed only at close, so the ATR moves forward once per completed
                // bar.
                Calculate = Calculate.OnBarClose;
                IsOverlay = true;
                DisplayInDataBox = false;
                DrawOnPricePanel = false;
                PaintPriceMarkers = false;
                IsAutoScale = false;
                IsSuspendedWhileInactive = false;
                AutoMode = ModeFull;
                Direction = DirBoth;
                // ATR plus pad plus pin is the default bracket source.
                BracketSource = SrcAtr;
                UseMicros = false;
                StopDollars = 225.0;
                TargetDollars = 200.0;
                RequirePressure = true;
                RequireTension = true;
                return;
            }

            if (State == State.Configure) {
                EnsureLicense();
                return;
            }

            if (State == State.DataLoaded) {
                // The wired flag stops a second DataLoaded pass from adding another Fired handler,
                // which would deliver each strike twice.
                if (ChartControl != null && wired == false) {
                    wired = true;
                    TaldetoStrikeBreakerFeed.Fired += OnStrike;
                    // Queued on the dispatcher because the visual tree may only be touched from
                    // the chart's UI thread.
                    ChartControl.Dispatcher.InvokeAsync(Attach);
                }
                return;
            }

            if (State == State.Terminated) {
                // Removing the handler from the static event drops the feed's reference to this
                // instance.
                TaldetoStrikeBreakerFeed.Fired -= OnStrike;
                if (ChartControl != null) {
                    ChartControl.Dispatcher.InvokeAsync(Detach);
                }
                else {
                    Detach();
                }
            }
        }

        /// <summary>
        /// The ATR only moves forward while licensed; the bracket retry runs either way, so an
        /// entry already sent can still be protected. The retry goes through the chart
        /// dispatcher, where Enter and the timer also run it and Chart Trader lives.
        /// </summary>
        protected override void OnBarUpdate() {
            if (EnsureLicense()) {
                UpdateAtr();
            }
            if (ChartControl != null) {
                ChartControl.Dispatcher.InvokeAsync(TryFinishBracket);
            }
            else {
                TryFinishBracket();
            }
        }

        /// <summary>
        /// Asks the licence guard on every call instead of caching, so gaining or losing a licence
        /// takes effect at the next strike, click or timer tick. A null decision or any exception
        /// counts as unlicensed, and licenseMsg keeps the guard's message or falls back to "ok" or
        /// "unlicensed".
        /// </summary>
        bool EnsureLicense() {
            try {
                var decision = global::Taldeto.Licensing.LicenseGuard.Check("taldeto-auto", null);
                licenseOk = decision != null && decision.Allowed;
                licenseMsg = decision == null || string.IsNullOrEmpty(decision.Message) ? (licenseOk ? "ok" : "unlicensed") : decision.Message;
            }
            catch {
                licenseOk = false;
                licenseMsg = "unlicensed";
            }
            return licenseOk;
        }

        /// <summary>
        /// Runs on whatever thread raises Fired. Historical snapshots and snapshots for other
        /// instruments, compared by full name, are dropped first. The rest is queued onto the chart
        /// dispatcher so the checkboxes and status controls are read on their own thread.
        /// </summary>
        void OnStrike(TaldetoStrikeBreakerSnap snap) {
            if (snap == null || snap.Historical) {
                return;
            }
            if (Instrument == null || snap.FullName != Instrument.FullName) {
                return;
            }

            if (ChartControl != null) {
                ChartControl.Dispatcher.InvokeAsync(() => HandleStrike(snap));
            }
            else {
                HandleStrike(snap);
            }
        }

        /// <summary>
        /// Checks run in this order: licence, armed, side, pressure, tension, duplicate. The first
        /// check that fails sets a status and returns, so only a strike that passes all of them
        /// reaches Enter. Any exception from the checks or from Enter is shown as a fault status
        /// instead of escaping into the dispatcher.
        /// </summary>
        void HandleStrike(TaldetoStrikeBreakerSnap snap) {
            try {
                if (!EnsureLicense()) {
                    SetStatus("Unlicensed — Tools → Taldeto License Manager.", 3);
                    return;
                }

                if (armed == false) {
                    SetStatus(((snap.Dir > 0) ? "Long" : "Short") + " Strike — auto is off.", KindIdle);
                    return;
                }

                // Dir is signed: a positive value is long, a negative value is short.
                if (Direction == TaldetoStrikeBreakerAuto.DirLongs && snap.Dir < 0) {
                    SetStatus("Skip — shorts are off.", KindSkip);
                    Print("Taldeto Strike Breaker Auto skip SHORT — shorts are off.");
                    return;
                }

                if (Direction == TaldetoStrikeBreakerAuto.DirShorts && snap.Dir > 0) {
                    SetStatus("Skip — longs are off.", KindSkip);
                    Print("Taldeto Strike Breaker Auto skip LONG — longs are off.");
                    return;
                }

                // The checkbox is read here, not RequirePressure; the checkbox handlers keep the
                // two in step. When the panel has not been built, this filter is not applied.
                if (pressBox != null) {
                    var needPress = pressBox.IsChecked == true;
                    // Any vote other than the strike's own Dir value fails, including zero.
                    if (needPress && snap.PressureVote != snap.Dir) {
                        SetStatus("Skip — pressure does not agree.", KindSkip);
                        Print("Taldeto Strike Breaker Auto skip " + Side(snap.Dir) + " — pressure.");
                        return;
                    }
                }

                // Read from the checkbox like pressure. Warm-up is tested before blocking, so a
                // tension that is not ready reports the wait even if it would also block.
                if (tensBox != null) {
                    var needTens = tensBox.IsChecked == true;
                    if (needTens) {
                        if (!snap.TensionReady) {
                            SetStatus("Skip — tension still warming up.", KindSkip);
                            Print("Taldeto Strike Breaker Auto skip " + Side(snap.Dir) + " — tension wait.");
                            return;
                        }
                        if (snap.TensionBlocks) {
                            SetStatus("Skip — tension blocks this side.", KindSkip);
                            Print("Taldeto Strike Breaker Auto skip " + Side(snap.Dir) + " — tension.");
                            return;
                        }
                    }
                }

                // The stamp joins instrument and sequence number. Because taken is static, a
                // second panel on the same instrument loses the TryAdd and skips, and a replayed
                // strike skips too. The stamp is added after the side and filter checks, so a
                // strike this panel rejects stays free for another panel.
                var stamp = snap.FullName + ":" + snap.Seq;
                if (!taken.TryAdd(stamp, 0)) {
                    SetStatus("Strike already taken.", KindSkip);
                    return;
                }

                Enter(snap);
            }
            catch (Exception ex) {
                SetStatus("Error: " + ex.Message, KindFault);
                Print("Taldeto Strike Breaker Auto: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks the licence again, then takes the account, instrument and execution contract from
        /// Chart Trader and refuses if a position is already open there. It then picks a quantity
        /// and either hands a market order to an ATM template, or submits the order alone and
        /// stores the bracket for TryFinishBracket.
        /// </summary>
        void Enter(TaldetoStrikeBreakerSnap snap) {
            if (!EnsureLicense()) {
                SetStatus("Unlicensed — Tools → Taldeto License Manager.", 3);
                return;
            }

            FindTrader();
            if (chartTrader == null) {
                SetStatus("Open Chart Trader, then re-arm.", KindFault);
                Print("Taldeto Strike Breaker Auto: Chart Trader is not open.");
                return;
            }

            var acct = chartTrader.Account;
            var ins = chartTrader.Instrument;
            if (acct == null || ins == null) {
                SetStatus("Pick an account in Chart Trader.", KindFault);
                return;
            }

            // Chart Trader can point at a different instrument than the chart, and the strike was
            // matched against the chart, so a mismatch stops here.
            if (Instrument != null && ins.FullName != Instrument.FullName) {
                SetStatus("Chart Trader instrument does not match this chart.", KindFault);
                Print("Taldeto Strike Breaker Auto skip — instrument mismatch " + ins.FullName + " vs " + Instrument.FullName);
                return;
            }

            Instrument execIns;
            string execFault;
            if (!TryExecInstrument(ins, out execIns, out execFault)) {
                SetStatus(execFault, KindFault);
                Print("Taldeto Strike Breaker Auto: " + execFault);
                return;
            }

            // Flatness is checked on the execution contract, so with micros on, an open MNQ
            // position blocks a new entry from an NQ signal.
            if (!IsFlat(acct, execIns)) {
                SetStatus("Skip — already in a " + MasterName(execIns) + " position.", KindSkip);
                Print("Taldeto Strike Breaker Auto skip " + Side(snap.Dir) + " — already in " + execIns.FullName + ".");
                return;
            }

            var atm = chartTrader.AtmStrategy;
            var atmName = atm != null ? (atm.Template ?? "") : "";
            var viaAtm = (BracketSource == TaldetoStrikeBreakerAuto.SrcAtm);
            if (viaAtm) {
                // A template named "None" is treated the same as an empty name.
                if (string.IsNullOrWhiteSpace(atmName) || atmName == "None") {
                    SetStatus("Pick an ATM Strategy in Chart Trader.", KindFault);
                    Print("Taldeto Strike Breaker Auto: no ATM selected.");
                    return;
                }
            }

            // Example: a Chart Trader quantity of 0 with an ATM entry quantity of 2 sends 2. If
            // the entry quantity is also 0, DefaultQuantity is used, and anything still below 1
            // becomes 1.
            var qty = chartTrader.Quantity;
            if (qty < 1 && atm != null) {
                qty = (atm.EntryQuantity > 0) ? atm.EntryQuantity : atm.DefaultQuantity;
            }
            if (qty < 1) {
                qty = 1;
            }

            int slTicks = 0;
            int tpTicks = 0;
            string bkWhy = string.Empty;
            if (!viaAtm) {
                // With an ATM the template owns the exits, so ticks are sized here only for the
                // dollar and ATR sources; a sizing failure stops before any order is created.
                if (!ResolveBracket(snap, out slTicks, out tpTicks, out bkWhy)) {
                    SetStatus("Skip — could not size the bracket (" + bkWhy + ").", KindFault);
                    return;
                }
            }

            var action = (snap.Dir > 0) ? OrderAction.Buy : OrderAction.SellShort;
            // A market day order named "Entry"; the limit and stop prices are zero because neither
            // applies to a market order.
            var order = acct.CreateOrder(execIns, action, OrderType.Market, TimeInForce.Day, qty, 0, 0, string.Empty, "Entry", null);

            if (viaAtm) {
                // StartAtmStrategy receives the order unsubmitted and submits it itself; a null id
                // means the ATM did not start.
                if (AtmStrategy.StartAtmStrategy(atmName, order) == null) {
                    SetStatus("ATM did not start. Check the Log tab.", KindFault);
                    Print("Taldeto Strike Breaker Auto: StartAtmStrategy returned null for '" + atmName + "' on " + execIns.FullName + ".");
                    return;
                }

                SetStatus("Took " + Side(snap.Dir) + "  " + qty + " " + MasterName(execIns) + " via " + atmName, KindTake);
                Print("Taldeto Strike Breaker Auto TAKE " + Side(snap.Dir) + " qty " + qty + " " + execIns.FullName + " ATM '" + atmName + "' @ " + snap.Px);
                // The last-take line shows the side and the name of the current Direction filter.
                if (lastLine != null) {
                    lastLine.Text = "TAKE " + Side(snap.Dir) + "  " + DirName[Direction].ToLowerInvariant();
                }
                DisarmIfSemi(snap.Dir);
                return;
            }

            // Ticks are stored instead of prices because the stop and target are placed around the
            // average fill once the position exists.
            acct.Submit(new Order[] { order });
            pending = true;
            pendingDir = snap.Dir;
            pendingStop = slTicks;
            pendingTarget = tpTicks;
            pendingUtc = DateTime.UtcNow;

            SetStatus("Took " + Side(snap.Dir) + "  " + qty + " " + MasterName(execIns) + "  SL " + slTicks + "  TP " + tpTicks, KindTake);
            Print("Taldeto Strike Breaker Auto TAKE " + Side(snap.Dir) + " qty " + qty + " " + execIns.FullName + " SL " + slTicks + " TP " + tpTicks + " (" + bkWhy + ") @ " + snap.Px);
            if (lastLine != null) {
                lastLine.Text = "TAKE " + Side(snap.Dir) + "  " + DirName[Direction].ToLowerInvariant();
            }
            DisarmIfSemi(snap.Dir);
            // The position is usually not there yet at this point; bar updates and the timer keep
            // retrying until it appears or 12 seconds pass.
            TryFinishBracket();
        }

        /// <summary>
        /// In semi mode the first take turns auto off, and later strikes only report "auto is off"
        /// until the user re-arms. RefreshChrome then repaints the arm button and the title.
        /// </summary>
        void DisarmIfSemi(int dir) {
            if (AutoMode != TaldetoStrikeBreakerAuto.ModeSemi) {
                return;
            }

            armed = false;
            SetStatus("Took " + Side(dir) + " — semi auto off. Enable again.", KindTake);
            Print("Taldeto Strike Breaker Auto SEMI disarm after TAKE " + Side(dir));
            RefreshChrome();
        }

        /// <summary>
        /// Returns whole ticks for the stop and target plus a short reason. The dollar branch needs
        /// no snapshot, so RefreshChrome can call it with null for a preview; every other source
        /// goes to ComputeBook.
        /// </summary>
        bool ResolveBracket(TaldetoStrikeBreakerSnap snap, out int slTicks, out int tpTicks, out string why) {
            slTicks = 0;
            tpTicks = 0;
            why = string.Empty;

            if (BracketSource == TaldetoStrikeBreakerAuto.SrcDollar) {
                // Uses the chart's tick size, with the master instrument's tick size as a
                // fallback. The chart instrument is used even when orders go to micros, so tick
                // counts stay the same.
                var tick = (TickSize > 0) ? TickSize : (Instrument != null && Instrument.MasterInstrument != null ? Instrument.MasterInstrument.TickSize : 0.0);
                var pv = (Instrument != null && Instrument.MasterInstrument != null) ? Instrument.MasterInstrument.PointValue : 0.0;
                var tickValue = pv * tick;
                if (tickValue <= 0) {
                    why = "no tick value";
                    return false;
                }
                // Example: a tick of 0.25 with point value 20 gives a tick value of 5, so $225
                // becomes 45 ticks and $200 becomes 40. Each result is rounded to the nearest tick
                // and is never below 1.
                slTicks = (int)Math.Max(1, Math.Round(StopDollars / tickValue));
                tpTicks = (int)Math.Max(1, Math.Round(TargetDollars / tickValue));
                why = "$" + StopDollars + "/$" + TargetDollars;
                return true;
            }

            // With no snapshot, the book is sized as a long with entry 0; ComputeBook rejects that
            // entry, so this path then fails.
            var dir = (snap != null) ? snap.Dir : 1;
            var entry = (snap != null) ? snap.Px : 0.0;
            var book = ComputeBook(dir, entry, snap);
            // ComputeBook returns zeros when it cannot size a book, and that case lands here.
            if (book.StopTicks < 1 || book.TargetTicks < 1) {
                why = "could not size the book";
                return false;
            }
            slTicks = book.StopTicks;
            tpTicks = book.TargetTicks;
            why = book.StopWhy + "/" + book.TargetWhy;
            return true;
        }

        /// <summary>
        /// Keeps a 14-bar smoothed ATR. True range needs the prior close, so bar 0 is skipped. Bars
        /// 1 to 14 are summed, and at bar 14 the sum is divided by 14 and atrReady is set. After
        /// that each bar blends in a fourteenth of its range: an ATR of 10 and a true range of 24
        /// give (130 + 24) / 14 = 11.
        /// </summary>
        void UpdateAtr() {
            if (CurrentBar < 1 || TickSize <= 0) {
                return;
            }

            var tr = Math.Max(High[0] - Low[0], Math.Max(Math.Abs(High[0] - Close[1]), Math.Abs(Low[0] - Close[1])));
            if (atrReady == false) {
                // Bar 1 starts the sum, replacing whatever atr held before.
                atr = (CurrentBar == 1) ? tr : atr + tr;
                if (CurrentBar >= 14) {
                    atr = atr / 14.0;
                    atrReady = true;
                }
                return;
            }

            atr = ((atr * 13.0) + tr) / 14.0;
        }

        /// <summary>
        /// Builds stop and target ticks from the ATR, widens the stop past the pad's far edge,
        /// moves the target to a nearby pin, caps the target when entry sits inside a zone, and
        /// finally clamps both. The comments below follow one case, a long at 20000 with tick 0.25
        /// and an ATR of 10, through each step.
        /// </summary>
        Book ComputeBook(int dir, double entry, TaldetoStrikeBreakerSnap snap) {
            var book = new Book();
            // Any of these conditions returns a book of zeros, which callers read as not sized.
            if (TickSize <= 0 || dir == 0 || entry <= 0) {
                return book;
            }

            // Before the ATR is ready, 40 ticks stand in for it; after that it is the ATR in
            // ticks, at least 1. The stop starts at 0.7 of it and the target at 1.4: 40 ticks give
            // 28 and 56.
            var atrTicks = atrReady ? Math.Max(1, (int)Math.Round(atr / TickSize)) : 40;
            var stop = (int)Math.Round(atrTicks * 0.7);
            var target = (int)Math.Round(atrTicks * 1.4);

            book.StopWhy = "atr";
            book.TargetWhy = "atr";

            // Pad edges come from the snapshot when it reports a live pad; otherwise the feed's
            // current live pad for this instrument is used. This is how the preview, which has no
            // snapshot, still sees a pad.
            var padLive = (snap != null && snap.PadLive);
            var padTop = (snap != null) ? snap.PadTop : double.NaN;
            var padBtm = (snap != null) ? snap.PadBtm : double.NaN;
            if (padLive == false && Instrument != null) {
                var live = TaldetoStrikeBreakerFeed.GetLive(Instrument.FullName);
                if (live != null && live.Live) {
                    padLive = true;
                    padTop = live.Top;
                    padBtm = live.Btm;
                }
            }
            if (padLive) {
                // A long's stop goes under the pad bottom and a short's above the pad top, plus 2
                // ticks, and the pad can only widen the stop. With the bottom at 19990 that is 40
                // + 2 = 42 ticks, which beats 28, so the stop becomes 42 and is tagged "pad".
                var inv = (dir > 0) ? padBtm : padTop;
                if (!double.IsNaN(inv) && inv > 0) {
                    var cushion = (int)Math.Round(Math.Abs(entry - inv) / TickSize) + 2;
                    if (cushion > stop) {
                        stop = cushion;
                        book.StopWhy = "pad";
                    }
                }
            }

            TaldetoZoneSnap zone = null;
            if (Instrument != null && Instrument.MasterInstrument != null) {
                zone = TaldetoZonesFeed.Get(Instrument.MasterInstrument.Name);
            }

            // Pins that are not positive or lie on the wrong side of entry are ignored; the
            // nearest remaining pin in the trade's direction wins.
            if (zone != null && zone.Pins != null) {
                var pick = double.NaN;
                var best = double.MaxValue;
                for (var p = 0; p < zone.Pins.Length; p++) {
                    var pin = zone.Pins[p];
                    if (pin <= 0) {
                        continue;
                    }
                    if (dir > 0 && pin <= entry) {
                        continue;
                    }
                    if (dir < 0 && pin >= entry) {
                        continue;
                    }
                    var d = Math.Abs(pin - entry);
                    if (d < best) {
                        best = d;
                        pick = pin;
                    }
                }
                if (!double.IsNaN(pick)) {
                    var pinTicks = (int)Math.Round(Math.Abs(pick - entry) / TickSize);
                    // A pin is used only between max(36, 0.8 ATR ticks) and min(240, 2.5 ATR
                    // ticks). With 40 ATR ticks that range is 36 to 100, so a pin at 20015, 60
                    // ticks away, sets the target to 60 tagged "pin", while a pin 120 ticks away
                    // is ignored.
                    var floor = Math.Max(36, (int)Math.Round(atrTicks * 0.8));
                    var cap = Math.Min(240, (int)Math.Round(atrTicks * 2.5));
                    if (pinTicks >= floor && pinTicks <= cap) {
                        target = pinTicks;
                        book.TargetWhy = "pin";
                    }
                }
            }

            // An entry inside the zone caps the target at max(36, ATR ticks) and adds "+zone",
            // whether or not a pin was used; in the example 60 becomes 40.
            if (zone != null && zone.HasZone && zone.Contains(entry)) {
                target = Math.Min(target, Math.Max(36, atrTicks));
                book.TargetWhy = book.TargetWhy + "+zone";
            }

            // Final limits: stop 24 to 160, target 36 to 240, and the target never below the stop,
            // so the example's target of 40 is lifted to 42. Because of these floors, a sized book
            // always has both values above zero.
            if (stop < 24) {
                stop = 24;
            }
            if (stop > 160) {
                stop = 160;
            }
            if (target < 36) {
                target = 36;
            }
            if (target > 240) {
                target = 240;
            }
            if (target < stop) {
                target = stop;
            }

            book.StopTicks = stop;
            book.TargetTicks = target;
            return book;
        }

        /// <summary>
        /// Places the stop and target for an entry sent without an ATM once its position exists. It
        /// is called right after submit, on each bar and on every 400 ms refresh. Each call returns
        /// quietly until a matching position appears, and pending is cleared after the bracket is
        /// submitted or after 12 seconds.
        /// </summary>
        void TryFinishBracket() {
            if (pending == false) {
                return;
            }

            // When 12 seconds pass with no matching position, the bracket is dropped and a fault
            // status asks the user to attach one by hand.
            if ((DateTime.UtcNow - pendingUtc).TotalSeconds > 12.0) {
                pending = false;
                SetStatus("Entry submitted — attach the bracket if the fill is open.", KindFault);
                return;
            }

            FindTrader();
            if (chartTrader == null) {
                return;
            }

            var acct = chartTrader.Account;
            var ins = chartTrader.Instrument;
            if (acct == null || ins == null) {
                return;
            }

            Instrument execIns;
            string execFault;
            // Works out the execution contract the same way Enter did, so with micros on the MNQ
            // position is the one searched for.
            if (!TryExecInstrument(ins, out execIns, out execFault)) {
                return;
            }

            Position pos = null;
            foreach (var p in acct.Positions) {
                if (p.Instrument != null && p.Instrument.FullName == execIns.FullName && p.MarketPosition != MarketPosition.Flat && p.Quantity > 0) {
                    pos = p;
                    break;
                }
            }

            if (pos == null) {
                return;
            }

            var long_ = pos.MarketPosition == MarketPosition.Long;
            // A position on the other side from the pending entry is not bracketed; the call keeps
            // waiting for one that matches.
            if (pendingDir > 0 && !long_) {
                return;
            }
            if (pendingDir < 0 && long_) {
                return;
            }

            var tick = pos.Instrument.MasterInstrument.TickSize;
            var avgFill = pos.AveragePrice;
            // Converts tick counts into prices around the average fill. Example: a long filled at
            // 20000 with tick 0.25 and 42 ticks each way gets a target at 20010.5 and a stop at
            // 19989.5; shorts are mirrored.
            var target = long_ ? avgFill + pendingTarget * tick : avgFill - pendingTarget * tick;
            var stop = long_ ? avgFill - pendingStop * tick : avgFill + pendingStop * tick;
            target = pos.Instrument.MasterInstrument.RoundToTickSize(target);
            stop = pos.Instrument.MasterInstrument.RoundToTickSize(stop);

            var exit = long_ ? OrderAction.Sell : OrderAction.BuyToCover;
            // Both exits share an OCO id built from the clock's tick count, so a fill on one
            // cancels the other and separate brackets never share a group.
            var oco = "TaldetoBk" + DateTime.UtcNow.Ticks;
            // The whole open quantity is bracketed, not the quantity sent in Enter.
            var qty = pos.Quantity;

            var targetOrder = acct.CreateOrder(pos.Instrument, exit, OrderType.Limit, TimeInForce.Day, qty, target, 0, oco, "TaldetoTarget", null);
            var stopOrder = acct.CreateOrder(pos.Instrument, exit, OrderType.StopMarket, TimeInForce.Day, qty, 0, stop, oco, "TaldetoStop", null);

            acct.Submit(new Order[] { targetOrder, stopOrder });
            pending = false;

            Print("Taldeto Strike Breaker Auto bracket SL " + pendingStop + " TP " + pendingTarget + " from " + avgFill);
        }

        /// <summary>
        /// Returns false as soon as the account holds a non-flat position with quantity above zero
        /// whose full name matches; otherwise returns true.
        /// </summary>
        static bool IsFlat(Account acct, Instrument ins) {
            foreach (var p in acct.Positions) {
                if (p.Instrument != null && p.Instrument.FullName == ins.FullName && p.MarketPosition != MarketPosition.Flat && p.Quantity > 0) {
                    return false;
                }
            }
            return true;
        }

        static string Side(int dir) {
            return (dir > 0) ? "LONG" : "SHORT";
        }

        /// <summary>
        /// Upper-cased master name, used for display and for the NQ and MNQ tests; empty when any
        /// link is missing.
        /// </summary>
        static string MasterName(Instrument ins) {
            if (ins == null || ins.MasterInstrument == null || string.IsNullOrEmpty(ins.MasterInstrument.Name)) {
                return "";
            }
            return ins.MasterInstrument.Name.ToUpperInvariant();
        }

        /// <summary>
        /// Picks the contract that orders go to. Without micros, with no instrument, or for
        /// anything other than NQ, the chart contract is used unchanged and the call succeeds, and
        /// MNQ passes through too. Only NQ is mapped to MNQ, and failing to find that contract is
        /// the only fault.
        /// </summary>
        bool TryExecInstrument(Instrument chartIns, out Instrument exec, out string fault) {
            exec = chartIns;
            fault = null;

            if (UseMicros == false || chartIns == null) {
                return true;
            }

            var master = MasterName(chartIns);
            if (master == "MNQ") {
                return true;
            }
            if (master != "NQ") {
                return true;
            }

            var mapped = MapNqToMnq(chartIns);
            var micro = Instrument.GetInstrument(mapped, false);
            if (micro == null) {
                fault = "Could not find " + mapped + ".";
                return false;
            }

            exec = micro;
            return true;
        }

        /// <summary>
        /// Replaces the leading master name with "MNQ" and keeps the contract suffix, so "NQ" plus
        /// an expiry becomes "MNQ" plus the same expiry. A full name that does not start with the
        /// master name gets "MNQ " put in front.
        /// </summary>
        static string MapNqToMnq(Instrument nq) {
            var full = (nq.FullName != null) ? nq.FullName : "";
            var name = (nq.MasterInstrument != null && nq.MasterInstrument.Name != null) ? nq.MasterInstrument.Name : "NQ";
            if (full.StartsWith(name, StringComparison.OrdinalIgnoreCase)) {
                return "MNQ" + full.Substring(name.Length);
            }
            return "MNQ " + full;
        }

        /// <summary>
        /// Text for the armed status that says where orders will go: the execution contract's full
        /// name, a note when micros is on but the instrument is neither NQ nor MNQ, or the lookup
        /// fault.
        /// </summary>
        string DescribeDest() {
            var ins = Instrument;
            if (ins == null && chartTrader != null) {
                ins = chartTrader.Instrument;
            }
            if (ins == null) {
                return "the Chart Trader instrument";
            }

            var master = MasterName(ins);
            if (UseMicros == true && master != "NQ" && master != "MNQ") {
                return ins.FullName + " (Use micros only maps NQ to MNQ)";
            }

            Instrument exec;
            string fault;
            if (TryExecInstrument(ins, out exec, out fault) == false) {
                return fault;
            }

            return (exec != null) ? exec.FullName : ins.FullName;
        }

        /// <summary>
        /// Runs on the chart dispatcher. It finds the window's root grid and, if a tagged layer
        /// already exists, reuses it and returns without building a card. Otherwise it adds a
        /// full-span canvas on top, places the card at 18, 46 and starts the refresh timer.
        /// </summary>
        void Attach() {
            try {
                var win = Window.GetWindow(ChartControl);
                if (win == null) {
                    return;
                }

                var host = FindHost(win);
                if (host == null) {
                    return;
                }

                foreach (var child in host.Children) {
                    var fe = child as FrameworkElement;
                    if (fe != null && LayerTag.Equals(fe.Tag)) {
                        layer = fe as Canvas;
                        return;
                    }
                }

                layer = new Canvas();
                layer.Tag = LayerTag;
                layer.IsHitTestVisible = true;
                layer.ClipToBounds = false;
                layer.HorizontalAlignment = HorizontalAlignment.Stretch;
                layer.VerticalAlignment = VerticalAlignment.Stretch;
                // The high z-index and the full row and column span make the canvas cover the
                // whole host grid, above the chart.
                System.Windows.Controls.Panel.SetZIndex(layer, 2000);
                Grid.SetRowSpan(layer, Math.Max(1, host.RowDefinitions.Count));
                Grid.SetColumnSpan(layer, Math.Max(1, host.ColumnDefinitions.Count));
                host.Children.Add(layer);

                card = BuildCard();
                Canvas.SetLeft(card, 18);
                Canvas.SetTop(card, 46);
                layer.Children.Add(card);

                FindTrader();
                RefreshChrome();

                // Every 400 ms the card repaints from Chart Trader and the pending bracket is
                // retried.
                clock = new DispatcherTimer();
                clock.Interval = TimeSpan.FromMilliseconds(400);
                clock.Tick += (s, e) => {
                    RefreshChrome();
                };
                clock.Start();
            }
            catch (Exception ex) {
                Print("Taldeto Strike Breaker Auto attach: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops the timer before removing the layer, so no tick runs against removed controls. The
        /// finally block clears the references and wired even if the removal throws.
        /// </summary>
        void Detach() {
            try {
                if (clock != null) {
                    clock.Stop();
                    clock = null;
                }

                if (layer != null) {
                    var parent = layer.Parent as Grid;
                    if (parent != null && parent.Children.Contains(layer)) {
                        parent.Children.Remove(layer);
                    }
                }
            }
            catch (Exception ex) {
                Print("Taldeto Strike Breaker Auto detach: " + ex.Message);
            }
            finally {
                layer = null;
                card = null;
                chartTrader = null;
                wired = false;
            }
        }

        /// <summary>
        /// A borderless button template built from XAML text. Hover and press only lower the
        /// opacity, so each button keeps its own colours through TemplateBinding. A new template is
        /// parsed on every call.
        /// </summary>
        static ControlTemplate ButtonSkin() {
            var raw = "";
            raw += "<ControlTemplate TargetType=\"Button\" " + XmlNs + ">";
            raw += "  <Border x:Name=\"b\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\"";
            raw += "          BorderThickness=\"{TemplateBinding BorderThickness}\" SnapsToDevicePixels=\"True\">";
            raw += "    <ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/>";
            raw += "  </Border>";
            raw += "  <ControlTemplate.Triggers>";
            raw += "    <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"b\" Property=\"Opacity\" Value=\"0.80\"/></Trigger>";
            raw += "    <Trigger Property=\"IsPressed\" Value=\"True\"><Setter TargetName=\"b\" Property=\"Opacity\" Value=\"0.58\"/></Trigger>";
            raw += "  </ControlTemplate.Triggers>";
            raw += "</ControlTemplate>";
            return (ControlTemplate)XamlReader.Parse(raw);
        }

        /// <summary>
        /// Draws the check box as an 11-pixel square beside its text. When checked, the square
        /// fills with the box's Foreground, which PaintToggle sets, so a checked box shows cyan.
        /// </summary>
        static ControlTemplate ToggleSkin() {
            var xml = "";
            xml += "<ControlTemplate TargetType=\"CheckBox\" " + XmlNs + ">";
            xml += "  <StackPanel Orientation=\"Horizontal\" Background=\"Transparent\">";
            xml += "    <Border x:Name=\"box\" Width=\"11\" Height=\"11\" Margin=\"0,2,9,0\" VerticalAlignment=\"Top\"";
            xml += "            BorderThickness=\"1.2\" BorderBrush=\"#6E8598\" Background=\"Transparent\" SnapsToDevicePixels=\"True\"/>";
            xml += "    <ContentPresenter VerticalAlignment=\"Center\"/>";
            xml += "  </StackPanel>";
            xml += "  <ControlTemplate.Triggers>";
            xml += "    <Trigger Property=\"IsChecked\" Value=\"True\">";
            xml += "      <Setter TargetName=\"box\" Property=\"Background\" Value=\"{Binding Foreground, RelativeSource={RelativeSource TemplatedParent}}\"/>";
            xml += "      <Setter TargetName=\"box\" Property=\"BorderBrush\" Value=\"{Binding Foreground, RelativeSource={RelativeSource TemplatedParent}}\"/>";
            xml += "    </Trigger>";
            xml += "    <Trigger Property=\"IsMouseOver\" Value=\"True\">";
            xml += "      <Setter TargetName=\"box\" Property=\"BorderBrush\" Value=\"#A8C0D2\"/>";
            xml += "    </Trigger>";
            xml += "  </ControlTemplate.Triggers>";
            xml += "</ControlTemplate>";
            return (ControlTemplate)XamlReader.Parse(xml);
        }

        /// <summary>
        /// Builds the card: a draggable header with title and minimize button, the arm button,
        /// cycling setting rows, filter toggles, the last-take line and the status row, beside a
        /// 4-pixel spine coloured by armed state. It keeps the controls it creates in fields that
        /// the rest of the class updates.
        /// </summary>
        Border BuildCard() {
            var title = Label("TALDETO STRIKE BREAKER AUTO", DimSoft, 10.5, FontWeights.Bold);
            title.Margin = new Thickness(0, 0, 9, 0);
            titleState = Label("OFF", Dim, 10.5, FontWeights.Bold);
            var titleStack = new StackPanel();
            titleStack.Orientation = Orientation.Horizontal;
            titleStack.Children.Add(title);
            titleStack.Children.Add(titleState);

            var mini = ChromeButton("—", DimSoft);
            mini.Click += (s, e) => { ToggleMin(); };

            var head = new DockPanel();
            head.LastChildFill = true;
            head.Cursor = Cursors.SizeAll;
            head.Background = Brushes.Transparent;
            head.Margin = new Thickness(0, 0, 0, 9);
            DockPanel.SetDock(mini, Dock.Right);
            head.Children.Add(mini);
            head.Children.Add(titleStack);
            // Dragging is attached to the header only, so clicks in the body still reach their
            // buttons.
            head.MouseLeftButtonDown += OnDragStart;
            head.MouseLeftButtonUp += OnDragEnd;
            head.MouseMove += OnDragMove;

            armBtn = new Button();
            armBtn.Content = "ENABLE AUTO";
            armBtn.Template = ButtonSkin();
            armBtn.Height = 32;
            armBtn.Margin = new Thickness(0, 0, 0, 11);
            armBtn.Foreground = Gold;
            armBtn.Background = GoldFill;
            armBtn.BorderBrush = Gold;
            armBtn.BorderThickness = new Thickness(1.3);
            armBtn.FontFamily = Mono;
            armBtn.FontWeight = FontWeights.Bold;
            armBtn.FontSize = 12.5;
            armBtn.Cursor = Cursors.Hand;
            armBtn.Click += (s, e) => { ToggleArm(); };

            atmLine = Label("—", Dim, 11.5, FontWeights.Normal);
            qtyLine = Label("—", Dim, 11.5, FontWeights.Normal);
            bkLine = Label("—", Dim, 11.5, FontWeights.Normal);

            srcBtn = SettingBtn();
            srcBtn.Click += (s, e) => {
                // Cycling writes the public property directly, so the change applies to the next
                // strike without a reload.
                BracketSource = (BracketSource + 1) % 3;
                RefreshChrome();
                Print("Taldeto Strike Breaker Auto bracket source " + SrcName[BracketSource]);
            };

            dirBtn = SettingBtn();
            dirBtn.Click += (s, e) => {
                Direction = (Direction + 1) % 3;
                RefreshChrome();
                Print("Taldeto Strike Breaker Auto direction " + DirName[Direction]);
            };

            modeBtn = SettingBtn();
            modeBtn.Click += (s, e) => {
                AutoMode = (AutoMode + 1) % 2;
                RefreshChrome();
                Print("Taldeto Strike Breaker Auto mode " + ModeName[AutoMode]);
            };

            var meta = new StackPanel();
            meta.Children.Add(MetaRow("MODE", null, modeBtn));
            meta.Children.Add(MetaRow("SIDE", null, dirBtn));
            meta.Children.Add(MetaRow("RISK", null, srcBtn));
            meta.Children.Add(MetaRow("ATM", atmLine));
            meta.Children.Add(MetaRow("SL/TP", bkLine));
            meta.Children.Add(MetaRow("QTY", qtyLine));

            var reqHdr = Label("REQUIRE", DimSoft, 9.5, FontWeights.Bold);
            reqHdr.Margin = new Thickness(0, 0, 0, 6);

            // The toggles start from the property values, and the handlers below write changes
            // back so the boxes and properties stay the same.
            pressBox = Toggle("Pressure must agree", RequirePressure);
            tensBox = Toggle("Tension must be clear", RequireTension);
            microBox = Toggle("Use micros (experimental)", UseMicros);

            pressBox.Checked += (s, e) => { RequirePressure = true; PaintToggle(pressBox, true); };
            pressBox.Unchecked += (s, e) => { RequirePressure = false; PaintToggle(pressBox, false); };
            tensBox.Checked += (s, e) => { RequireTension = true; PaintToggle(tensBox, true); };
            tensBox.Unchecked += (s, e) => { RequireTension = false; PaintToggle(tensBox, false); };
            microBox.Checked += (s, e) => { OnMicrosChanged(true); };
            microBox.Unchecked += (s, e) => { OnMicrosChanged(false); };

            PaintToggle(pressBox, RequirePressure);
            PaintToggle(tensBox, RequireTension);
            PaintToggle(microBox, UseMicros);

            lastLine = Label("—", DimSoft, 10.5, FontWeights.Normal);
            lastLine.TextTrimming = TextTrimming.CharacterEllipsis;
            lastLine.Margin = new Thickness(0, 7, 0, 0);

            statusTick = new Border();
            statusTick.Width = 3;
            statusTick.Background = Dim;
            statusTick.Margin = new Thickness(0, 1, 8, 1);

            // lastStatus can be set before the card exists, so the status line starts with
            // whatever was recorded last.
            statusLine = Label(lastStatus, Dim, 10.5, FontWeights.Normal);
            statusLine.TextWrapping = TextWrapping.Wrap;

            var statusRow = new DockPanel();
            statusRow.LastChildFill = true;
            statusRow.Margin = new Thickness(0, 9, 0, 0);
            DockPanel.SetDock(statusTick, Dock.Left);
            statusRow.Children.Add(statusTick);
            statusRow.Children.Add(statusLine);

            var stack = new StackPanel();
            stack.Children.Add(armBtn);
            stack.Children.Add(meta);
            stack.Children.Add(microBox);
            stack.Children.Add(Rule());
            stack.Children.Add(reqHdr);
            stack.Children.Add(pressBox);
            stack.Children.Add(tensBox);
            stack.Children.Add(lastLine);
            stack.Children.Add(Rule());
            stack.Children.Add(statusRow);

            body = new Grid();
            body.Children.Add(stack);

            var pane = new StackPanel();
            pane.Margin = new Thickness(13, 9, 13, 11);
            pane.Children.Add(head);
            pane.Children.Add(body);

            spine = new Border();
            spine.Width = 4;
            spine.Background = Dim;

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(spine, 0);
            Grid.SetColumn(pane, 1);
            row.Children.Add(spine);
            row.Children.Add(pane);

            var outer = new Border();
            outer.Background = Ink;
            outer.BorderBrush = DimEdge;
            outer.BorderThickness = new Thickness(1.4);
            // 272 matches the expanded width that ToggleMin restores.
            outer.Width = 272;
            outer.Child = row;
            outer.SnapsToDevicePixels = true;
            return outer;
        }

        static Border Rule() {
            var rule = new Border();
            rule.Height = 1;
            rule.Background = RuleBrush;
            rule.Margin = new Thickness(0, 11, 0, 10);
            return rule;
        }

        /// <summary>
        /// Text-only form of MetaRow.
        /// </summary>
        static DockPanel MetaRow(string key, TextBlock value) {
            return MetaRow(key, value, null);
        }

        /// <summary>
        /// When a control is given it fills the row and value is ignored; otherwise value must not
        /// be null.
        /// </summary>
        static DockPanel MetaRow(string key, TextBlock value, UIElement control) {
            var k = Label(key, DimSoft, 9.5, FontWeights.Bold);
            k.Width = 38;
            k.Margin = new Thickness(0, 1, 0, 0);

            var row = new DockPanel();
            row.LastChildFill = true;
            row.Margin = new Thickness(0, 0, 0, 3);
            DockPanel.SetDock(k, Dock.Left);
            row.Children.Add(k);

            if (control != null) {
                row.Children.Add(control);
                return row;
            }

            value.TextTrimming = TextTrimming.CharacterEllipsis;
            row.Children.Add(value);
            return row;
        }

        static Button SettingBtn() {
            var b = new Button();
            b.Content = "—";
            b.Template = ButtonSkin();
            b.Height = 19;
            b.MinWidth = 86;
            b.Padding = new Thickness(7, 0, 7, 0);
            b.Foreground = DimSoft;
            b.Background = Brushes.Transparent;
            b.BorderBrush = DimEdge;
            b.BorderThickness = new Thickness(1);
            b.FontFamily = Mono;
            b.FontWeight = FontWeights.Bold;
            b.FontSize = 10;
            b.Cursor = Cursors.Hand;
            return b;
        }

        static CheckBox Toggle(string text, bool on) {
            var box = new CheckBox();
            box.Content = text;
            box.IsChecked = on;
            box.Template = ToggleSkin();
            box.Margin = new Thickness(0, 0, 0, 6);
            box.FontFamily = Mono;
            box.FontSize = 11.5;
            box.Cursor = Cursors.Hand;
            return box;
        }

        /// <summary>
        /// Foreground also colours the check square through ToggleSkin, so this sets both the text
        /// and the square.
        /// </summary>
        static void PaintToggle(CheckBox box, bool on) {
            if (box == null) {
                return;
            }
            box.Foreground = on ? Cyan : DimSoft;
        }

        static TextBlock Label(string text, Brush fg, double size, FontWeight weight) {
            var t = new TextBlock();
            t.Text = text;
            t.Foreground = fg;
            t.FontFamily = Mono;
            t.FontSize = size;
            t.FontWeight = weight;
            t.VerticalAlignment = VerticalAlignment.Center;
            return t;
        }

        static Button ChromeButton(string text, Brush fg) {
            var b = new Button();
            b.Content = text;
            b.Template = ButtonSkin();
            b.Width = 18;
            b.Height = 18;
            b.Margin = new Thickness(6, 0, 0, 0);
            b.Foreground = fg;
            b.Background = Brushes.Transparent;
            b.BorderBrush = Brushes.Transparent;
            b.BorderThickness = new Thickness(0);
            b.FontFamily = Mono;
            b.FontSize = 11;
            b.Cursor = Cursors.Hand;
            return b;
        }

        /// <summary>
        /// Frozen brushes cannot change and may be shared across threads, which the static brushes
        /// shared by every instance rely on.
        /// </summary>
        static SolidColorBrush Freeze(Color c, byte a) {
            var br = new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));
            br.Freeze();
            return br;
        }

        /// <summary>
        /// Collapses the body and narrows the card to 176 pixels; the header stays visible so the
        /// card can be expanded again.
        /// </summary>
        void ToggleMin() {
            minimized = !minimized;
            if (body != null) {
                body.Visibility = minimized ? Visibility.Collapsed : Visibility.Visible;
            }
            if (card != null) {
                card.Width = minimized ? 176 : 272;
            }
        }

        /// <summary>
        /// Arming needs a licence; without one the panel is forced off. Arming also looks up Chart
        /// Trader and reports where orders will go.
        /// </summary>
        void ToggleArm() {
            if (!EnsureLicense()) {
                armed = false;
                SetStatus("Unlicensed — Tools → Taldeto License Manager.", 3);
                RefreshChrome();
                return;
            }

            armed = !armed;
            if (armed) {
                FindTrader();
            }
            RefreshChrome();

            if (armed == false) {
                Print("Taldeto Strike Breaker Auto OFF");
                return;
            }

            var dest = DescribeDest();
            Print("Taldeto Strike Breaker Auto ARMED — will send " + dest);
            SetStatus("Armed — will send " + dest + ".", KindIdle);
        }

        /// <summary>
        /// Writes the property, repaints, and when armed reports the new destination, since micros
        /// changes which contract is traded.
        /// </summary>
        void OnMicrosChanged(bool on) {
            UseMicros = on;
            PaintToggle(microBox, on);
            RefreshChrome();

            if (armed == false) {
                return;
            }

            var dest = DescribeDest();
            Print("Taldeto Strike Breaker Auto will send " + dest);
            SetStatus("Armed — will send " + dest + ".", KindIdle);
        }

        /// <summary>
        /// Reads Chart Trader and the licence again, then repaints every part of the card from the
        /// current fields. It runs on arm, on settings changes and on each timer tick, and ends by
        /// retrying the pending bracket and repainting the status.
        /// </summary>
        void RefreshChrome() {
            FindTrader();
            if (!EnsureLicense()) {
                SetStatus("Unlicensed — Tools → Taldeto License Manager.", 3);
            }
            else if (lastKind == 3 && lastStatus != null && lastStatus.StartsWith("Unlicensed", StringComparison.Ordinal)) {
                SetStatus("Waiting for a Strike.", KindIdle);
            }
            if (titleState != null) {
                if (!licenseOk) {
                    titleState.Text = "License not active";
                    titleState.Foreground = Gold;
                }
                else {
                    titleState.Text = armed ? ((AutoMode == TaldetoStrikeBreakerAuto.ModeSemi) ? "ARMED SEMI" : "ARMED FULL") : "OFF";
                    titleState.Foreground = armed ? Cyan : Dim;
                }
            }
            if (spine != null) {
                spine.Background = armed ? Cyan : Dim;
            }
            if (card != null) {
                card.BorderBrush = armed ? Cyan : DimEdge;
            }

            if (armBtn != null) {
                armBtn.Content = armed ? "DISABLE AUTO" : "ENABLE AUTO";
                armBtn.Foreground = armed ? Cyan : Gold;
                armBtn.BorderBrush = armBtn.Foreground;
                armBtn.Background = armed ? CyanFill : GoldFill;
            }

            var atmText = "open Chart Trader";
            var qtyText = "—";
            if (chartTrader != null) {
                var atm = chartTrader.AtmStrategy;
                atmText = (atm == null || string.IsNullOrWhiteSpace(atm.Template) || atm.Template == "None") ? "none selected" : atm.Template;
                var q = chartTrader.Quantity;
                // Same quantity fallback as Enter, except that a value below 1 shows a dash here
                // while Enter sends 1.
                if (q < 1 && atm != null) {
                    q = (atm.EntryQuantity > 0) ? atm.EntryQuantity : atm.DefaultQuantity;
                }
                qtyText = (q < 1) ? "—" : q.ToString();
            }
            if (qtyText != "—") {
                var chartIns = (chartTrader != null && chartTrader.Instrument != null) ? chartTrader.Instrument : Instrument;
                Instrument exec;
                string fault;
                // " MNQ?" means the micro contract could not be found; the quantity line turns
                // gold for it further down.
                if (UseMicros && !TryExecInstrument(chartIns, out exec, out fault)) {
                    qtyText = qtyText + " MNQ?";
                }
                else if (UseMicros && chartIns != null) {
                    var mn = MasterName(chartIns);
                    if (mn == "NQ" || mn == "MNQ") {
                        qtyText = qtyText + " MNQ";
                    }
                }
            }

            var viaAtm = BracketSource == TaldetoStrikeBreakerAuto.SrcAtm;
            if (modeBtn != null) {
                modeBtn.Content = ModeName[AutoMode];
                var mf = AutoMode == TaldetoStrikeBreakerAuto.ModeFull;
                modeBtn.Foreground = armed ? (mf ? Cyan : Gold) : DimSoft;
                modeBtn.BorderBrush = armed ? (mf ? Cyan : Gold) : DimEdge;
            }
            if (srcBtn != null) {
                srcBtn.Content = SrcName[BracketSource];
                srcBtn.Foreground = armed ? Cyan : DimSoft;
                srcBtn.BorderBrush = armed ? Cyan : DimEdge;
            }
            if (dirBtn != null) {
                dirBtn.Content = DirName[Direction];
                var both = Direction == TaldetoStrikeBreakerAuto.DirBoth;
                dirBtn.Foreground = armed ? (both ? Cyan : Gold) : DimSoft;
                dirBtn.BorderBrush = armed ? (both ? Cyan : Gold) : DimEdge;
            }
            if (atmLine != null) {
                atmLine.Text = viaAtm ? atmText : "not used";
                atmLine.Foreground = viaAtm && (atmText == "none selected" || atmText == "open Chart Trader") ? Gold : viaAtm ? Dim : DimSoft;
            }
            if (bkLine != null) {
                if (viaAtm) {
                    bkLine.Text = "from ATM";
                    bkLine.Foreground = DimSoft;
                }
                else if (BracketSource == TaldetoStrikeBreakerAuto.SrcDollar) {
                    int slD;
                    int tpD;
                    string whyD;
                    if (ResolveBracket(null, out slD, out tpD, out whyD)) {
                        bkLine.Text = slD + " / " + tpD + " ticks";
                    }
                    else {
                        bkLine.Text = "$" + StopDollars + " / $" + TargetDollars;
                    }
                    bkLine.Foreground = Dim;
                }
                else {
                    // The preview sizes a short only when Direction is shorts-only and a long
                    // otherwise. It uses the last close and no snapshot, so the pad comes from the
                    // live feed.
                    var dir = (Direction == TaldetoStrikeBreakerAuto.DirShorts) ? -1 : 1;
                    var px = (Close != null && CurrentBar >= 0) ? Close[0] : 0.0;
                    var book = ComputeBook(dir, px, null);
                    // Zero ticks mean ComputeBook refused to size, for example when there are no
                    // bars yet and the price is 0.
                    if (book.StopTicks <= 0) {
                        bkLine.Text = "atr (waiting)";
                    }
                    else {
                        bkLine.Text = book.StopTicks + " / " + book.TargetTicks + "  " + book.StopWhy + "/" + book.TargetWhy;
                    }
                    bkLine.Foreground = Dim;
                }
            }
            if (qtyLine != null) {
                qtyLine.Text = qtyText;
                qtyLine.Foreground = qtyText.EndsWith("MNQ?", StringComparison.Ordinal) ? Gold : Dim;
            }

            TryFinishBracket();
            PaintStatus();
        }

        /// <summary>
        /// Maps status kinds to colours: 1 cyan, 2 gold, 3 red, anything else dim.
        /// </summary>
        static SolidColorBrush KindBrush(int kind) {
            if (kind == KindTake) {
                return Cyan;
            }
            if (kind == KindSkip) {
                return Gold;
            }
            if (kind == KindFault) {
                return Red;
            }
            return Dim;
        }

        void PaintStatus() {
            var brush = KindBrush(lastKind);
            if (statusLine != null) {
                statusLine.Text = lastStatus;
                statusLine.Foreground = brush;
            }
            if (statusTick != null) {
                statusTick.Background = brush;
            }
        }

        /// <summary>
        /// Records the text and kind and repaints at once. BuildCard also starts its status line
        /// from lastStatus, so a status set before the card exists still shows.
        /// </summary>
        void SetStatus(string text, int kind) {
            lastStatus = text;
            lastKind = kind;
            PaintStatus();
        }

        /// <summary>
        /// Records where in the card the press landed and captures the mouse, so move events keep
        /// arriving when the pointer leaves the header.
        /// </summary>
        void OnDragStart(object sender, MouseButtonEventArgs e) {
            if (layer == null || card == null) {
                return;
            }
            dragging = true;
            dragOffset = e.GetPosition(card);
            ((UIElement)sender).CaptureMouse();
            e.Handled = true;
        }

        void OnDragEnd(object sender, MouseButtonEventArgs e) {
            dragging = false;
            ((UIElement)sender).ReleaseMouseCapture();
        }

        /// <summary>
        /// The new position keeps the press offset and is clamped at 0, so the card cannot pass the
        /// left or top edge of the layer.
        /// </summary>
        void OnDragMove(object sender, MouseEventArgs e) {
            if (dragging == false || layer == null || card == null) {
                return;
            }
            var p = e.GetPosition(layer);
            Canvas.SetLeft(card, Math.Max(0, p.X - dragOffset.X));
            Canvas.SetTop(card, Math.Max(0, p.Y - dragOffset.Y));
        }

        /// <summary>
        /// Keeps the first success. It searches the chart window for the first ChartTrader and
        /// stays null until Chart Trader has been opened.
        /// </summary>
        void FindTrader() {
            if (chartTrader != null) {
                return;
            }
            if (ChartControl == null) {
                return;
            }
            var win = Window.GetWindow(ChartControl);
            if (win == null) {
                return;
            }
            chartTrader = FindChild<ChartTrader>(win);
        }

        /// <summary>
        /// Uses the window's content when it is a Grid, otherwise the first Grid found in the
        /// visual tree.
        /// </summary>
        static Grid FindHost(Window win) {
            var direct = win.Content as Grid;
            if (direct != null) {
                return direct;
            }
            return FindChild<Grid>(win);
        }

        /// <summary>
        /// Depth-first, pre-order search: each child is tested before its own descendants, and the
        /// first match is returned.
        /// </summary>
        static T FindChild<T>(DependencyObject parent) where T : DependencyObject {
            if (parent == null) {
                return null;
            }
            var n = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < n; i++) {
                var kid = VisualTreeHelper.GetChild(parent, i);
                var hit = kid as T;
                if (hit != null) {
                    return hit;
                }
                hit = FindChild<T>(kid);
                if (hit != null) {
                    return hit;
                }
            }
            return null;
        }

        /// <summary>
        /// Range 0 to 1, matching ModeFull and ModeSemi; the panel's mode button writes it as well.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 1)]
        [Display(Name = "Mode", Description = "0 full auto (keeps firing), 1 semi auto (one trade then off). Cycle it on the panel.", GroupName = "Taldeto Strike Breaker Auto", Order = 0)]
        public int AutoMode { get; set; }

        /// <summary>
        /// Range 0 to 2, matching DirBoth, DirLongs and DirShorts.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 2)]
        [Display(Name = "Sides", Description = "0 both, 1 longs only, 2 shorts only. Cycle it on the panel.", GroupName = "Taldeto Strike Breaker Auto", Order = 1)]
        public int Direction { get; set; }

        /// <summary>
        /// Range 0 to 2, matching SrcAtm, SrcDollar and SrcAtr.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 2)]
        [Display(Name = "Bracket source", Description = "0 ATM template, 1 dollar brackets, 2 ATR + pad + pin. Cycle it on the panel.", GroupName = "Taldeto Strike Breaker Auto", Order = 2)]
        public int BracketSource { get; set; }

        /// <summary>
        /// Converted to ticks in ResolveBracket using the chart instrument's tick value.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Stop loss ($)", Description = "Dollar source only.", GroupName = "Taldeto Strike Breaker Auto", Order = 3)]
        public double StopDollars { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Take profit ($)", Description = "Dollar source only.", GroupName = "Taldeto Strike Breaker Auto", Order = 4)]
        public double TargetDollars { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Pressure must agree", Description = "Long Strike only if pressure is long; short only if short.", GroupName = "Taldeto Strike Breaker Auto", Order = 5)]
        public bool RequirePressure { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Tension must be clear", Description = "Skip if tension blocks that side, or is still warming up.", GroupName = "Taldeto Strike Breaker Auto", Order = 6)]
        public bool RequireTension { get; set; }

        /// <summary>
        /// Affects only charts whose master name is NQ; everything else is sent on the chart
        /// contract.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Use micros (experimental)", Description = "Keep the NQ Strike signal, but send the order on the matching MNQ contract. Quantity is not scaled. Dollar and ATR ticks stay on NQ so the bracket does not jump 10×.", GroupName = "Taldeto Strike Breaker Auto", Order = 7)]
        public bool UseMicros { get; set; }

        /// <summary>
        /// Kept apart from the controls so status survives before the card is built and between
        /// repaints.
        /// </summary>
        private string lastStatus = "Waiting for a Strike.";
        private string licenseMsg = "unlicensed";

        /// <summary>
        /// Strike stamps already handled, shared by every instance in the process; nothing in this
        /// class removes entries, so a given sequence is taken at most once per instrument.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> taken = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Display names indexed by the setting values.
        /// </summary>
        private static readonly string[] SrcName = new string[] { "ATM", "DOLLAR", "ATR" };
        private static readonly string[] DirName = new string[] { "BOTH", "LONGS", "SHORTS" };
        private static readonly string[] ModeName = new string[] { "FULL", "SEMI" };
        private static readonly FontFamily Mono = new FontFamily("Consolas");
        /// <summary>
        /// The card's dark, nearly opaque background.
        /// </summary>
        private static readonly SolidColorBrush Ink = Freeze(Color.FromRgb(6, 14, 22), 238);
        private static readonly SolidColorBrush Dim = Freeze(Color.FromRgb(128, 156, 178), 255);
        private static readonly SolidColorBrush DimSoft = Freeze(Color.FromRgb(128, 156, 178), 170);
        private static readonly SolidColorBrush DimEdge = Freeze(Color.FromRgb(128, 156, 178), 110);
        private static readonly SolidColorBrush RuleBrush = Freeze(Color.FromRgb(128, 156, 178), 48);
        private static readonly SolidColorBrush Gold = Freeze(Color.FromRgb(245, 183, 0), 255);
        private static readonly SolidColorBrush GoldFill = Freeze(Color.FromRgb(245, 183, 0), 34);
        private static readonly SolidColorBrush Cyan = Freeze(Color.FromRgb(34, 211, 238), 255);
        private static readonly SolidColorBrush CyanFill = Freeze(Color.FromRgb(34, 211, 238), 34);
        private static readonly SolidColorBrush Red = Freeze(Color.FromRgb(255, 59, 92), 255);

        /// <summary>
        /// Result of ComputeBook. Zero in both tick fields means the book was not sized, and each
        /// reason string names the rules that set that side.
        /// </summary>
        private sealed class Book {
            public int StopTicks;
            public int TargetTicks;
            public string StopWhy = "atr";
            public string TargetWhy = "atr";
        }
    }
}
