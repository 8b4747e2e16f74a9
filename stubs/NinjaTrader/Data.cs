// Stand-in for the trading platform's script API (NinjaTrader.Data): bars built from 1-second bars,
// their period and sessions. Not the platform; see README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NinjaTrader.Cbi;

namespace NinjaTrader.Data
{
    public enum BarsPeriodType { Second, Minute }

    public class BarsPeriod
    {
        public BarsPeriodType BarsPeriodType { get; set; }
        public int Value { get; set; }

        public override string ToString() { return Value + " " + BarsPeriodType; }

        /// <summary>Reads "Second N" or "Minute N".</summary>
        public static BarsPeriod Parse(string text)
        {
            string[] parts = (text ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            BarsPeriodType type;
            int value;
            if (parts.Length != 2 || !Enum.TryParse(parts[0], true, out type) || !int.TryParse(parts[1], out value)
                || value < 1 || (type != BarsPeriodType.Second && type != BarsPeriodType.Minute))
                throw new FormatException("period must be 'Second N' or 'Minute N', not '" + text + "'");
            return new BarsPeriod { BarsPeriodType = type, Value = value };
        }

        internal int Seconds { get { return BarsPeriodType == BarsPeriodType.Minute ? Value * 60 : Value; } }
    }

    /// <summary>One bar; Time is the bar's close (end) time, as on the platform.</summary>
    public struct Bar
    {
        public DateTime Time;
        public double Open, High, Low, Close;
        public long Volume;
    }

    public class Bars
    {
        private readonly List<Bar> bars;
        internal readonly Dictionary<int, object> BarBrushes = new Dictionary<int, object>();
        internal readonly Dictionary<int, object> CandleOutlineBrushes = new Dictionary<int, object>();

        public Bars(Instrument instrument, BarsPeriod period, IList<Bar> seconds)
        {
            Instrument = instrument;
            BarsPeriod = period;
            bars = Aggregate(seconds, period.Seconds);
            CurrentBar = -1;
        }

        public Instrument Instrument { get; private set; }
        public BarsPeriod BarsPeriod { get; private set; }
        public int Count { get { return bars.Count; } }
        /// <summary>The last bar the host has processed; -1 before the first.</summary>
        public int CurrentBar { get; internal set; }

        public bool IsFirstBarOfSession
        {
            get { return CurrentBar == 0 || (CurrentBar > 0 && Session(bars[CurrentBar].Time) != Session(bars[CurrentBar - 1].Time)); }
        }

        public DateTime GetTime(int index)  { return At(index).Time; }
        public double GetOpen(int index)    { return At(index).Open; }
        public double GetHigh(int index)    { return At(index).High; }
        public double GetLow(int index)     { return At(index).Low; }
        public double GetClose(int index)   { return At(index).Close; }

        /// <summary>The first bar whose time is at or after the time; the last bar when none is.</summary>
        public int GetBar(DateTime time)
        {
            int lo = 0, hi = bars.Count - 1;
            if (hi < 0 || bars[hi].Time < time) return hi;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (bars[mid].Time < time) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        internal int IndexAgo(int barsAgo)
        {
            if (barsAgo < 0 || barsAgo > CurrentBar)
                throw new ArgumentOutOfRangeException("barsAgo", "barsAgo needed to be between 0 and " + CurrentBar + " but was " + barsAgo);
            return CurrentBar - barsAgo;
        }

        internal Bar At(int index)
        {
            if (index < 0 || index >= bars.Count)
                throw new ArgumentOutOfRangeException("index", "bar index " + index + " is outside 0.." + (bars.Count - 1));
            return bars[index];
        }

        /// <summary>One trading session per calendar day: the session of a bar is its date.</summary>
        internal static DateTime Session(DateTime barTime) { return barTime.AddTicks(-1).Date; }

        /// <summary>Groups bars into buckets of the given seconds, each stamped with its end time.</summary>
        internal static List<Bar> Aggregate(IList<Bar> seconds, int periodSeconds)
        {
            var result = new List<Bar>();
            long span = TimeSpan.TicksPerSecond * periodSeconds;
            foreach (Bar b in seconds)
            {
                var end = new DateTime((b.Time.Ticks + span - 1) / span * span);
                if (result.Count > 0 && result[result.Count - 1].Time == end)
                {
                    Bar last = result[result.Count - 1];
                    last.High = Math.Max(last.High, b.High);
                    last.Low = Math.Min(last.Low, b.Low);
                    last.Close = b.Close;
                    last.Volume += b.Volume;
                    result[result.Count - 1] = last;
                }
                else
                    result.Add(new Bar { Time = end, Open = b.Open, High = b.High, Low = b.Low, Close = b.Close, Volume = b.Volume });
            }
            return result;
        }

        /// <summary>Reads a CSV of 1-second bars (time,open,high,low,close,volume), a header line allowed, in time order.</summary>
        public static List<Bar> LoadSeconds(string path)
        {
            var list = new List<Bar>();
            foreach (string line in File.ReadLines(path))
            {
                string[] f = line.Split(',');
                DateTime t;
                if (f.Length < 6 || !DateTime.TryParse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) continue;
                var inv = CultureInfo.InvariantCulture;
                list.Add(new Bar { Time = t, Open = double.Parse(f[1], inv), High = double.Parse(f[2], inv),
                    Low = double.Parse(f[3], inv), Close = double.Parse(f[4], inv), Volume = long.Parse(f[5], inv) });
            }
            list.Sort((a, b) => a.Time.CompareTo(b.Time));
            return list;
        }
    }

    /// <summary>Walks the sessions of a Bars object: one session per calendar day, ending at midnight.</summary>
    public class SessionIterator
    {
        public SessionIterator(Bars bars) { }

        public DateTime ActualSessionEnd { get; private set; }

        public bool GetNextSession(DateTime time, bool includesEndTimeStamp)
        {
            DateTime day = includesEndTimeStamp ? Bars.Session(time) : time.Date;
            ActualSessionEnd = day.AddDays(1);
            return true;
        }
    }
}
