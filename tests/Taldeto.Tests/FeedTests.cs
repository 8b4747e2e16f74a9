/*
 * Tests check the static Taldeto feeds and the recall RSI. Zone snapshots and strike-breaker pads
 * are stored and read by case-insensitive name. Strike snapshots reach subscribers of Fired.
 * Charge snapshots are clamped and found with or without a " Globex" suffix. The RSI seeds with a
 * mean and then smooths like Wilder. The feeds are static and shared, so each test uses its own
 * names, and the strike test filters on FullName.
 */
using System.Collections.Generic;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.Indicators.Taldeto;
using Xunit;

namespace Taldeto.Tests
{
    public class FeedTests
    {
        [Fact]
        public void ZonesFeedKeysIgnoreCaseAndDropsBadInput()
        {
            var snap = new TaldetoZoneSnap { Status = "Live" };
            TaldetoZonesFeed.Set("zf", snap);
            // A null snapshot and an empty key are both dropped, so the "zf" entry set just above
            // still stands.
            TaldetoZonesFeed.Set("ZF", null);
            TaldetoZonesFeed.Set("", new TaldetoZoneSnap());
            Assert.Same(snap, TaldetoZonesFeed.Get("Zf"));
            Assert.Null(TaldetoZonesFeed.Get(null));
            Assert.Null(TaldetoZonesFeed.Get("unknown-zf"));
        }

        [Fact]
        public void StrikeBreakerPadsIgnoreCaseAndReplaceWhole()
        {
            TaldetoStrikeBreakerFeed.SetLive("SB 03-27", true, 10, 8, 10);
            TaldetoStrikeBreakerPadLive first = TaldetoStrikeBreakerFeed.GetLive("sb 03-27");
            // A different-case name hits the same pad, which is replaced whole: the object read
            // earlier keeps its old values.
            TaldetoStrikeBreakerFeed.SetLive("sb 03-27", false, 12, 11, 11);
            TaldetoStrikeBreakerFeed.SetLive(null, true, 1, 1, 1);
            Assert.True(first.Live);
            Assert.Equal(10, first.Top);
            TaldetoStrikeBreakerPadLive now = TaldetoStrikeBreakerFeed.GetLive("SB 03-27");
            Assert.False(now.Live);
            Assert.Equal(11, now.Btm);
            Assert.Null(TaldetoStrikeBreakerFeed.GetLive(""));
        }

        [Fact]
        public void StrikeFeedsDeliverSnapsToSubscribersButNotNull()
        {
            var breaker = new List<TaldetoStrikeBreakerSnap>();
            var recall = new List<TaldetoRecallStrikeSnap>();
            System.Action<TaldetoStrikeBreakerSnap> b = s => { if (s.FullName == "feed-test") breaker.Add(s); };
            // The recall handler also admits null, so a delivered null would show up in the list
            // and fail the test.
            System.Action<TaldetoRecallStrikeSnap> r = s => { if (s == null || s.FullName == "feed-test") recall.Add(s); };
            TaldetoStrikeBreakerFeed.Fired += b;
            TaldetoRecallStrikeFeed.Fired += r;
            var bs = new TaldetoStrikeBreakerSnap { FullName = "feed-test", Dir = 1 };
            var rs = new TaldetoRecallStrikeSnap { FullName = "feed-test", Dir = -1 };
            TaldetoStrikeBreakerFeed.Publish(bs);
            TaldetoStrikeBreakerFeed.Publish(null);
            TaldetoRecallStrikeFeed.Publish(rs);
            TaldetoRecallStrikeFeed.Publish(null);
            TaldetoStrikeBreakerFeed.Fired -= b;
            TaldetoRecallStrikeFeed.Fired -= r;
            // After unsubscribing, this publish must not add a second entry.
            TaldetoStrikeBreakerFeed.Publish(bs);
            Assert.Equal(new[] { bs }, breaker);
            Assert.Equal(new[] { rs }, recall);
        }

        [Fact]
        public void ChargeFeedClampsAndFallsBackAcrossTheGlobexSuffix()
        {
            // A charge of 1.7 reads back as 1 and -0.4 as 0, so charges are clamped into 0..1;
            // Anchor is NaN when not given.
            TaldetoRecallChargeFeed.Set("CF 03-27 Globex", 1.7, 1, true);
            TaldetoRecallChargeFeed.Set("CG 03-27", -0.4, -1, false, 0.5f, 2, 100, 3, 4, 55);
            // CF was stored with the suffix and is found by the bare name; CG was stored bare and
            // is found with the suffix.
            TaldetoRecallChargeSnap viaBare = TaldetoRecallChargeFeed.Get("CF 03-27");
            TaldetoRecallChargeSnap viaSuffix = TaldetoRecallChargeFeed.Get("CG 03-27 Globex");
            Assert.Equal(1, viaBare.Charge);
            Assert.True(double.IsNaN(viaBare.Anchor));
            Assert.Same(viaBare, TaldetoRecallChargeFeed.Get("CF 03-27 Globex"));
            Assert.Equal(0, viaSuffix.Charge);
            Assert.Equal(2, viaSuffix.Rung);
            Assert.Equal(0.5f, viaSuffix.LaneFrac);
            Assert.Null(TaldetoRecallChargeFeed.Get("CH 03-27"));
            // A snapshot older than ten minutes counts as absent.
            viaSuffix.Stamp = System.DateTime.UtcNow.AddSeconds(-601);
            Assert.Null(TaldetoRecallChargeFeed.Get("CG 03-27"));
            Assert.Null(TaldetoRecallChargeFeed.Get(null));
        }

        [Fact]
        public void RecallRsiSeedsWithAMeanThenSmoothsLikeWilder()
        {
            var rsi = new TaldetoRecallRsi(2);
            // With period 2, the first two updates return 50 until two changes are seen.
            Assert.Equal(50, rsi.Update(10));
            Assert.Equal(50, rsi.Update(12));
            // Seed: gains 2, 0 and losses 0, 1 give means 1 and 0.5, so RSI = 100 - 100 / 3.
            Assert.Equal(66.6667, rsi.Update(11), 4);
            // Wilder: gain (1 + 2) / 2 = 1.5, loss (0.5 + 0) / 2 = 0.25, so RSI = 100 - 100 / 7.
            Assert.Equal(85.7143, rsi.Update(13), 4);
            Assert.Equal(85.7143, rsi.Last, 4);

            // Reset clears Last to NaN and restarts the seed; 10, 11, 12 give only gains, so the
            // mean loss is 0 and RSI is 100.
            rsi.Reset();
            Assert.True(double.IsNaN(rsi.Last));
            rsi.Update(10);
            rsi.Update(11);
            Assert.Equal(100, rsi.Update(12));
        }
    }
}
