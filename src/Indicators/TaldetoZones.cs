/*
 * Draws a shaded price band and nearby pin levels on a NinjaTrader chart from a remote levels
 * service, and keeps them in step with the chart's own price. A timer drives PollAsync, which
 * checks the local license, validates the access key, opens or reuses a bearer session, then
 * fetches and parses levels into a fresh ZoneState. Publish swaps that snapshot in by reference
 * and asks the chart to repaint. OnRender reads it once, compares its spot with the close captured
 * in OnBarUpdate, and draws with the DirectX resources built in OnRenderTargetChanged. The client
 * must exist before the first poll, and the brushes must exist before anything is drawn.
 */
namespace NinjaTrader.NinjaScript.Indicators
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Globalization;
    using System.IO;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows;
    using NinjaTrader.Core;
    using NinjaTrader.Gui;
    using NinjaTrader.Gui.Chart;
    using NinjaTrader.NinjaScript;
    using SharpDX;
    using SharpDX.Direct2D1;
    using SharpDX.DirectWrite;

    /// <summary>
    /// Taldeto Zones for NinjaTrader — draws the battle zone from the levels feed
    /// straight onto a chart pane, plus faint pin lines at the focus levels that
    /// sit just beyond the band.
    ///
    /// Price coherence:
    ///   |live spot / chart spot - 1| &lt;= tolerance (2.0% default)
    ///   or, in Dynamic mode only, paint last-good with a Cached label.
    ///   Beyond 10% the zone is withheld.
    /// </summary>
    public class TaldetoZones : Indicator
    {
        // ---------------------------------------------------------------
        // Constants
        // ---------------------------------------------------------------
        private const string ClientVersion = "ninjatrader-4.4.0";
        /// <summary>
        /// Tried in order by EnsureSessionAsync; the second route is used only when the first
        /// answers 404, 405 or 501.
        /// </summary>
        private static readonly string[] LicenseEndpoints = new string[] {
            "/extension/validate-license",
            "/license/verify"
        };
        /// <summary>
        /// Checked against the output of MapSymbol; symbols outside this set publish an error and
        /// never reach the network.
        /// </summary>
        private static readonly HashSet<string> SupportedSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "SPY", "QQQ", "GLD", "SLV", "ES", "NQ", "AAPL", "MSFT", "NVDA", "TSLA", "AMZN",
            "META", "GOOGL", "AMD", "NFLX", "AVGO", "IWM", "DIA", "TLT", "SMH", "XLF", "XLE",
            "COIN", "MSTR", "PLTR", "HOOD", "SMCI"
        };

        /// <summary>
        /// Trimmed before use; an empty result stops session creation with a prompt to paste the
        /// key.
        /// </summary>
        private const string AccessKey = "YOUR_ACCESS_KEY";

        // ---------------------------------------------------------------
        // Transport configuration
        // ---------------------------------------------------------------
        private const string ApiBaseUrl = "https://api.zones-feed.example";
        /// <summary>
        /// Relative path joined to BaseUrl(); FetchLevelsAsync appends the symbol, mode and basis
        /// query.
        /// </summary>
        private const string LevelsEndpoint = "/extension/levels";
        /// <summary>
        /// Posted once a key validates; the returned session_token becomes the bearer for levels
        /// requests.
        /// </summary>
        private const string SessionEndpoint = "/session/create";

        // ---------------------------------------------------------------
        // Network / poll
        // ---------------------------------------------------------------
        private HttpClient http;
        /// <summary>
        /// Auto-resetting timer whose Elapsed handler runs on a thread-pool thread, not the chart
        /// thread.
        /// </summary>
        private System.Timers.Timer poll;
        /// <summary>
        /// Set to 1 with CompareExchange at the start of PollAsync and reset to 0 in its finally,
        /// so an overlapping timer tick returns immediately instead of running a second poll.
        /// </summary>
        private int pollBusy;               // 0/1, interlocked
        /// <summary>
        /// Written on each bar update and read by CheckSpotCoherence and DrawPins; it stays 0 until the
        /// first bar, which IsValidPrice() rejects.
        /// </summary>
        private double lastClose;           // chart spot (OnBarUpdate thread)

        // ---------------------------------------------------------------
        // DirectX resources
        // ---------------------------------------------------------------
        private SharpDX.Direct2D1.Brush fillBrush;       // zone fill (#F5B700 @ 0.12)
        /// <summary>
        /// These brushes are bound to the current RenderTarget, so they are rebuilt on every target
        /// change and released in DisposeDx.
        /// </summary>
        private SharpDX.Direct2D1.Brush edgeBrush;       // zone edges (#F5B700 @ 0.95)
        private SharpDX.Direct2D1.Brush chipBrush;       // label chip bg (#060E16 @ 0.74)
        private SharpDX.Direct2D1.Brush textBrush;       // #F5B700 @ 1.0
        private SharpDX.Direct2D1.Brush pinStickBrush;   // pin stick (#F5B700 @ 0.72)
        private SharpDX.Direct2D1.Brush pinSlipBrush;    // price-through pin (#D65C5C @ 0.7)
        private SharpDX.Direct2D1.Brush pinChipBrush;    // #060E16 @ 0.82
        private SharpDX.Direct2D1.Brush pinTextBrush;    // #E8D6AA
        /// <summary>
        /// Shared by the zone label and the pin labels.
        /// </summary>
        private SharpDX.DirectWrite.TextFormat tfLabel;
        /// <summary>
        /// Refreshed on every EnsureLicense call, which runs on data load, on each bar, on each
        /// poll and on each render.
        /// </summary>
        private bool licenseOk;
        private string licenseMsg = "unlicensed";
        /// <summary>
        /// Empty means no session; EnsureSessionAsync treats an empty token as needing validation
        /// and creation.
        /// </summary>
        private string sessionToken = "";
        /// <summary>
        /// DateTime.MinValue means no expiry was parsed, and such a token is reused until a 401/403
        /// or a session error drops it.
        /// </summary>
        private DateTime sessionExpiresUtc = DateTime.MinValue;
        /// <summary>
        /// Computed once at DataLoaded and sent with both the license and session requests.
        /// </summary>
        private string deviceFingerprint = "";

        private const string LicenseProduct = "taldeto-zones";
        /// <summary>
        /// Replaced as a whole by Publish and never edited after publishing, so readers take one
        /// reference and see a consistent snapshot across threads.
        /// </summary>
        private volatile ZoneState state = new ZoneState();

        // ---------------------------------------------------------------
        // Lifecycle
        // ---------------------------------------------------------------
        protected override void OnStateChange()
        {
            // Defaults only; no network or DirectX work happens in this state.
            if (State == State.SetDefaults)
            {
                Name                     = "Taldeto Zones";
                Description              = "Taldeto Zones: battle zone from the same levels feed Taldeto uses. Not an entry signal.";
                // Bar updates run on each price change, so lastClose tracks the latest traded
                // price rather than only closed bars.
                Calculate                = Calculate.OnPriceChange;
                IsOverlay                = true;
                DisplayInDataBox         = false;
                PaintPriceMarkers        = false;
                // Keeps the indicator processing while its chart is not the active view.
                IsSuspendedWhileInactive = false;

                DrawOnPricePanel         = true;
                // The band and pins do not widen the price axis; levels outside the visible range
                // are simply clipped.
                IsAutoScale              = false;

                SymbolOverride           = "";
                SnapshotMode             = TaldetoZoneMode.Dynamic;
                RefreshSeconds           = 60;
                SpotTolerancePct         = 2.0;
                Basis                    = TaldetoZoneBasis.SignedFlow;
                ShowZone                 = true;
                ShowPins                 = true;
            }
            else if (State == State.DataLoaded)
            {
                // Return value ignored here; the call only primes licenseOk and licenseMsg before
                // polling starts.
                EnsureLicense();
                deviceFingerprint = BuildDeviceFingerprint();
                try {
                    // Adds TLS 1.2 to the process-wide enabled protocols without removing others;
                    // a refusal is swallowed.
                    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                } catch { }
                // A request exceeding 25 seconds surfaces as TaskCanceledException, which
                // SendAsync reports as "timeout".
                http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
                try {
                    http.DefaultRequestHeaders.Add("Accept", "application/json");
                    http.DefaultRequestHeaders.Add("User-Agent", "SolreNex-NinjaTrader/" + ClientVersion);
                } catch { }

                // Floors the interval at 15 seconds even if the property holds less:
                // RefreshSeconds 10 gives 15000 ms, 60 gives 60000 ms.
                int intervalMs = Math.Max(15, RefreshSeconds) * 1000;
                poll = new System.Timers.Timer(intervalMs);
                poll.AutoReset = true;
                // The returned Task is not awaited, and failures inside PollAsync are caught there
                // and published as state.
                poll.Elapsed += (s, e) => PollAsync();
                poll.Start();
                // Immediate first fetch so the chart does not wait a full interval for its first
                // zone.
                PollAsync();   // first fetch
            }
            else if (State == State.Historical)
            {
                // Sit above the candle series.
                SetZOrder(5000);
            }
            else if (State == State.Terminated)
            {
                // Each release is wrapped separately so a failure in one does not skip the others;
                // the timer goes first so no further ticks start polls after the client is gone.
                try { if (poll != null) { poll.Stop(); poll.Dispose(); poll = null; } } catch { }
                try { if (http != null) { http.Dispose(); http = null; } } catch { }
                DisposeDx();
            }
        }

        protected override void OnBarUpdate()
        {
            // Re-evaluates the license on every bar so a change is picked up before the next
            // render.
            EnsureLicense();
            // Latest close = the number the chart is actually painting.
            try { if (CurrentBar >= 0) lastClose = Close[0]; } catch { }
        }

        // ---------------------------------------------------------------
        // Polling
        // ---------------------------------------------------------------
        private bool EnsureLicense()
        {
            // Any decision that is null or not Allowed counts as unlicensed; the decision's
            // message is preferred, else "ok" or "unlicensed" by the outcome.
            try {
                var decision = global::Taldeto.Licensing.LicenseGuard.Check(LicenseProduct, null);
                licenseOk = decision != null && decision.Allowed;
                licenseMsg = decision == null || string.IsNullOrEmpty(decision.Message)
                    ? (licenseOk ? "ok" : "unlicensed") : decision.Message;
            } catch {
                // A throwing check is treated the same as a denial.
                licenseOk = false;
                licenseMsg = "unlicensed";
            }
            return licenseOk;
        }

        /// <summary>
        /// Hashes machine name, user name and a fixed suffix with SHA-256, so the same user on the
        /// same machine always yields the same identifier.
        /// </summary>
        private static string BuildDeviceFingerprint()
        {
            try {
                string raw = Environment.MachineName + "|" + Environment.UserName + "|solrenex-nt8";
                using (var sha = SHA256.Create()) {
                    byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    var sb = new StringBuilder();
                    // Keeps the first 16 of the 32 hash bytes as 32 lowercase hex characters.
                    for (int i = 0; i < 16; i++) sb.Append(bytes[i].ToString("x2"));
                    return "gex-nt8-" + sb;
                }
            } catch {
                // Every machine that hits this path reports the same fixed value.
                return "gex-nt8-fallback";
            }
        }

        private string BaseUrl()
        {
            // Every endpoint starts with '/', so trimming a trailing slash here prevents a double
            // slash in the joined URL.
            return ApiBaseUrl.TrimEnd('/');
        }

        /// <summary>Chart's master instrument name is the feed ticker; micro futures
        ///  map to their full-size root. Override only when the chart's instrument
        ///  name differs from the feed's.</summary>
        private string MapSymbol()
        {
            // A non-blank override wins after trimming and upper-casing, so " spy " becomes "SPY".
            string s = (SymbolOverride ?? "").Trim().ToUpperInvariant();
            if (s.Length > 0) return s;
            // With no instrument this is empty, which PollAsync reports as an unidentified
            // instrument.
            string m = (Instrument != null && Instrument.MasterInstrument != null)
                ? Instrument.MasterInstrument.Name.ToUpperInvariant() : "";
            // Futures roots: keep only as much as the API/snapshot knows.
            if (m == "NQ" || m == "MNQ") return "NQ";
            // Micro contracts share the full-size root, so MES and ES request the same levels.
            if (m == "ES" || m == "MES") return "ES";
            // Anything else passes unchanged and must still be in SupportedSymbols to be fetched.
            return m; // SPY, QQQ, GLD, SLV, IWM, XL*, etc. pass straight through
        }

        private string BasisParam()
        {
            // Maps the Basis property to the query value; any unlisted enum value falls to
            // signed_flow.
            switch (Basis)
            {
                case TaldetoZoneBasis.SettlementOI: return "settlement_oi";
                case TaldetoZoneBasis.EstimatedOI:  return "estimated_oi";
                default:                          return "signed_flow";
            }
        }

        /// <summary>Minimal HTTP wrapper. Never throws — a desktop platform would
        /// rather paint the last good zone than crash on a dropped packet.</summary>
        private async Task<ApiResult> SendAsync(HttpMethod method, string path, object body, string token)
        {
            // A fresh result has Status 0, no payload and an empty Transport; Transport stays
            // empty only when a response was received.
            var res = new ApiResult();
            try
            {
                using (var req = new HttpRequestMessage(method, BaseUrl() + path))
                {
                    // Bodies are serialized with the shared JavaScriptSerializer, so a dictionary
                    // becomes a JSON object with its keys as given.
                    if (body != null)
                        req.Content = new StringContent(JsonNode.Serialize(body), Encoding.UTF8, "application/json");
                    // No Authorization header is sent for an empty token, which is how license and
                    // session calls go out.
                    if (!string.IsNullOrEmpty(token))
                        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                    // ConfigureAwait(false) keeps continuations on the thread pool, because this
                    // runs from the timer and never needs the chart's UI context.
                    using (var resp = await http.SendAsync(req).ConfigureAwait(false))
                    {
                        // The status is kept for every response, so error bodies on 4xx still
                        // reach PayloadError.
                        res.Status = (int)resp.StatusCode;
                        string txt = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!string.IsNullOrWhiteSpace(txt))
                        {
                            // A body that is not JSON leaves Payload null, which every caller
                            // treats as a failed call.
                            try { res.Payload = JsonNode.Parse(txt); }
                            catch { /* raw text, non-JSON */ }
                        }
                    }
                }
            }
            catch (TaskCanceledException) { res.Transport = "timeout"; }
            catch (Exception ex)          { res.Transport = ex.GetType().Name; }
            // Failures are reported through the result fields rather than thrown.
            return res;
        }

        private static string PayloadError(ApiResult r)
        {
            // Reads "error" first and falls back to "message"; lower-casing lets callers match
            // with plain Contains.
            if (r == null || r.Payload == null) return "";
            // JsonNode lookups on a missing key yield a null node whose AsString is null, so an absent
            // field falls through to the next choice.
            var err = r.Payload["error"].AsString() ?? r.Payload["message"].AsString() ?? "";
            return err.ToLowerInvariant();
        }

        private void DropSession()
        {
            // Clearing both forces the next EnsureSessionAsync to validate the key and create a
            // new session.
            sessionToken = "";
            sessionExpiresUtc = DateTime.MinValue;
        }

        private async Task<string> EnsureSessionAsync()
        {
            // An empty return means success; a token is reused when no expiry is known or when
            // more than 60 seconds remain. For example, an expiry at 10:00:30 checked at 09:59:45
            // leaves 45 seconds and triggers renewal.
            if (!string.IsNullOrEmpty(sessionToken)
                && (sessionExpiresUtc == DateTime.MinValue || sessionExpiresUtc > DateTime.UtcNow.AddSeconds(60)))
                return "";

            // Returns a user-facing message rather than throwing; a non-empty result means
            // failure.
            string key = AccessKey.Trim();
            if (key.Length == 0) return "Paste the access key in Taldeto Zones settings.";

            // Validate via validate-license. Falls back to /license/verify when the
            // first route is missing.
            ApiResult lv = null;
            // Same body for each route; a transport failure aborts at once, and any status other
            // than 404, 405 or 501 stops the loop with that response in lv.
            foreach (string endpoint in LicenseEndpoints)
            {
                var licBody = new Dictionary<string, object>();
                licBody["license_key"] = key;
                licBody["device_fingerprint"] = deviceFingerprint;
                licBody["client_type"] = "extension";
                licBody["client_version"] = ClientVersion;
                lv = await SendAsync(HttpMethod.Post, endpoint, licBody, null).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(lv.Transport)) return "Cannot reach the levels API (" + lv.Transport + ").";
                // If every route answers 404, 405 or 501, lv holds the last response and fails the
                // check below.
                if (lv.Status != 404 && lv.Status != 405 && lv.Status != 501) break;
            }
            // Success needs both a 2xx status and a boolean true "active" field; a string "true"
            // does not pass AsBool.
            bool vok = lv != null && lv.Payload != null && lv.Payload["active"].AsBool()
                       && lv.Status >= 200 && lv.Status < 300;
            if (!vok)
            {
                // Checked in order: revoked, then 403 or "expired", then 401, "not_found" or
                // "invalid", else a generic message carrying the status.
                string err = PayloadError(lv);
                if (err.Contains("revoked")) return "Access key revoked.";
                if (lv != null && (lv.Status == 403 || err.Contains("expired"))) return "Access key expired.";
                if (lv != null && (lv.Status == 401 || err.Contains("not_found") || err.Contains("invalid")))
                    return "Key not found. Paste the full key exactly.";
                // Reports HTTP 0 when no response object exists.
                return "License validation unavailable (HTTP " + (lv == null ? 0 : lv.Status) + ").";
            }

            // The session request repeats key, fingerprint and client type but omits
            // client_version.
            var sessBody = new Dictionary<string, object>();
            sessBody["license_key"] = key;
            sessBody["device_fingerprint"] = deviceFingerprint;
            sessBody["client_type"] = "extension";
            var sess = await SendAsync(HttpMethod.Post, SessionEndpoint, sessBody, null).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(sess.Transport)) return "Cannot reach the levels API (" + sess.Transport + ").";
            // A missing or non-JSON body leaves tok null, which fails the check below even on a
            // 2xx.
            string tok = sess.Payload == null ? null
                : sess.Payload["session_token"].AsString();
            // Returns without touching sessionToken, so the caller keeps whatever state
            // DropSession left.
            if (sess.Status < 200 || sess.Status >= 300 || string.IsNullOrEmpty(tok))
                return "Session creation failed (HTTP " + sess.Status + ").";

            // Expiry is reset before parsing so an old value never outlives a new token.
            sessionToken = tok;
            sessionExpiresUtc = DateTime.MinValue;
            string exp = sess.Payload["expires_at"].AsString();
            DateTime when;
            // Parsed as UTC with the invariant culture; an absent or unparseable expires_at leaves
            // MinValue, meaning the token is kept until rejected.
            if (!string.IsNullOrEmpty(exp) && DateTime.TryParse(
                    exp, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out when))
                sessionExpiresUtc = when;
            // Empty string signals a usable session in sessionToken.
            return "";
        }

        private async Task<ApiResult> FetchLevelsAsync(string symbol, bool locked)
        {
            // For symbol SPY, locked mode and SignedFlow this builds
            // "/extension/levels?symbol=SPY&mode=locked&basis=signed_flow"; dynamic mode omits the
            // mode parameter.
            string path = LevelsEndpoint + "?symbol=" + Uri.EscapeDataString(symbol)
                          + (locked ? "&mode=locked" : "")
                          + "&basis=" + BasisParam();
            // Sends the current token, which may be empty if no session was ever created.
            var r = await SendAsync(HttpMethod.Get, path, null, sessionToken).ConfigureAwait(false);
            // On 401, 403 or an error mentioning "session", the session is dropped and rebuilt
            // once, and the fetch is retried only if that succeeds; otherwise the original failed
            // result is returned.
            if (r.Status == 401 || r.Status == 403 || PayloadError(r).Contains("session"))
            {
                DropSession();
                if (string.IsNullOrEmpty(await EnsureSessionAsync().ConfigureAwait(false)))
                    r = await SendAsync(HttpMethod.Get, path, null, sessionToken).ConfigureAwait(false);
            }
            return r;
        }

        private async Task PollAsync()
        {
            // Only one poll runs at a time; a tick arriving mid-poll is dropped, not queued.
            if (Interlocked.CompareExchange(ref pollBusy, 1, 0) != 0) return;
            // Captured before any work so a failure can fall back to the last successful snapshot.
            var prev = state;
            var next = new ZoneState();
            try
            {
                // Unlicensed publishes an empty zone with no cache carried over, so previously
                // drawn levels disappear.
                if (!EnsureLicense()) { next.Status = "Unlicensed"; next.Error = licenseMsg; next.HasZone = false; next.Pins = new double[0]; return; }
                string symbol = MapSymbol();
                next.Symbol = symbol;
                // These three early exits publish a default ZoneState, whose status is
                // "Unavailable" and which has no zone and no cache.
                if (string.IsNullOrWhiteSpace(AccessKey)) { next.Error = "Paste the access key in Taldeto Zones settings."; return; }
                if (string.IsNullOrEmpty(symbol))         { next.Error = "Chart instrument could not be identified."; return; }
                if (!SupportedSymbols.Contains(symbol))   { next.Error = symbol + " is not covered."; return; }

                string sessErr = await EnsureSessionAsync().ConfigureAwait(false);
                // Session failures keep showing the last good zone as Cached when one exists.
                if (!string.IsNullOrEmpty(sessErr)) { next.Error = sessErr; CarryCache(prev, next); return; }

                // LockedAtOpen requests mode=locked; Dynamic sends no mode.
                bool locked = SnapshotMode == TaldetoZoneMode.LockedAtOpen;
                ApiResult r = await FetchLevelsAsync(symbol, locked).ConfigureAwait(false);
                // A reply counts only if it reached the server, is 2xx, is JSON and carries a
                // boolean true "ok".
                if (!string.IsNullOrEmpty(r.Transport) || r.Status < 200 || r.Status >= 300
                    || r.Payload == null || !r.Payload["ok"].AsBool())
                {
                    next.Error = "Levels unavailable.";
                    CarryCache(prev, next);
                    return;
                }

                // BuildZone fills only next; the published state is not touched until Publish.
                BuildZone(next, r.Payload);
                next.Status = "Live";
                // Set only on a successful fetch; CarryCache uses it to tell whether a fallback
                // exists.
                next.LastOkUtc = DateTime.UtcNow;
            }
            catch
            {
                // Any unexpected exception degrades to the cached zone rather than escaping the
                // timer callback.
                next.Error = "Unexpected error.";
                CarryCache(prev, next);
            }
            finally
            {
                // Runs on every path, including the early returns, so each poll publishes exactly
                // one snapshot before the guard is released.
                Publish(next);
                Interlocked.Exchange(ref pollBusy, 0);
            }
        }

        private static void CarryCache(ZoneState prev, ZoneState next)
        {
            // With no earlier success the status becomes "Unavailable" and HasZone stays false, so
            // nothing is drawn.
            if (prev == null || prev.LastOkUtc == DateTime.MinValue)
            { next.Status = "Unavailable"; return; }
            // Copies every drawing field and the original success time; the Pins array is shared
            // with prev rather than copied.
            next.Status   = "Cached";
            next.LastOkUtc = prev.LastOkUtc;
            next.Symbol   = prev.Symbol;
            next.Spot     = prev.Spot;
            next.HasZone  = prev.HasZone;
            next.Low      = prev.Low;
            next.High     = prev.High;
            next.Flip     = prev.Flip;
            next.Pins     = prev.Pins;
        }

        /// <summary>
        /// Returns NaN for a missing value; for an object it reads "price", then "value". For
        /// example {"price": 5012.5} gives 5012.5 and {"value": "5010"} gives 5010.
        /// </summary>
        private static double Num(JsonNode t)
        {
            if (t == null || t.IsNull) return double.NaN;
            if (t.IsObject) { var v = Num(t["price"]); if (double.IsNaN(v)) v = Num(t["value"]); return v; }
            return t.AsDouble();
        }

        /// <summary>
        /// Accepts only positive finite prices; zero, negatives, NaN and infinities are rejected.
        /// </summary>
        private static bool IsValidPrice(double v)
        {
            return v > 0 && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        private static void BuildZone(ZoneState st, JsonNode payload)
        {
            // display_levels is a flat projection of the levels.
            JsonNode dl = payload["display_levels"].AsObj() ?? payload["snapshot"].AsObj();
            // Spot and Flip stay NaN when display_levels and snapshot are both absent, and a NaN
            // spot makes CheckSpotCoherence withhold drawing.
            if (dl != null) { st.Spot = Num(dl["spot"]); st.Flip = Num(dl["gamma_flip"]); }

            // The battle zone.
            JsonNode zones = payload["zones"].AsObj() ?? (dl == null ? null : dl["zones"].AsObj());
            // Top-level "zones" wins; the copy nested in display_levels is used only when the
            // top-level one is missing.
            JsonNode bz = zones == null ? null : zones["battle_zone"].AsObj();
            if (bz != null)
            {
                // Edges may arrive in either order: low 5020 and high 5005 give Low 5005 and High
                // 5020. Equal edges, within 1e-6, produce no zone.
                double a = Num(bz["low"]), b = Num(bz["high"]);
                if (IsValidPrice(a) && IsValidPrice(b) && Math.Abs(b - a) > 1e-6)
                { st.HasZone = true; st.Low = Math.Min(a, b); st.High = Math.Max(a, b); }
            }

            var pins = new List<double>();
            JsonNode poi = payload["points_of_interest"].AsObj() ?? (dl == null ? null : dl["points_of_interest"].AsObj());
            if (poi != null)
            {
                // Only focus_1 to focus_3 are read; other keys are ignored.
                for (int i = 1; i <= 3; i++)
                {
                    JsonNode f = poi["focus_" + i].AsObj();
                    if (f == null) continue;
                    // Prefers the "value" field; if that is missing or invalid, Num on the whole
                    // object tries "price" and then "value" again.
                    double v = Num(f["value"]); if (!IsValidPrice(v)) v = Num(f);
                    if (!IsValidPrice(v)) continue;
                    // Bounds are inclusive: with a zone of 5005–5020, a focus at 5020 is dropped
                    // and one at 5030 becomes a pin.
                    if (st.HasZone && v >= st.Low && v <= st.High) continue;   // inside the slab
                    pins.Add(v);
                }
            }
            // Always a non-null array, empty when no focus levels survive.
            st.Pins = pins.ToArray();
        }

        /// <summary>Single-writer publish: the snapshot is published as one
        /// reference, then the chart is asked to repaint.</summary>
        private void Publish(ZoneState s)
        {
            // The snapshot is assigned before the repaint request, so the render that follows sees
            // it.
            state = s;
            try
            {
                // A copy of the drawing fields, without Flip and Error, goes to TaldetoZonesFeed
                // keyed by the master instrument name rather than the mapped feed symbol.
                if (Instrument != null && Instrument.MasterInstrument != null)
                    TaldetoZonesFeed.Set(Instrument.MasterInstrument.Name, new TaldetoZoneSnap
                    {
                        Symbol   = s.Symbol,
                        Status   = s.Status,
                        LastOkUtc= s.LastOkUtc,
                        Spot     = s.Spot,
                        HasZone  = s.HasZone,
                        Low      = s.Low,
                        High     = s.High,
                        Pins     = s.Pins
                    });
            }
            catch { }
            try
            {
                // Publish runs on the timer thread, so the invalidate is posted to the chart's
                // dispatcher instead of being called directly.
                var cc = ChartControl;
                if (cc != null) cc.Dispatcher.InvokeAsync(() =>
                {
                    try { cc.InvalidateVisual(); } catch { }
                });
            }
            catch { }
        }

        /// <summary>Returns 0 = paint, 1 = paint + cached label, 2 = withhold.</summary>
        private int CheckSpotCoherence(ZoneState st)
        {
            // Withholds when either price is missing, which holds before the first bar and
            // whenever the payload had no usable spot.
            if (!IsValidPrice(lastClose) || !IsValidPrice(st.Spot)) return 2;
            // With the default 2%, a spot of 5050 against a close of 5000 gives 0.01 and returns
            // 0. A spot of 5300 gives 0.06 and returns 1 in Dynamic mode, 2 in LockedAtOpen. A
            // spot of 5600 gives 0.12 and returns 2.
            double rel = Math.Abs(st.Spot / lastClose - 1.0);
            // The tolerance never drops below 0.25%, whatever the property holds.
            double tol = Math.Max(0.0025, SpotTolerancePct / 100.0);
            if (rel <= tol) return 0;
            if (SnapshotMode == TaldetoZoneMode.Dynamic && rel <= 0.10) return 1;
            return 2;
        }

        // ---------------------------------------------------------------
        // DirectX device resources
        // ---------------------------------------------------------------
        public override void OnRenderTargetChanged()
        {
            // Old resources are released first; a null target leaves every field null, and
            // OnRender then skips drawing.
            DisposeDx();
            if (RenderTarget == null) return;
            try
            {
                // #F5B700 — gold
                fillBrush    = new SolidColorBrush(RenderTarget, new Color4(0xF5 / 255f, 0xB7 / 255f, 0x00 / 255f, 0.12f));
                edgeBrush    = new SolidColorBrush(RenderTarget, new Color4(0xF5 / 255f, 0xB7 / 255f, 0x00 / 255f, 0.95f));
                chipBrush    = new SolidColorBrush(RenderTarget, new Color4(0x06 / 255f, 0x0E / 255f, 0x16 / 255f, 0.74f));
                textBrush    = new SolidColorBrush(RenderTarget, new Color4(0xF5 / 255f, 0xB7 / 255f, 0x00 / 255f, 1f));
                pinStickBrush= new SolidColorBrush(RenderTarget, new Color4(0xF5 / 255f, 0xB7 / 255f, 0x00 / 255f, 0.72f));
                pinSlipBrush = new SolidColorBrush(RenderTarget, new Color4(0xD6 / 255f, 0x5C / 255f, 0x5C / 255f, 0.70f));
                pinChipBrush = new SolidColorBrush(RenderTarget, new Color4(0x06 / 255f, 0x0E / 255f, 0x16 / 255f, 0.82f));
                pinTextBrush = new SolidColorBrush(RenderTarget, new Color4(0xE8 / 255f, 0xD6 / 255f, 0xAA / 255f, 1f));
                // 12-point Consolas; a failure in any creation step leaves the later resources
                // null and suppresses drawing.
                tfLabel      = new TextFormat(Globals.DirectWriteFactory, "Consolas", 12f)
                               { TextAlignment = SharpDX.DirectWrite.TextAlignment.Leading };
            }
            catch { }
        }

        /// <summary>
        /// Each dispose is wrapped separately so one failure cannot leak the rest.
        /// </summary>
        private void DisposeDx()
        {
            try { if (fillBrush != null) fillBrush.Dispose(); } catch { }
            try { if (edgeBrush != null) edgeBrush.Dispose(); } catch { }
            try { if (chipBrush != null) chipBrush.Dispose(); } catch { }
            try { if (textBrush != null) textBrush.Dispose(); } catch { }
            try { if (pinStickBrush != null) pinStickBrush.Dispose(); } catch { }
            try { if (pinSlipBrush != null) pinSlipBrush.Dispose(); } catch { }
            try { if (pinChipBrush != null) pinChipBrush.Dispose(); } catch { }
            try { if (pinTextBrush != null) pinTextBrush.Dispose(); } catch { }
            try { if (tfLabel != null) tfLabel.Dispose(); } catch { }
            // Nulling lets OnRender's guard detect missing resources and turns a repeated call
            // into no work.
            fillBrush = edgeBrush = chipBrush = textBrush = null;
            pinStickBrush = pinSlipBrush = pinChipBrush = pinTextBrush = null;
            tfLabel = null;
        }

        // ---------------------------------------------------------------
        // Render
        // ---------------------------------------------------------------
        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            // Nothing is drawn until OnRenderTargetChanged has built the label format and fill
            // brush.
            if (RenderTarget == null || tfLabel == null || fillBrush == null) return;
            try
            {
                // An unlicensed state replaces the zone with a centred notice.
                if (!EnsureLicense()) { DrawUnlicensed(); return; }
                // Reads the volatile reference once so the whole render uses one snapshot even if
                // a poll publishes mid-frame.
                ZoneState st = state;
                // Only a return value of 2 suppresses drawing; 0 and 1 both continue, and 1 or a
                // cached snapshot adds the Cached label.
                int coherence = CheckSpotCoherence(st);
                if (coherence == 2) return;

                // The band spans the full panel width.
                float xL = ChartPanel.X;
                float xR = ChartPanel.X + ChartPanel.W;

                if (ShowZone && st.HasZone)
                {
                    // Higher prices map to smaller y values, so y1 is normally the top edge.
                    float y1 = chartScale.GetYByValue(st.High);
                    float y2 = chartScale.GetYByValue(st.Low);
                    // The band is skipped only when both edges lie more than 8 px above the panel
                    // or both lie more than 8 px below it; a band crossing the view is drawn and
                    // clipped.
                    if (!(y2 < ChartPanel.Y - 8 && y1 < ChartPanel.Y - 8)
                        && !(y2 > ChartPanel.Y + ChartPanel.H + 8 && y1 > ChartPanel.Y + ChartPanel.H + 8))
                    {
                        float yTop = Math.Min(y1, y2);
                        // Forces at least 1 px height so a very thin band still shows.
                        float h    = Math.Max(1f, Math.Abs(y2 - y1));
                        float yBot = yTop + h;
                        RenderTarget.FillRectangle(new RectangleF(xL, yTop, Math.Max(1f, xR - xL), h), fillBrush);
                        RenderTarget.DrawLine(new Vector2(xL, yTop), new Vector2(xR, yTop), edgeBrush, 1.2f);
                        RenderTarget.DrawLine(new Vector2(xL, yBot), new Vector2(xR, yBot), edgeBrush, 1.2f);

                        // quiet label chip, inset from the right edge
                        string lab = "BATTLE ZONE " + st.Low.ToString("0.##", CultureInfo.InvariantCulture)
                                                    + "-" + st.High.ToString("0.##", CultureInfo.InvariantCulture)
                                                    + (coherence == 1 || st.Status == "Cached" ? "  CACHED" : "");
                        // Layout box of 640×20 px; the chip sits inside the band's top edge, inset
                        // 6 px from the right.
                        using (var lay = new TextLayout(Globals.DirectWriteFactory, lab, tfLabel, 640f, 20f))
                        {
                            float tw = lay.Metrics.Width + 10f, th = lay.Metrics.Height + 4f;
                            float cx = xR - tw - 6f, cy = yTop;
                            RenderTarget.FillRectangle(new RectangleF(cx - 3, cy, tw + 6, th), chipBrush);
                            RenderTarget.DrawTextLayout(new Vector2(cx, cy + 2), lay, textBrush);
                        }
                    }
                }

                // The extra brush check covers a render target whose brush creation failed
                // partway.
                if (ShowPins && st.Pins != null && st.Pins.Length > 0 && pinStickBrush != null)
                    DrawPins(chartScale, st, xR);
            }
            catch { }
        }

        /// <summary>Magnet convention: outside the zone, off the plot, low weight.</summary>
        private void DrawPins(ChartScale chartScale, ZoneState st, float xR)
        {
            // Pins switch to the "run" style only when both the flip and the close are valid and
            // the close is below the flip.
            bool through = IsValidPrice(st.Flip) && IsValidPrice(lastClose) && lastClose < st.Flip;
            SharpDX.Direct2D1.Brush stick = through ? pinSlipBrush : pinStickBrush;
            SharpDX.Direct2D1.Brush ink   = through ? pinTextBrush : textBrush;

            // Pins are short sticks starting 86 px from the right edge, so the label chips sit to
            // their left.
            float xStub = xR - 86f;             // short stick, off the last bars
            float top = ChartPanel.Y, bot = ChartPanel.Y + ChartPanel.H;
            float lastY = float.NaN;            // for chip stacking

            for (int i = 0; i < st.Pins.Length; i++)
            {
                double p = st.Pins[i];
                if (!IsValidPrice(p)) continue;
                float y = chartScale.GetYByValue(p);
                // Pins more than 4 px beyond the panel are skipped, so off-screen levels draw no
                // chip.
                if (y < top - 4 || y > bot + 4) continue;

                // Run style draws 5 px dashes every 9 px; bounce style draws one solid, slightly
                // thicker line.
                if (through)
                    for (float x = xStub; x < xR - 4; x += 9f)
                        RenderTarget.DrawLine(new Vector2(x, y), new Vector2(Math.Min(x + 5, xR - 4), y), stick, 1.15f);
                else
                    RenderTarget.DrawLine(new Vector2(xStub, y), new Vector2(xR - 4, y), stick, 1.35f);

                string lab = (through ? "POTENTIAL RUN " : "POTENTIAL BOUNCE ") + p.ToString("0.##", CultureInfo.InvariantCulture);
                using (var lay = new TextLayout(Globals.DirectWriteFactory, lab, tfLabel, 280f, 20f))
                {
                    float tw = lay.Metrics.Width + 10f, th = lay.Metrics.Height + 4f;
                    float cx = xStub - tw - 4f;
                    // Centres the chip vertically on the pin line.
                    float cy = y - th * 0.5f;
                    // Stacking compares only with the previous chip: with th 20 and a previous cy
                    // of 100, a new cy of 110 is 10 px away, under 22, so it moves to 122.
                    if (!float.IsNaN(lastY) && Math.Abs(cy - lastY) < th + 2) cy = lastY + (cy >= lastY ? th + 2 : -(th + 2));
                    lastY = cy;
                    RenderTarget.FillRectangle(new RectangleF(cx - 3, cy, tw + 6, th), pinChipBrush);
                    RenderTarget.DrawTextLayout(new Vector2(cx, cy + 2), lay, ink);
                }
            }
        }

        private void DrawUnlicensed()
        {
            // Sizes text at 13% of the smaller panel side, clamped to 36–84; an 800×400 panel
            // gives 52.
            if (RenderTarget == null || ChartPanel == null) return;
            float cx = ChartPanel.X + ChartPanel.W * 0.5f;
            float cy = ChartPanel.Y + ChartPanel.H * 0.46f;
            float fs = Math.Min(ChartPanel.W, ChartPanel.H) * 0.13f;
            if (fs < 36f) fs = 36f;
            if (fs > 84f) fs = 84f;
            // These resources are created per call and released at the end of the using block,
            // since this path is not tied to OnRenderTargetChanged.
            using (var shadow = new SolidColorBrush(RenderTarget, new Color4(0x06 / 255f, 0x0E / 255f, 0x16 / 255f, 0.42f)))
            using (var gold = new SolidColorBrush(RenderTarget, new Color4(0xF5 / 255f, 0xB7 / 255f, 0x00 / 255f, 0.88f)))
            using (var muted = new SolidColorBrush(RenderTarget, new Color4(0x80 / 255f, 0x9C / 255f, 0xB2 / 255f, 0.92f)))
            using (var drop = new SolidColorBrush(RenderTarget, new Color4(0x06 / 255f, 0x0E / 255f, 0x16 / 255f, 0.85f)))
            using (var hero = new TextFormat(Globals.DirectWriteFactory, "Consolas",
                    SharpDX.DirectWrite.FontWeight.Bold, SharpDX.DirectWrite.FontStyle.Normal, fs))
            using (var sub = new TextFormat(Globals.DirectWriteFactory, "Consolas",
                    SharpDX.DirectWrite.FontWeight.Bold, SharpDX.DirectWrite.FontStyle.Normal, Math.Max(14f, fs * 0.26f)))
            using (var t1 = new TextLayout(Globals.DirectWriteFactory, "License not active", hero, ChartPanel.W, fs * 2.2f))
            using (var t2 = new TextLayout(Globals.DirectWriteFactory, "Activate in Tools  >  Taldeto License Manager", sub, ChartPanel.W, fs))
            {
                // The backing box is the narrower of 86% of the panel width and 14 times the font
                // size.
                float bw = Math.Min(ChartPanel.W * 0.86f, fs * 14f);
                float bh = fs * 2.15f;
                RenderTarget.FillRectangle(new RectangleF(cx - bw * 0.5f, cy - fs * 0.85f, bw, bh), shadow);
                // Text is centred by its measured width; the dark copy is drawn offset first to
                // act as a drop shadow.
                float x1 = cx - t1.Metrics.Width * 0.5f;
                float y1 = cy - fs * 0.55f;
                RenderTarget.DrawTextLayout(new Vector2(x1 + 2f, y1 + 2f), t1, drop);
                RenderTarget.DrawTextLayout(new Vector2(x1, y1), t1, gold);
                float x2 = cx - t2.Metrics.Width * 0.5f;
                float y2 = cy + fs * 0.72f;
                RenderTarget.DrawTextLayout(new Vector2(x2 + 1.4f, y2 + 1.4f), t2, drop);
                RenderTarget.DrawTextLayout(new Vector2(x2, y2), t2, muted);
            }
        }

        // ---------------------------------------------------------------
        // Properties
        // ---------------------------------------------------------------
        [NinjaScriptProperty]
        [Display(Name = "Symbol override (blank = auto)", Order = 1, GroupName = "1. Feed")]
        public string SymbolOverride { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Snapshot mode", Order = 2, GroupName = "1. Feed")]
        public TaldetoZoneMode SnapshotMode { get; set; }

        /// <summary>
        /// Range limits the property editor; DataLoaded also floors the timer interval at 15
        /// seconds.
        /// </summary>
        [NinjaScriptProperty]
        [System.ComponentModel.DataAnnotations.Range(15, 600)]
        [Display(Name = "Refresh (seconds)", Order = 3, GroupName = "1. Feed")]
        public int RefreshSeconds { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Basis", Order = 4, GroupName = "1. Feed")]
        public TaldetoZoneBasis Basis { get; set; }

        /// <summary>
        /// CheckSpotCoherence converts this percentage to a fraction and floors it at 0.0025.
        /// </summary>
        [NinjaScriptProperty]
        [System.ComponentModel.DataAnnotations.Range(0.25, 10.0)]
        [Display(Name = "Spot coherence tolerance (%)", Order = 5, GroupName = "1. Feed")]
        public double SpotTolerancePct { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Draw zone", Order = 1, GroupName = "2. Look")]
        public bool ShowZone { get; set; }

        /// <summary>
        /// Pins are drawn only when ShowPins is set and the snapshot holds at least one pin.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Draw pins", Description = "Right-edge magnets outside the battle zone. Bounce vs run follows gamma. Not an entry.", Order = 2, GroupName = "2. Look")]
        public bool ShowPins { get; set; }

        // ---------------------------------------------------------------
        // Minimal JSON node
        // ---------------------------------------------------------------
        private sealed class JsonNode : IEnumerable<JsonNode>
        {
            /// <summary>
            /// Shared static serializer; DeserializeObject yields dictionaries for JSON objects and
            /// lists for arrays, which the Is* checks rely on.
            /// </summary>
            private static readonly System.Web.Script.Serialization.JavaScriptSerializer Ser =
                new System.Web.Script.Serialization.JavaScriptSerializer();

            private readonly object v;

            public JsonNode(object value) { v = value; }

            public static JsonNode Parse(string text) { return new JsonNode(Ser.DeserializeObject(text)); }

            public static string Serialize(object o) { return Ser.Serialize(o); }

            public bool IsNull   { get { return v == null; } }
            public bool IsObject { get { return v is IDictionary<string, object>; } }
            public bool IsArray  { get { return v is IList; } }

            /// <summary>
            /// A missing key or a non-object value returns a null node, so chained lookups such as
            /// payload["a"]["b"] do not throw on absent data.
            /// </summary>
            public JsonNode this[string key]
            {
                get
                {
                    var d = v as IDictionary<string, object>;
                    object o;
                    if (d != null && d.TryGetValue(key, out o)) return new JsonNode(o);
                    return new JsonNode(null);
                }
            }

            /// <summary>
            /// Out-of-range indexes and non-arrays also return a null node.
            /// </summary>
            public JsonNode this[int i]
            {
                get
                {
                    var l = v as IList;
                    if (l != null && i >= 0 && i < l.Count) return new JsonNode(l[i]);
                    return new JsonNode(null);
                }
            }

            public int Count
            {
                get
                {
                    var l = v as IList;
                    return l != null ? l.Count : 0;
                }
            }

            /// <summary>
            /// Returns null for non-objects so callers can chain fallbacks with the ?? operator.
            /// </summary>
            public JsonNode AsObj() { return IsObject ? this : null; }

            /// <summary>
            /// Enumerates array elements only; objects and scalars enumerate as empty.
            /// </summary>
            public IEnumerator<JsonNode> GetEnumerator()
            {
                var l = v as IList;
                if (l != null)
                    for (int i = 0; i < l.Count; i++) yield return new JsonNode(l[i]);
            }

            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

            /// <summary>
            /// Non-string values are converted with the invariant culture, so the number 5012.5
            /// becomes "5012.5".
            /// </summary>
            public string AsString()
            {
                if (v == null) return null;
                string s = v as string;
                return s ?? Convert.ToString(v, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// True only for an actual JSON boolean true; the string "true" or the number 1 gives
            /// false.
            /// </summary>
            public bool AsBool()
            {
                return v is bool && (bool)v;
            }

            /// <summary>
            /// Numbers, numeric strings and booleans (as 1 or 0) convert; anything unparseable
            /// returns NaN.
            /// </summary>
            public double AsDouble()
            {
                if (v == null) return double.NaN;
                if (v is bool) return (bool)v ? 1.0 : 0.0;
                try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
                catch
                {
                    double d;
                    if (double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any,
                            CultureInfo.InvariantCulture, out d))
                        return d;
                    return double.NaN;
                }
            }
        }

        private class ApiResult
        {
            public int    Status;
            public JsonNode Payload;
            /// <summary>
            /// Empty when a response arrived; otherwise "timeout" or the exception type name, which
            /// callers check before the status.
            /// </summary>
            public string Transport = "";
        }

        /// <summary>
        /// One snapshot per poll, written before Publish and only read afterwards.
        /// </summary>
        private class ZoneState
        {
            public bool     HasZone;
            public double   Low;
            public double   High;
            /// <summary>
            /// These defaults are what an early-returning poll publishes.
            /// </summary>
            public string   Status    = "Unavailable";
            public string   Error     = "";
            public string   Symbol    = "";
            /// <summary>
            /// NaN until a payload supplies a spot, which keeps CheckSpotCoherence returning 2.
            /// </summary>
            public double   Spot      = double.NaN;
            public double   Flip      = double.NaN;
            public double[] Pins      = new double[0];
            /// <summary>
            /// MinValue marks a snapshot with no success to fall back on.
            /// </summary>
            public DateTime LastOkUtc = DateTime.MinValue;
        }
    }
}
