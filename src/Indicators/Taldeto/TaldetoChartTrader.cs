/*
 * Puts a column of coloured buttons into the chart's Chart Trader grid and turns each click into
 * orders on the account and instrument selected there. The licence is checked on Configure. The
 * panel is built on the UI dispatcher once the chart reaches Realtime and is removed on
 * Terminated. Every order handler first goes through GuardOrders, which checks the licence again.
 * Trailing is shared state in trailTicks: a trail button arms it and moves stops at once, then
 * each price update from OnBarUpdate tightens those stops until the same button is clicked again
 * or the position goes flat. Detach clears all UI and trail state, so a later Realtime can attach
 * afresh.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel.DataAnnotations;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.Indicators.Taldeto
{
    public class TaldetoChartTrader : Indicator
    {
        /// <summary>
        /// Found by Attach in the visual tree; it supplies the account, instrument and ATM strategy
        /// for every action. It is null before attaching and after Detach, which makes Acct and
        /// Instr return null and the handlers do nothing.
        /// </summary>
        private ChartTrader chartTrader;
        /// <summary>
        /// The Chart Trader content grid; the panel goes into a new row at its bottom, and Detach
        /// removes it from here.
        /// </summary>
        private Grid hostGrid;
        /// <summary>
        /// Remembered so Detach removes exactly this element and nothing else in the grid.
        /// </summary>
        private StackPanel panel;
        /// <summary>
        /// Set before the dispatcher call so a repeated Realtime transition cannot queue a second
        /// Attach; only Detach clears it.
        /// </summary>
        private bool wired;
        /// <summary>
        /// Cached result of the last EnsureLicense; ApplyTrail reads it to avoid a fresh check on
        /// every tick while licensed.
        /// </summary>
        private bool licenseOk;
        private string licenseMsg = "unlicensed";
        private const string LicenseProduct = "taldeto-chart-trader";

        /// <summary>
        /// Kept so PaintTrailButtons can restyle them when the armed distance changes; null until
        /// the trail block is built and after Detach.
        /// </summary>
        private Button trailBtnA, trailBtnB, trailBtnC;
        /// <summary>
        /// Armed trail distance in ticks; 0 means off. Trail clicks set it, and OnBarUpdate reads
        /// it on every price change.
        /// </summary>
        private int trailTicks;

        [Display(Name = "Sell Half button", GroupName = "Taldeto Chart Trader", Order = 1)]
        public bool ShowSellHalf { get; set; }
        [Display(Name = "Breakeven button", GroupName = "Taldeto Chart Trader", Order = 2)]
        public bool ShowBreakeven { get; set; }
        [Display(Name = "Bracket button", GroupName = "Taldeto Chart Trader", Order = 3)]
        public bool ShowBracket { get; set; }
        [Display(Name = "Flatten button", GroupName = "Taldeto Chart Trader", Order = 4)]
        public bool ShowFlatten { get; set; }
        [Display(Name = "Trail buttons", GroupName = "Taldeto Chart Trader", Order = 5)]
        public bool ShowTrail { get; set; }
        /// <summary>
        /// Each value becomes a trail button's label and Tag; a value of zero or less gives a
        /// button that OnTrail ignores.
        /// </summary>
        [Display(Name = "Trail ticks 1", GroupName = "Taldeto Chart Trader", Order = 6)]
        public int TrailTicksA { get; set; }
        [Display(Name = "Trail ticks 2", GroupName = "Taldeto Chart Trader", Order = 7)]
        public int TrailTicksB { get; set; }
        [Display(Name = "Trail ticks 3", GroupName = "Taldeto Chart Trader", Order = 8)]
        public int TrailTicksC { get; set; }

        /// <summary>
        /// Marks the panel inside the host grid so Attach can recognise one that is already there
        /// instead of adding a second.
        /// </summary>
        private const string PanelTag = "TaldetoChartTraderPanel";

        /// <summary>
        /// One colour shared by the trail heading and all three trail buttons, in both their idle
        /// and armed styles.
        /// </summary>
        private const byte TrailR = 0xA3, TrailG = 0xE6, TrailB = 0x35;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "Taldeto Chart Trader";
                Description = "Coloured Sell Half / Breakeven / Bracket / Flatten / Trail buttons in Chart Trader.";
                // OnPriceChange makes OnBarUpdate run on each price change, so an armed trail
                // follows the market within the bar and not only at bar close.
                Calculate = Calculate.OnPriceChange;
                IsOverlay = true;
                DisplayInDataBox = false;
                DrawOnPricePanel = false;
                PaintPriceMarkers = false;
                IsAutoScale = false;
                // Keeps updates flowing while the chart is not the active tab, so the trail keeps
                // moving stops.
                IsSuspendedWhileInactive = false;
                ShowSellHalf = true; ShowBreakeven = true; ShowBracket = true; ShowFlatten = true; ShowTrail = true;
                TrailTicksA = 5; TrailTicksB = 10; TrailTicksC = 15;
            }
            else if (State == State.Configure)
            {
                // Primes licenseOk and licenseMsg; the result is not used here, because every
                // action checks again.
                EnsureLicense();
            }
            else if (State == State.Realtime)
            {
                // WPF elements may only be touched on their dispatcher thread, so building the
                // panel is queued with InvokeAsync and not run inline.
                if (ChartControl != null && !wired)
                {
                    wired = true;
                    ChartControl.Dispatcher.InvokeAsync(() => Attach());
                }
            }
            else if (State == State.Terminated)
            {
                // Removal is marshalled to the UI thread the same way; without a chart control
                // Detach runs inline.
                if (ChartControl != null)
                    ChartControl.Dispatcher.InvokeAsync(() => Detach());
                else
                    Detach();
            }
        }

        /// <summary>
        /// Re-checks the licence on each call, then, only in realtime and with a trail armed,
        /// tightens stops with force off. That path never places new orders and never loosens a
        /// stop.
        /// </summary>
        protected override void OnBarUpdate()
        {
            EnsureLicense();
            if (State != State.Realtime) return;
            if (trailTicks <= 0) return;
            ApplyTrail(force: false);
        }

        /// <summary>
        /// Asks the Taldeto licence guard about this product and caches both the allow flag and a
        /// message. A null decision or any exception counts as unlicensed. When the decision
        /// carries no message, the text falls back to "ok" or "unlicensed".
        /// </summary>
        private bool EnsureLicense()
        {
            try
            {
                global::Taldeto.Licensing.LicenseDecision d = global::Taldeto.Licensing.LicenseGuard.Check(LicenseProduct);
                licenseOk = d != null && d.Allowed;
                licenseMsg = (d == null || string.IsNullOrEmpty(d.Message)) ? (licenseOk ? "ok" : "unlicensed") : d.Message;
            }
            catch { licenseOk = false; licenseMsg = "unlicensed"; }
            return licenseOk;
        }

        /// <summary>
        /// Gate at the top of every order action; when denied it prints the reason, so a click
        /// never fails silently.
        /// </summary>
        private bool GuardOrders()
        {
            if (EnsureLicense()) return true;
            Print("Taldeto Chart Trader unlicensed — " + licenseMsg);
            return false;
        }

        /// <summary>
        /// Goes from the chart's window to the first ChartTrader in its visual tree, so Chart
        /// Trader must already be open on the chart. If a tagged panel is already in the host grid,
        /// it is adopted and nothing new is built. Otherwise the buttons chosen by the Show flags
        /// are built and the panel is appended in a new auto-height row.
        /// </summary>
        private void Attach()
        {
            try
            {
                Window win = Window.GetWindow(ChartControl);
                if (win == null) return;
                chartTrader = FindChild<ChartTrader>(win);
                if (chartTrader == null)
                {
                    Print("Taldeto Chart Trader: Chart Trader is not open on this chart. Turn it on, then re-add the indicator.");
                    return;
                }
                hostGrid = chartTrader.Content as Grid;
                if (hostGrid == null)
                    return;

                // Re-entry check: finding the tag means a panel from an earlier attach is still
                // present.
                foreach (UIElement child in hostGrid.Children)
                {
                    FrameworkElement fe = child as FrameworkElement;
                    if (fe != null && PanelTag.Equals(fe.Tag))
                    {
                        panel = fe as StackPanel;
                        return;
                    }
                }
                panel = new StackPanel
                {
                    Tag = PanelTag,
                    Orientation = Orientation.Vertical,
                    Margin = new Thickness(0, 6, 0, 2)
                };

                if (ShowSellHalf) panel.Children.Add(MakeButton("SELL HALF", 0xF5, 0xB7, 0x00, OnSellHalf));
                if (ShowBreakeven) panel.Children.Add(MakeButton("BREAKEVEN", 0xE8, 0xC5, 0x47, OnBreakeven));
                if (ShowBracket) panel.Children.Add(MakeButton("BRACKET", 0x22, 0xD3, 0xEE, OnBracket));
                if (ShowFlatten) panel.Children.Add(MakeButton("FLATTEN", 0xFF, 0x3B, 0x5C, OnFlatten));
                if (ShowTrail) panel.Children.Add(MakeTrailBlock());

                // A new row is appended so the existing Chart Trader rows are left alone; the
                // panel takes the last index. For example, a grid with 4 rows gets the panel in
                // row 4.
                hostGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(panel, hostGrid.RowDefinitions.Count - 1);
                Grid.SetColumn(panel, 0);
                // A grid with no column definitions still has one implicit column, so the span is
                // never allowed below 1.
                Grid.SetColumnSpan(panel, Math.Max(1, hostGrid.ColumnDefinitions.Count));
                hostGrid.Children.Add(panel);
            }
            catch (Exception ex)
            {
                // Failures are only printed and wired stays true, so the buttons stay absent until
                // Detach allows a fresh attach.
                Print("Taldeto Chart Trader attach: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the panel only if it is still a child of the host grid. The finally block always
        /// clears references, trail state and wired, even when removal throws.
        /// </summary>
        private void Detach()
        {
            try
            {
                if (hostGrid != null && panel != null && hostGrid.Children.Contains(panel))
                    hostGrid.Children.Remove(panel);
            }
            catch (Exception ex)
            {
                Print("Taldeto Chart Trader detach: " + ex.Message);
            }
            finally
            {
                panel = null;
                hostGrid = null;
                chartTrader = null;
                trailBtnA = null;
                trailBtnB = null;
                trailBtnC = null;
                trailTicks = 0;
                wired = false;
            }
        }

        /// <summary>
        /// Derives three shades from one colour: solid text, a faint fill at alpha 0x30 and a
        /// stronger border at alpha 0xC8. The brushes are frozen, which makes them immutable.
        /// </summary>
        private Button MakeButton(string text, byte r, byte g, byte b, RoutedEventHandler click)
        {
            SolidColorBrush fg = new SolidColorBrush(Color.FromRgb(r, g, b));
            SolidColorBrush bg = new SolidColorBrush(Color.FromArgb(0x30, r, g, b));
            SolidColorBrush border = new SolidColorBrush(Color.FromArgb(0xC8, r, g, b));
            fg.Freeze(); bg.Freeze(); border.Freeze();

            Button btn = new Button
            {
                Content = text,
                Height = 30,
                Margin = new Thickness(2, 2, 2, 2),
                Padding = new Thickness(4, 0, 4, 0),
                Foreground = fg,
                Background = bg,
                BorderBrush = border,
                BorderThickness = new Thickness(1.4),
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Cursor = Cursors.Hand
            };
            btn.Click += click;
            return btn;
        }

        /// <summary>
        /// Builds a heading over a row of three trail toggles and stores them in the trail fields.
        /// It then paints them at once, so a rebuilt block shows whichever distance is already
        /// armed.
        /// </summary>
        private UIElement MakeTrailBlock()
        {
            StackPanel block = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(2, 6, 2, 2)
            };

            SolidColorBrush label = new SolidColorBrush(Color.FromRgb(TrailR, TrailG, TrailB));
            label.Freeze();
            block.Children.Add(new TextBlock
            {
                Text = "TRAIL",
                Foreground = label,
                FontWeight = FontWeights.Bold,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 3)
            });

            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            trailBtnA = MakeTrailButton(TrailTicksA);
            trailBtnB = MakeTrailButton(TrailTicksB);
            trailBtnC = MakeTrailButton(TrailTicksC);
            row.Children.Add(trailBtnA);
            row.Children.Add(trailBtnB);
            row.Children.Add(trailBtnC);
            PaintTrailButtons();
            block.Children.Add(row);
            return block;
        }

        /// <summary>
        /// The tick count is stored as a boxed int in Tag for OnTrailClick to read back; for
        /// example, 10 gives the label "+10".
        /// </summary>
        private Button MakeTrailButton(int ticks)
        {
            Button btn = new Button
            {
                Content = "+" + ticks,
                Width = 34,
                Height = 34,
                MinWidth = 34,
                Margin = new Thickness(2, 0, 2, 0),
                Padding = new Thickness(0),
                BorderThickness = new Thickness(1.4),
                FontWeight = FontWeights.Bold,
                FontSize = 11,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                Tag = ticks
            };
            btn.Click += OnTrailClick;
            return btn;
        }

        private void PaintTrailButtons()
        {
            PaintTrailButton(trailBtnA, TrailTicksA);
            PaintTrailButton(trailBtnB, TrailTicksB);
            PaintTrailButton(trailBtnC, TrailTicksC);
        }

        /// <summary>
        /// The armed button gets dark text on a strong fill with an opaque border; the others get
        /// coloured text on a faint fill. Lighting up needs ticks above 0, so an off trail lights
        /// nothing, and two settings with the same value light up together.
        /// </summary>
        private void PaintTrailButton(Button btn, int ticks)
        {
            if (btn == null) return;
            bool active = trailTicks == ticks && ticks > 0;
            SolidColorBrush fg = new SolidColorBrush(active
                ? Color.FromRgb(0x0A, 0x12, 0x0C)
                : Color.FromRgb(TrailR, TrailG, TrailB));
            SolidColorBrush bg = new SolidColorBrush(Color.FromArgb(active ? (byte)0xC8 : (byte)0x30, TrailR, TrailG, TrailB));
            SolidColorBrush border = new SolidColorBrush(Color.FromArgb(active ? (byte)0xFF : (byte)0xC8, TrailR, TrailG, TrailB));
            fg.Freeze(); bg.Freeze(); border.Freeze();
            btn.Foreground = fg;
            btn.Background = bg;
            btn.BorderBrush = border;
        }

        /// <summary>
        /// Depth-first search: each child is tested and then its whole subtree, before the next
        /// sibling. The first match wins, and null comes back when there is none.
        /// </summary>
        private static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            int n = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < n; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T typed = child as T;
                if (typed != null) return typed;
                typed = FindChild<T>(child);
                if (typed != null) return typed;
            }
            return null;
        }

        /// <summary>
        /// Read live from Chart Trader on every call, so actions follow whatever account is
        /// selected at the moment of the click.
        /// </summary>
        private Account Acct()
        {
            return chartTrader != null ? chartTrader.Account : null;
        }

        private Instrument Instr()
        {
            return chartTrader != null ? chartTrader.Instrument : null;
        }

        /// <summary>
        /// Returns the first non-flat position in the account on the Chart Trader instrument,
        /// matched by FullName. It is null when flat or not attached.
        /// </summary>
        private Position OpenPosition()
        {
            Account acc = Acct();
            Instrument ins = Instr();
            if (acc == null || ins == null) return null;
            foreach (Position p in acc.Positions)
                if (p.Instrument != null && p.Instrument.FullName == ins.FullName
                    && p.MarketPosition != MarketPosition.Flat && p.Quantity > 0)
                    return p;
            return null;
        }

        /// <summary>
        /// Collects open positions on every instrument in the account, not just the chart's; only
        /// Sell Half uses it.
        /// </summary>
        private List<Position> OpenAccountPositions()
        {
            List<Position> list = new List<Position>();
            Account acc = Acct();
            if (acc == null) return list;
            foreach (Position p in acc.Positions)
                if (p.Instrument != null && p.MarketPosition != MarketPosition.Flat && p.Quantity > 0)
                    list.Add(p);
            return list;
        }

        /// <summary>
        /// Collects live stop-market and stop-limit orders on the position's instrument whose side
        /// would close it: Sell for a long, BuyToCover for a short. Accepted and part-filled orders
        /// count as live alongside working ones.
        /// </summary>
        private List<Order> FindWorkingStops(Account acc, Position pos)
        {
            bool isLong = pos.MarketPosition == MarketPosition.Long;
            List<Order> found = new List<Order>();
            foreach (Order o in acc.Orders)
            {
                if (o.Instrument == null || o.Instrument.FullName != pos.Instrument.FullName) continue;
                if (o.OrderState != OrderState.Working && o.OrderState != OrderState.Accepted && o.OrderState != OrderState.PartFilled) continue;
                if (o.OrderType != OrderType.StopMarket && o.OrderType != OrderType.StopLimit) continue;
                if (isLong ? o.OrderAction != OrderAction.Sell : o.OrderAction != OrderAction.BuyToCover) continue;
                found.Add(o);
            }
            return found;
        }

        /// <summary>
        /// Uses the price at which the position would exit: the bid for a long, the ask for a
        /// short. If that quote is zero or throws, it falls back to the last close, then to the
        /// average entry price.
        /// </summary>
        private double TrailRefPrice(Position pos, bool isLong)
        {
            double bid = 0, ask = 0;
            try { bid = GetCurrentBid(); ask = GetCurrentAsk(); }
            catch { }
            if (isLong && bid > 0) return bid;
            if (!isLong && ask > 0) return ask;
            if (CurrentBar >= 0) return Close[0];
            return pos.AveragePrice;
        }

        /// <summary>
        /// Sends one market order per open position for half its size rounded down, so 5 contracts
        /// cut 2 and 1 contract cuts nothing and is skipped. The sent counter only decides the
        /// final message.
        /// </summary>
        private void OnSellHalf(object sender, RoutedEventArgs e)
        {
            if (!GuardOrders()) return;
            try
            {
                Account acc = Acct();
                if (acc == null) return;
                List<Position> held = OpenAccountPositions();
                if (held.Count == 0)
                {
                    Print("Taldeto: sell half — " + acc.Name + " is flat.");
                    return;
                }
                int sent = 0;
                for (int i = 0; i < held.Count; i++)
                {
                    Position pos = held[i];
                    int cut = pos.Quantity / 2;
                    if (cut < 1)
                    {
                        Print("Taldeto: sell half — " + pos.Instrument.FullName + " is 1 contract, nothing to halve.");
                        continue;
                    }
                    // Exits must oppose the position: Sell closes a long, BuyToCover closes a
                    // short.
                    OrderAction action = (pos.MarketPosition == MarketPosition.Long) ? OrderAction.Sell : OrderAction.BuyToCover;
                    // Market order with no limit or stop price and no OCO id, named TaldetoHalf and
                    // good for the day.
                    Order o = acc.CreateOrder(pos.Instrument, action, OrderType.Market, TimeInForce.Day, cut, 0, 0, string.Empty, "TaldetoHalf", null);
                    acc.Submit(new Order[] { o });
                    sent++;
                    Print("Taldeto: sell half — " + action + " " + cut + " of " + pos.Quantity + " " + pos.Instrument.FullName);
                }
                if (sent == 0)
                    Print("Taldeto: sell half — nothing large enough to cut on " + acc.Name + ".");
            }
            catch (Exception ex) { Print("Taldeto sell half: " + ex.Message); }
        }

        /// <summary>
        /// Moves stops to the average entry price rounded to the tick size; for example, 4500.10
        /// with a 0.25 tick becomes 4500.00. With no matching working stop it places a new
        /// stop-market for the full quantity; otherwise every matched stop is amended.
        /// </summary>
        private void OnBreakeven(object sender, RoutedEventArgs e)
        {
            if (!GuardOrders()) return;
            try
            {
                Account acc = Acct();
                Position pos = OpenPosition();
                if (acc == null || pos == null) { Print("Taldeto: breakeven — flat, nothing to park."); return; }
                bool isLong = pos.MarketPosition == MarketPosition.Long;
                double stopPrice = pos.Instrument.MasterInstrument.RoundToTickSize(pos.AveragePrice);
                List<Order> stops = FindWorkingStops(acc, pos);
                if (stops.Count == 0)
                {
                    OrderAction exitAction = isLong ? OrderAction.Sell : OrderAction.BuyToCover;
                    Order be = acc.CreateOrder(pos.Instrument, exitAction, OrderType.StopMarket, TimeInForce.Day,
                        pos.Quantity, 0, stopPrice, string.Empty, "TaldetoBE", null);
                    acc.Submit(new Order[] { be });
                    Print("Taldeto: breakeven — no working stop, placed one at " + stopPrice);
                    return;
                }
                // Setting StopPriceChanged only stages the new price; the single Change call below
                // sends all the amendments together.
                for (int i = 0; i < stops.Count; i++)
                    stops[i].StopPriceChanged = stopPrice;
                acc.Change(stops.ToArray());
                Print("Taldeto: breakeven — moved " + stops.Count + " stop(s) to " + stopPrice);
            }
            catch (Exception ex) { Print("Taldeto breakeven: " + ex.Message); }
        }

        /// <summary>
        /// Takes the first bracket of the selected ATM template, whose Target and StopLoss are tick
        /// counts from the average entry. For example, a long at 100.00 with a 0.25 tick, target 8
        /// and stop 4 gives a limit at 102.00 and a stop at 99.00. Existing stops are not touched.
        /// </summary>
        private void OnBracket(object sender, RoutedEventArgs e)
        {
            if (!GuardOrders()) return;
            try
            {
                Account acc = Acct();
                Position pos = OpenPosition();
                if (acc == null || pos == null) { Print("Taldeto: bracket — flat, nothing to protect."); return; }

                AtmStrategy atm = chartTrader.AtmStrategy;
                if (atm == null || atm.Brackets == null || atm.Brackets.Length == 0)
                {
                    Print("Taldeto: bracket — pick an ATM Strategy in Chart Trader first (it supplies the stop and target distances).");
                    return;
                }
                Bracket b = atm.Brackets[0];
                double tickSize = pos.Instrument.MasterInstrument.TickSize;
                double entry = pos.AveragePrice;
                bool isLong = pos.MarketPosition == MarketPosition.Long;

                double targetPrice = isLong ? entry + b.Target * tickSize : entry - b.Target * tickSize;
                double stopPrice = isLong ? entry - b.StopLoss * tickSize : entry + b.StopLoss * tickSize;
                targetPrice = pos.Instrument.MasterInstrument.RoundToTickSize(targetPrice);
                stopPrice = pos.Instrument.MasterInstrument.RoundToTickSize(stopPrice);

                OrderAction exitAction = isLong ? OrderAction.Sell : OrderAction.BuyToCover;
                // The clock-tick suffix gives every press its own OCO group, so the target and
                // stop cancel only each other.
                string oco = "TaldetoBr" + DateTime.Now.Ticks;

                Order profit = acc.CreateOrder(pos.Instrument, exitAction, OrderType.Limit, TimeInForce.Day,
                    pos.Quantity, targetPrice, 0, oco, "TaldetoTarget", null);
                Order loss = acc.CreateOrder(pos.Instrument, exitAction, OrderType.StopMarket, TimeInForce.Day,
                    pos.Quantity, 0, stopPrice, oco, "TaldetoStop", null);

                // Both legs go in one submit so they enter the OCO group together for the full
                // position size.
                acc.Submit(new Order[] { profit, loss });
                Print("Taldeto: bracket from ATM '" + atm.Template + "' — qty " + pos.Quantity + "  target " + targetPrice + "  stop " + stopPrice);
            }
            catch (Exception ex) { Print("Taldeto bracket: " + ex.Message); }
        }

        /// <summary>
        /// Gathers the distinct instruments that have open positions in the account, de-duplicated
        /// by FullName, and closes them all with a single Account.Flatten call. The names are then
        /// joined for the log line.
        /// </summary>
        private void OnFlatten(object sender, RoutedEventArgs e)
        {
            if (!GuardOrders()) return;
            try
            {
                Account acc = Acct();
                if (acc == null) return;
                List<Instrument> instrs = new List<Instrument>();
                foreach (Position p in acc.Positions)
                {
                    if (p.Instrument == null || p.MarketPosition == MarketPosition.Flat || p.Quantity < 1) continue;
                    bool dup = false;
                    for (int k = 0; k < instrs.Count; k++)
                        if (instrs[k].FullName == p.Instrument.FullName) { dup = true; break; }
                    if (!dup) instrs.Add(p.Instrument);
                }
                if (instrs.Count == 0)
                {
                    Print("Taldeto: flatten — " + acc.Name + " is flat.");
                    return;
                }
                acc.Flatten(instrs.ToArray());
                string names = instrs[0].FullName;
                for (int k = 1; k < instrs.Count; k++) names += ", " + instrs[k].FullName;
                Print("Taldeto: flatten " + acc.Name + " — " + names);
            }
            catch (Exception ex) { Print("Taldeto flatten: " + ex.Message); }
        }

        /// <summary>
        /// Reads the distance from the Tag set by MakeTrailButton; a button without a Tag is
        /// ignored.
        /// </summary>
        private void OnTrailClick(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null || btn.Tag == null) return;
            OnTrail((int)btn.Tag);
        }

        /// <summary>
        /// Acts as a toggle. Clicking the armed distance again turns the trail off without moving
        /// any stop. A different distance re-arms at once and forces an immediate ApplyTrail. Zero
        /// or negative values do nothing.
        /// </summary>
        private void OnTrail(int ticks)
        {
            if (!GuardOrders()) return;
            try
            {
                if (ticks <= 0) return;

                if (trailTicks == ticks)
                {
                    trailTicks = 0;
                    PaintTrailButtons();
                    Print("Taldeto: trail off");
                    return;
                }

                trailTicks = ticks;
                PaintTrailButtons();
                ApplyTrail(true);
            }
            catch (Exception ex) { Print("Taldeto trail: " + ex.Message); }
        }

        /// <summary>
        /// Puts the stop trailTicks away from the reference price, rounded to the tick. A forced
        /// call may place a missing stop and may move a stop backward. An unforced call only
        /// tightens existing stops.
        /// </summary>
        private void ApplyTrail(bool force)
        {
            try
            {
                if (trailTicks <= 0) return;
                // Uses the cached flag and only re-checks when the last check failed.
                if (!licenseOk && !EnsureLicense()) return;
                Account acc = Acct();
                Position pos = OpenPosition();
                // Going flat disarms the trail, so a new position is not trailed until a trail
                // button is pressed again.
                if (acc == null || pos == null)
                {
                    if (force) Print("Taldeto: trail - flat, nothing to trail.");
                    DisarmTrail();
                    return;
                }

                bool isLong = pos.MarketPosition == MarketPosition.Long;
                double tickSize = pos.Instrument.MasterInstrument.TickSize;
                double refPrice = TrailRefPrice(pos, isLong);
                // Example: a long with a bid of 100.00, a 0.25 tick and a trail of 5 gives 100.00
                // - 1.25 = 98.75.
                double target = isLong ? refPrice - trailTicks * tickSize : refPrice + trailTicks * tickSize;
                target = pos.Instrument.MasterInstrument.RoundToTickSize(target);

                if (isLong)
                {
                    double bid = 0;
                    try { bid = GetCurrentBid(); } catch { }
                    // Keeps the stop at least one tick below the bid; this matters when the
                    // reference price came from the close or entry fallback and sits above the
                    // current bid.
                    if (bid > 0 && target >= bid) target = pos.Instrument.MasterInstrument.RoundToTickSize(bid - tickSize);
                }
                else
                {
                    double ask = 0;
                    try { ask = GetCurrentAsk(); } catch { }
                    // Mirror case for a short: the stop is kept at least one tick above the ask.
                    if (ask > 0 && target <= ask) target = pos.Instrument.MasterInstrument.RoundToTickSize(ask + tickSize);
                }

                List<Order> stops = FindWorkingStops(acc, pos);
                if (stops.Count == 0)
                {
                    // The unforced path from OnBarUpdate never creates orders; it only moves stops
                    // that already exist.
                    if (!force) return;
                    OrderAction exitAction = isLong ? OrderAction.Sell : OrderAction.BuyToCover;
                    Order o = acc.CreateOrder(pos.Instrument, exitAction, OrderType.StopMarket, TimeInForce.Day,
                        pos.Quantity, 0, target, string.Empty, "TaldetoTrail", null);
                    acc.Submit(new Order[] { o });
                    Print("Taldeto: trail +" + trailTicks + " - no working stop, placed one at " + target);
                    return;
                }

                List<Order> toMove = new List<Order>();
                for (int i = 0; i < stops.Count; i++)
                {
                    Order o = stops[i];
                    double cur = o.StopPrice;
                    // Stops already within half a tick of the target are skipped, so no needless
                    // change requests are sent.
                    if (Math.Abs(cur - target) < tickSize * 0.5) continue;
                    // When unforced, a long stop only moves up and a short stop only moves down.
                    // For example, with a target of 98.75, a stop at 98.50 moves and one at 99.00
                    // stays.
                    if (!force)
                    {
                        if (isLong && target <= cur) continue;
                        if (!isLong && target >= cur) continue;
                    }
                    o.StopPriceChanged = target;
                    toMove.Add(o);
                }
                if (toMove.Count == 0) return;
                acc.Change(toMove.ToArray());
                if (force) Print("Taldeto: trail +" + trailTicks + " - stop " + trailTicks + " ticks behind at " + target);
            }
            catch (Exception ex) { Print("Taldeto trail: " + ex.Message); }
        }

        /// <summary>
        /// Turns the trail off and repaints the buttons through the dispatcher, since this path can
        /// run from OnBarUpdate rather than from a click. It does nothing when the trail is already
        /// off.
        /// </summary>
        private void DisarmTrail()
        {
            if (trailTicks == 0) return;
            trailTicks = 0;
            if (ChartControl != null)
                ChartControl.Dispatcher.InvokeAsync(() => PaintTrailButtons());
            else
                PaintTrailButtons();
        }
    }
}
