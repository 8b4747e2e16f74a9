/*
 * Checks the Taldeto licence that the licence manager stores in the platform's user data folder, in
 * one file. A licence is a compact RS256 token (base64url header.payload.signature): its header names
 * LicenseKeys.Alg and LicenseKeys.Kid, its signature checks against LicenseKeys.PublicXml, and its
 * payload lists the products it covers ("products") and its expiry in Unix seconds ("exp"). Check
 * never throws and is cheap: the file is read again at most every two seconds, and the last token's
 * verification is kept, so a licence stored later is seen without a restart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Taldeto.Licensing
{
    /// <summary>
    /// Immutable result of a check: Check builds it with Allowed true only when the token is
    /// genuine, covers the product and has not expired, and Message carries the refusal reason or
    /// the expiry day.
    /// </summary>
    public sealed class LicenseDecision
    {
        public LicenseDecision(bool allowed, string message)
        {
            Allowed = allowed;
            Message = message;
        }

        public bool Allowed { get; private set; }
        public string Message { get; private set; }
    }

    public static class LicenseGuard
    {
        /// <summary>
        /// The licence manager's file in NinjaTrader.Core.Globals.UserDataDir.
        /// </summary>
        public const string FileName = "taldeto.license";

        private static readonly TimeSpan RereadAfter = TimeSpan.FromSeconds(2);
        /// <summary>
        /// One lock guards both the file cache and the verification cache, so concurrent Check
        /// calls never see a token paired with another token's claims.
        /// </summary>
        private static readonly object sync = new object();
        private static string storedToken;
        private static DateTime storedReadUtc = DateTime.MinValue;
        /// <summary>
        /// Single-entry cache: claims that carry an Error are kept too, so the same bad token is
        /// not verified again, while expiry is still compared on every Check.
        /// </summary>
        private static string checkedToken;
        private static Claims checkedClaims;

        private sealed class Claims
        {
            public string Error;
            public List<string> Products = new List<string>();
            public DateTime ExpiresUtc;
        }

        /// <summary>
        /// Allows the product when the stored licence (or the token given instead) is genuine,
        /// covers it and has not expired; otherwise refuses with the reason.
        /// </summary>
        public static LicenseDecision Check(string product, string token = null)
        {
            try
            {
                // A token passed in takes precedence over the stored one, and trimming drops a
                // trailing newline from the file, so the cache in Verify is keyed on the trimmed
                // text.
                string t = (token ?? StoredToken() ?? "").Trim();
                if (t.Length == 0)
                    return new LicenseDecision(false, "No Taldeto licence stored: activate in Tools > Taldeto License Manager.");
                Claims claims = Verify(t);
                if (claims.Error != null)
                    return new LicenseDecision(false, claims.Error);
                // Exact, case-sensitive match against the payload's list; a null product is always
                // refused, because Read never adds null entries.
                if (!claims.Products.Contains(product))
                    return new LicenseDecision(false, "The Taldeto licence does not cover " + product + ".");
                if (DateTime.UtcNow >= claims.ExpiresUtc)
                    return new LicenseDecision(false, "The Taldeto licence expired on " + claims.ExpiresUtc.ToString("yyyy-MM-dd HH:mm") + " UTC.");
                return new LicenseDecision(true, "Licensed until " + claims.ExpiresUtc.ToString("yyyy-MM-dd") + ".");
            }
            catch (Exception ex)
            {
                // Covers failures outside Read's own handling, such as reading the file, loading
                // the key or an expiry too large for DateTime.
                return new LicenseDecision(false, "The Taldeto licence could not be checked: " + ex.Message);
            }
        }

        private static string StoredToken()
        {
            lock (sync)
            {
                // storedReadUtc starts at DateTime.MinValue, so the first call always reads the
                // file; a missing file is cached as null for the same two seconds.
                if (DateTime.UtcNow - storedReadUtc < RereadAfter)
                    return storedToken;
                string path = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, FileName);
                storedToken = File.Exists(path) ? File.ReadAllText(path) : null;
                storedReadUtc = DateTime.UtcNow;
                return storedToken;
            }
        }

        private static Claims Verify(string token)
        {
            lock (sync)
            {
                if (token != checkedToken)
                {
                    // If Read throws, checkedToken keeps its old value, so the same token is tried
                    // again on the next call.
                    checkedClaims = Read(token);
                    checkedToken = token;
                }
                return checkedClaims;
            }
        }

        private static Claims Read(string token)
        {
            // Exactly three segments are required; an empty segment still counts and fails later,
            // when it is decoded or checked.
            string[] parts = token.Split('.');
            if (parts.Length != 3)
                return new Claims { Error = "The Taldeto licence is malformed." };
            var json = new JavaScriptSerializer();
            IDictionary<string, object> header, payload;
            byte[] signature;
            try
            {
                // Invalid base64 throws and is caught below; JSON that is not an object becomes
                // null through the as cast and is refused after the try.
                header = json.DeserializeObject(Encoding.UTF8.GetString(Base64Url(parts[0]))) as IDictionary<string, object>;
                payload = json.DeserializeObject(Encoding.UTF8.GetString(Base64Url(parts[1]))) as IDictionary<string, object>;
                signature = Base64Url(parts[2]);
            }
            catch (Exception)
            {
                return new Claims { Error = "The Taldeto licence is malformed." };
            }
            if (header == null || payload == null)
                return new Claims { Error = "The Taldeto licence is malformed." };
            // The alg and kid tests are ordinal and case-sensitive; the header still counts as
            // signed, since its text is part of the signed input.
            if (!LicenseKeys.Alg.Equals(Text(header, "alg")) || !LicenseKeys.Kid.Equals(Text(header, "kid")))
                return new Claims { Error = "The Taldeto licence is not signed with the Taldeto key (" + Text(header, "alg") + ", " + Text(header, "kid") + ")." };
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(LicenseKeys.PublicXml);
                // The signature covers the original base64url text of header and payload, not the
                // decoded JSON, so both are hashed exactly as received.
                byte[] signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                if (!rsa.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return new Claims { Error = "The Taldeto licence's signature is not valid." };
            }
            object exp, products;
            var claims = new Claims();
            // JavaScriptSerializer returns int, long or decimal for JSON numbers, so a string,
            // missing or null exp is refused; this runs only after the signature has passed.
            if (!payload.TryGetValue("exp", out exp) || !(exp is int || exp is long || exp is decimal))
                return new Claims { Error = "The Taldeto licence has no expiry." };
            claims.ExpiresUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Convert.ToDouble(exp));
            // A string is itself IEnumerable, hence excluded; a missing or non-list products value
            // leaves the list empty, so every product is refused, and entries that are not strings
            // are skipped.
            if (payload.TryGetValue("products", out products) && products is IEnumerable && !(products is string))
                foreach (object p in (IEnumerable)products)
                    if (p is string) claims.Products.Add((string)p);
            return claims;
        }

        private static string Text(IDictionary<string, object> map, string key)
        {
            object v;
            return map.TryGetValue(key, out v) ? v as string : null;
        }

        private static byte[] Base64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores padding to a multiple of four, e.g. length 6 gives (4 - 2) % 4 = 2 '=' and
            // length 8 gives 0; a length of 1 mod 4 stays invalid and throws.
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
    }
}
