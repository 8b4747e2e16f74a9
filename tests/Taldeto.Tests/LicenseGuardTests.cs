/*
 * Tests LicenseGuard.Check against tokens built here: base64url header, payload and RS256
 * signature, signed with a freshly generated RSA key instead of the Taldeto one. One test passes
 * malformed or foreign-signed tokens directly. The other points Globals.UserDataDir at a new temp
 * folder and checks the message for a missing licence. It then writes a token file, checks that
 * the stored token is read, and shows that an explicit token argument overrides the stored one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using NinjaTrader.Core;
using Taldeto.Licensing;
using Xunit;

namespace Taldeto.Tests
{
    public class LicenseGuardTests
    {
        private const string Header = "{\"alg\":\"RS256\",\"kid\":\"taldeto-1\",\"typ\":\"JWT\"}";
        private const string Payload = "{\"products\":[\"taldeto-zones\"],\"exp\":4102444800}";

        private static string B64(string json) { return B64(Encoding.UTF8.GetBytes(json)); }
        /// <summary>
        /// Produces unpadded base64url; for example, "ab+/cQ==" becomes "ab-_cQ".
        /// </summary>
        private static string B64(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        /// <summary>A well-formed token signed by a key of the test's own, not the Taldeto key.</summary>
        private static string SignedByOtherKey(string header)
        {
            // A new 2048-bit key is made on each call, so the signature can never verify against
            // the Taldeto key.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                string body = B64(header) + "." + B64(Payload);
                // Signs the ASCII text "header.payload" with SHA-256 and PKCS#1 v1.5 padding, the
                // RS256 scheme named in Header.
                byte[] sig = rsa.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return body + "." + B64(sig);
            }
        }

        [Fact]
        public void RefusesWhatIsNotAGenuineLicence()
        {
            Assert.Contains("malformed", LicenseGuard.Check("taldeto-zones", "not-a-token").Message);
            // "!!" is not base64url, and on the next line the header decodes to a JSON array, not
            // an object; both are refused as malformed.
            Assert.Contains("malformed", LicenseGuard.Check("taldeto-zones", "!!." + B64(Payload) + ".AA").Message);
            Assert.Contains("malformed", LicenseGuard.Check("taldeto-zones", B64("[1]") + "." + B64(Payload) + ".AA").Message);
            // The token is well formed and carries the expected header, so it gets as far as the
            // signature check and fails there.
            Assert.Contains("signature", LicenseGuard.Check("taldeto-zones", SignedByOtherKey(Header)).Message);
            // Tokens with a different alg or kid are refused as not signed with the Taldeto key.
            foreach (string header in new[] { "{\"alg\":\"HS256\",\"kid\":\"taldeto-1\"}", "{\"alg\":\"RS256\",\"kid\":\"other\"}" })
            {
                LicenseDecision d = LicenseGuard.Check("taldeto-zones", SignedByOtherKey(header));
                Assert.False(d.Allowed);
                Assert.Contains("not signed with the Taldeto key", d.Message);
            }
        }

        [Fact]
        public void ReadsTheStoredLicenceAndSeesOneStoredLater()
        {
            string dir = Path.Combine(Path.GetTempPath(), "taldeto-licence-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Globals.UserDataDir = dir;
            // Each stored-file check follows a wait of just over two seconds after the folder or
            // file changes, so the later check sees what was just set up.
            Thread.Sleep(2100);
            LicenseDecision none = LicenseGuard.Check("taldeto-zones");
            Assert.False(none.Allowed);
            Assert.Contains("Tools > Taldeto License Manager", none.Message);

            File.WriteAllText(Path.Combine(dir, LicenseGuard.FileName), SignedByOtherKey(Header));
            Thread.Sleep(2100);
            // With null as the token, Check reads the file written above from the UserDataDir
            // folder.
            LicenseDecision stored = LicenseGuard.Check("taldeto-zones", null);
            Assert.False(stored.Allowed);
            Assert.Contains("signature", stored.Message);
            // A token given as the second parameter is checked instead of the stored one.
            Assert.Contains("malformed", LicenseGuard.Check("taldeto-zones", "a.b").Message);
        }
    }
}
