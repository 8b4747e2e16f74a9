// Stand-in for the trading platform's script API (NinjaTrader.Cbi): instruments and a plain
// simulated account. Not the platform and no broker; see README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Cbi
{
    /// <summary>
    /// Imitates the platform's instrument and account API. Instruments come from a fixed table and
    /// are cached by full name, and an in-memory account keeps orders and net positions under one
    /// lock. Submit rejects an order until OnBar has recorded a last price for its instrument. It
    /// fills market orders at that price, and leaves stops and limits working until a later bar
    /// trades through them. Each state change prints a line. Fills are raised after the lock is
    /// released, which is how a started ATM strategy learns its entry filled and then submits an
    /// OCO target and stop for each bracket.
    /// </summary>
    public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
    /// <summary>
    /// The platform's OrderType also has MIT; this stub has no such order type.
    /// </summary>
    public enum OrderType { Limit, Market, StopMarket, StopLimit }
    /// <summary>
    /// The platform's OrderState has more states than these, such as CancelPending, ChangePending,
    /// SubmissionPending and Unknown; this stub moves an order only between the states listed here.
    /// </summary>
    public enum OrderState { Initialized, Accepted, Working, PartFilled, Filled, Cancelled, Rejected }
    /// <summary>
    /// The platform's TimeInForce also has Gtc and other values; here Day is the only one.
    /// </summary>
    public enum TimeInForce { Day }
    public enum MarketPosition { Flat, Long, Short }

    public class MasterInstrument
    {
        public string Name { get; internal set; }
        public double TickSize { get; internal set; }
        public double PointValue { get; internal set; }

        public double RoundToTickSize(double price) { return Math.Round(price / TickSize) * TickSize; }
    }

    public class Instrument
    {
        /// <summary>Plain tick size and point value of each master this stand-in knows.</summary>
        private static readonly Dictionary<string, double[]> Masters = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "ES", new[] { 0.25, 50.0 } }, { "MES", new[] { 0.25, 5.0 } },
            { "NQ", new[] { 0.25, 20.0 } }, { "MNQ", new[] { 0.25, 2.0 } },
        };
        private static readonly string[] Stocks = {
            "SPY", "QQQ", "GLD", "SLV", "AAPL", "MSFT", "NVDA", "TSLA", "AMZN", "META", "GOOGL", "AMD", "NFLX",
            "AVGO", "IWM", "DIA", "TLT", "SMH", "XLF", "XLE", "COIN", "MSTR", "PLTR", "HOOD", "SMCI" };
        private static readonly Dictionary<string, Instrument> Known = new Dictionary<string, Instrument>(StringComparer.OrdinalIgnoreCase);

        public string FullName { get; private set; }
        public MasterInstrument MasterInstrument { get; private set; }

        public override string ToString() { return FullName; }

        /// <summary>The instrument of a full name such as "ES 03-27" or "SPY"; null when its master is unknown.</summary>
        public static Instrument GetInstrument(string name, bool fromCache)
        {
            string full = string.Join(" ", (name ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            if (full.Length == 0) return null;
            string master = full.Split(' ')[0].ToUpperInvariant();
            double[] spec;
            if (!Masters.TryGetValue(master, out spec))
            {
                if (!Stocks.Contains(master)) return null;
                spec = new[] { 0.01, 1.0 };
            }
            lock (Known)
            {
                Instrument ins;
                if (!Known.TryGetValue(full, out ins))
                    Known[full] = ins = new Instrument { FullName = full, MasterInstrument = new MasterInstrument { Name = master, TickSize = spec[0], PointValue = spec[1] } };
                return ins;
            }
        }
    }

    public class Order
    {
        private static int nextId;

        internal Order() { OrderId = "O" + System.Threading.Interlocked.Increment(ref nextId); }

        public string OrderId { get; private set; }
        public Account Account { get; internal set; }
        public Instrument Instrument { get; internal set; }
        public OrderAction OrderAction { get; internal set; }
        public OrderType OrderType { get; internal set; }
        public OrderState OrderState { get; internal set; }
        public TimeInForce TimeInForce { get; internal set; }
        public int Quantity { get; internal set; }
        public int Filled { get; internal set; }
        public double LimitPrice { get; internal set; }
        public double StopPrice { get; internal set; }
        public double AverageFillPrice { get; internal set; }
        public string Oco { get; internal set; }
        public string Name { get; internal set; }
        /// <summary>A new stop price, staged here and applied by Account.Change.</summary>
        public double StopPriceChanged { get; set; }

        internal bool IsBuy { get { return OrderAction == OrderAction.Buy || OrderAction == OrderAction.BuyToCover; } }
        internal bool IsLive { get { return OrderState == OrderState.Accepted || OrderState == OrderState.Working || OrderState == OrderState.PartFilled; } }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} '{1}' {2} {3} {4} {5}{6}{7} {8}", OrderId, Name, OrderState, OrderAction, Quantity,
                Instrument, OrderType == OrderType.Limit || OrderType == OrderType.StopLimit ? " limit " + LimitPrice : "",
                OrderType == OrderType.StopMarket || OrderType == OrderType.StopLimit ? " stop " + StopPrice : "",
                Filled > 0 ? "filled " + Filled + " @ " + AverageFillPrice : "");
        }
    }

    public class Position
    {
        public Instrument Instrument { get; internal set; }
        public MarketPosition MarketPosition { get; internal set; }
        public int Quantity { get; internal set; }
        public double AveragePrice { get; internal set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} @ {3}", Instrument, MarketPosition, Quantity, AveragePrice);
        }
    }

    /// <summary>
    /// A plain simulated account: a market order fills at once at the last price, a stop or limit
    /// order works until a bar trades through its price or it is cancelled, one fill of an OCO
    /// group cancels the rest, and fills open and close positions. Each order event prints a line.
    /// </summary>
    public class Account
    {
        private readonly object sync = new object();
        private readonly List<Order> orders = new List<Order>();
        private readonly List<Position> positions = new List<Position>();
        private readonly Dictionary<Instrument, double> lastPrice = new Dictionary<Instrument, double>();

        public Account(string name) { Name = name; }

        public string Name { get; private set; }

        /// <summary>Raised after an order fills (the simulated ATM strategies follow their entries this way).</summary>
        internal event Action<Order> OrderFilled;

        public Position[] Positions { get { lock (sync) return positions.ToArray(); } }
        public Order[] Orders { get { lock (sync) return orders.ToArray(); } }

        public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, TimeInForce timeInForce,
            int quantity, double limitPrice, double stopPrice, string oco, string name, object tag)
        {
            return new Order { Account = this, Instrument = instrument, OrderAction = action, OrderType = orderType,
                TimeInForce = timeInForce, Quantity = quantity, LimitPrice = limitPrice, StopPrice = stopPrice,
                Oco = oco ?? "", Name = name ?? "", OrderState = OrderState.Initialized };
        }

        public void Submit(IEnumerable<Order> toSubmit)
        {
            var filled = new List<Order>();
            lock (sync)
                foreach (Order o in toSubmit)
                {
                    if (o == null || o.OrderState != OrderState.Initialized) continue;
                    orders.Add(o);
                    double last;
                    if (o.Instrument == null || o.Quantity < 1 || !lastPrice.TryGetValue(o.Instrument, out last))
                    {
                        Event(o, OrderState.Rejected, o.Instrument == null || o.Quantity < 1 ? "bad order" : "no price for " + o.Instrument);
                        continue;
                    }
                    Event(o, OrderState.Accepted, null);
                    if (o.OrderType == OrderType.Market) { Fill(o, last); filled.Add(o); }
                    else Event(o, OrderState.Working, null);
                }
            Raise(filled);
        }

        /// <summary>Applies each working order's StopPriceChanged when set.</summary>
        public void Change(IEnumerable<Order> toChange)
        {
            lock (sync)
                foreach (Order o in toChange)
                {
                    if (o == null || !o.IsLive) continue;
                    // Only the staged stop price is applied here. The platform's Change also
                    // applies an order's LimitPriceChanged and QuantityChanged, which this stub's
                    // Order does not have.
                    if (o.StopPriceChanged > 0) o.StopPrice = o.StopPriceChanged;
                    o.StopPriceChanged = 0;
                    Event(o, o.OrderState, "changed");
                }
        }

        /// <summary>Cancels the working orders of the instruments and closes their positions at the last price.</summary>
        public void Flatten(IEnumerable<Instrument> instruments)
        {
            var closing = new List<Order>();
            lock (sync)
                foreach (Instrument ins in instruments)
                {
                    foreach (Order o in orders.Where(o => o.Instrument == ins && o.IsLive).ToList()) Event(o, OrderState.Cancelled, "flatten");
                    Position p = positions.FirstOrDefault(x => x.Instrument == ins);
                    if (p != null)
                        closing.Add(CreateOrder(ins, p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.BuyToCover,
                            OrderType.Market, TimeInForce.Day, p.Quantity, 0, 0, "", "Close", null));
                }
            Submit(closing);
        }

        /// <summary>The host's part: a bar closed on the instrument; works its stops and limits, then records its close as the last price.</summary>
        public void OnBar(Instrument instrument, Data.Bar bar)
        {
            var filled = new List<Order>();
            lock (sync)
            {
                foreach (Order o in orders.Where(x => x.Instrument == instrument && x.IsLive).ToList())
                {
                    if (!o.IsLive) continue; // cancelled by an OCO fill above
                    double price;
                    if (!Trades(o, bar, out price)) continue;
                    Fill(o, price);
                    filled.Add(o);
                }
                lastPrice[instrument] = bar.Close;
            }
            Raise(filled);
        }

        private static bool Trades(Order o, Data.Bar bar, out double price)
        {
            bool stop = o.OrderType == OrderType.StopMarket || o.OrderType == OrderType.StopLimit;
            double level = stop ? o.StopPrice : o.LimitPrice;
            // A buy stop and a sell limit trade at or above their price; a sell stop and a buy limit at or below it.
            bool up = o.IsBuy == stop;
            // A limit fills at its price; a stop at its price, or at the open when the bar opened beyond it.
            price = o.OrderType == OrderType.StopLimit ? o.LimitPrice : !stop ? level : up ? Math.Max(level, bar.Open) : Math.Min(level, bar.Open);
            return up ? bar.High >= level : bar.Low <= level;
        }

        private void Fill(Order o, double price)
        {
            o.Filled = o.Quantity;
            o.AverageFillPrice = price;
            Event(o, OrderState.Filled, null);
            if (o.Oco.Length > 0)
                foreach (Order other in orders.Where(x => x != o && x.Oco == o.Oco && x.IsLive).ToList())
                    Event(other, OrderState.Cancelled, "oco");

            int signed = o.IsBuy ? o.Quantity : -o.Quantity;
            Position p = positions.FirstOrDefault(x => x.Instrument == o.Instrument);
            int before = p == null ? 0 : (p.MarketPosition == MarketPosition.Long ? p.Quantity : -p.Quantity);
            int after = before + signed;
            if (p == null) positions.Add(p = new Position { Instrument = o.Instrument });
            if (after == 0) positions.Remove(p);
            else if (before == 0 || Math.Sign(before) != Math.Sign(after)) p.AveragePrice = price;
            else if (Math.Abs(after) > Math.Abs(before)) p.AveragePrice = (p.AveragePrice * Math.Abs(before) + price * o.Quantity) / Math.Abs(after);
            p.Quantity = Math.Abs(after);
            p.MarketPosition = after > 0 ? MarketPosition.Long : after < 0 ? MarketPosition.Short : MarketPosition.Flat;
            NinjaScriptBase.Output(Name + ": position " + p);
        }

        private void Event(Order o, OrderState state, string note)
        {
            o.OrderState = state;
            NinjaScriptBase.Output(Name + ": order " + o + (note == null ? "" : " (" + note + ")"));
        }

        private void Raise(List<Order> filled)
        {
            Action<Order> h = OrderFilled;
            if (h != null) foreach (Order o in filled) h(o);
        }
    }

    public class Bracket
    {
        /// <summary>Ticks from the entry's fill.</summary>
        public int StopLoss { get; set; }
        public int Target { get; set; }
    }

    /// <summary>An ATM strategy template, or a started strategy: its entry, then its bracket once the entry fills.</summary>
    public class AtmStrategy
    {
        private static readonly Dictionary<string, AtmStrategy> Templates = new Dictionary<string, AtmStrategy>(StringComparer.OrdinalIgnoreCase);
        private static int nextId;

        public string Template { get; set; }
        public Bracket[] Brackets { get; set; }
        public int EntryQuantity { get; set; }
        public int DefaultQuantity { get; set; }
        public string Id { get; private set; }

        /// <summary>The host's part: makes a template known by its name.</summary>
        public static void AddTemplate(AtmStrategy template) { lock (Templates) Templates[template.Template] = template; }

        /// <summary>Submits the entry and, once it fills, its bracket from the named template; null when the template is unknown.</summary>
        public static AtmStrategy StartAtmStrategy(string template, Order entry)
        {
            AtmStrategy t;
            lock (Templates)
                if (entry == null || entry.Account == null || template == null || !Templates.TryGetValue(template, out t)) return null;
            var started = new AtmStrategy { Template = t.Template, Brackets = t.Brackets, EntryQuantity = t.EntryQuantity,
                DefaultQuantity = t.DefaultQuantity, Id = "ATM" + System.Threading.Interlocked.Increment(ref nextId) };
            Account acct = entry.Account;
            Action<Order> onFill = null;
            onFill = o =>
            {
                if (o != entry) return;
                acct.OrderFilled -= onFill;
                double tick = o.Instrument.MasterInstrument.TickSize;
                int side = o.IsBuy ? 1 : -1;
                OrderAction exit = o.IsBuy ? OrderAction.Sell : OrderAction.BuyToCover;
                var bracket = new List<Order>();
                foreach (Bracket b in started.Brackets ?? new Bracket[0])
                {
                    string oco = started.Id + "-" + bracket.Count;
                    bracket.Add(acct.CreateOrder(o.Instrument, exit, OrderType.Limit, TimeInForce.Day, o.Filled, o.AverageFillPrice + side * b.Target * tick, 0, oco, "Target", null));
                    bracket.Add(acct.CreateOrder(o.Instrument, exit, OrderType.StopMarket, TimeInForce.Day, o.Filled, 0, o.AverageFillPrice - side * b.StopLoss * tick, oco, "Stop", null));
                }
                acct.Submit(bracket);
            };
            acct.OrderFilled += onFill;
            acct.Submit(new[] { entry });
            return started;
        }
    }
}
