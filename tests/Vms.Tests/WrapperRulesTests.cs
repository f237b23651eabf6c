/*
 * Tests rules of the HttpApiNetWrapper helpers. These cover the Digest answer to a 401 challenge,
 * parsing of host and port text, reuse of HTTP clients per credentials, case-insensitive
 * comparison and the native library search path. Each test calls one static helper and checks its
 * result directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using HttpApiNetWrapper;
using HttpApiNetWrapper.Functional;
using Xunit;

namespace Vms.Tests
{
    public class WrapperRulesTests
    {
        /// <summary>
        /// Lowercase hex MD5 of the ASCII bytes, the form Digest uses for its hashes.
        /// </summary>
        static string Md5(string s) => string.Concat(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(s)).Select(b => b.ToString("x2")));

        [Fact]
        public void DigestAnswerToA401FollowsRfc2617()
        {
            var challenge = "WWW-Authenticate: Digest realm=\"CMSSystem\", nonce=\"abc\", qop=\"auth\", opaque=\"xyz\"";
            var header = Extensions.ComputeDigestHeader(new Uri("http://h:8080/v2/live/1/mainStream?x=1"), "admin", "pw", challenge, "GET");

            // Splits the header into name and value pairs, with or without quotes.
            var fields = Regex.Matches(header, "(\\w+)=\"?([^\",]*)\"?").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            Assert.StartsWith("Digest ", header);
            Assert.Equal("/v2/live/1/mainStream?x=1", fields["uri"]);
            // The first answer to a nonce uses the count 00000001.
            Assert.Equal("00000001", fields["nc"]);
            Assert.Equal("xyz", fields["opaque"]);
            // With qop auth, response = MD5(HA1:nonce:nc:cnonce:qop:HA2), where HA1 =
            // MD5(user:realm:password) and HA2 = MD5(method:uri). The uri includes the query. The
            // cnonce is read back from the header because the helper chooses it.
            var expected = Md5($"{Md5("admin:CMSSystem:pw")}:abc:00000001:{fields["cnonce"]}:auth:{Md5("GET:/v2/live/1/mainStream?x=1")}");
            Assert.Equal(expected, fields["response"]);
        }

        [Fact]
        public void DigestAnswerNeedsEveryQuotedChallengeField()
        {
            // qop is unquoted here, and the helper must reject the challenge with
            // ApplicationException.
            Assert.Throws<ApplicationException>(() => Extensions.ComputeDigestHeader(new Uri("http://h/"), "u", "p", "Digest realm=\"r\", nonce=\"n\", qop=auth", "GET"));
        }

        [Fact]
        public void LocationParseTakesHostPortAndSchemeDefaults()
        {
            // Host and port are split at the colon.
            var plain = HttpApiLocation.Parse("10.1.2.3:9000");
            Assert.Equal("10.1.2.3", plain.Host);
            Assert.Equal(9000, plain.Port);
            Assert.Equal("http://10.1.2.3:9000", plain.ActualLocation);

            // The secure form takes the default HttpsPort and the https scheme.
            var secure = HttpApiLocation.Parse("cams", true);
            Assert.Equal("cams", secure.Host);
            Assert.Equal(8083, secure.HttpsPort);
            Assert.Equal("https://cams:8083", secure.ActualLocation);

            Assert.Equal(8080, HttpApiLocation.Parse("cams").Port);
            // An empty host becomes localhost.
            var portOnly = HttpApiLocation.Parse(":81");
            Assert.Equal("localhost", portOnly.Host);
            Assert.Equal(81, portOnly.Port);
            // A port that isn't a number throws FormatException.
            Assert.Throws<FormatException>(() => HttpApiLocation.Parse("cams:web"));
        }

        [Fact]
        public void ClientsAreKeptPerUserAndPassword()
        {
            HttpApiLocation Location(string user, string password) => new HttpApiLocation { Host = "clients.test", User = user, Password = password };
            // Clients are kept per user and password. "ab" with "c" and "a" with "bc" join to the
            // same text, so the pair must be kept apart some other way.
            Assert.Same(Helpers.CreateHttpClientForServer(Location("ab", "c")), Helpers.CreateHttpClientForServer(Location("ab", "c")));
            Assert.NotSame(Helpers.CreateHttpClientForServer(Location("ab", "c")), Helpers.CreateHttpClientForServer(Location("a", "bc")));
        }

        [Fact]
        public void CompareNoCaseComparesTheWholeText()
        {
            Assert.True(Helpers.CompareNoCase("abc", "ABC"));
            // A matching prefix isn't enough; the whole text must match.
            Assert.False(Helpers.CompareNoCase("abc", "ABCDEF"));
            Assert.False(Helpers.CompareNoCase("", "a"));
        }

        [Fact]
        public void SearchPathNamesTheFolderFoundFromTheWorkingDirectory()
        {
            var work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The folder name follows the process bitness: x64 for 8-byte pointers, x86 otherwise.
            var found = Path.Combine(work, @".\lib\FFmpeg\bin\" + (IntPtr.Size == 8 ? "x64" : "x86"));
            Directory.CreateDirectory(found);
            var directory = Environment.CurrentDirectory;
            var path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                // Configure searches from the current directory, so the test moves into its
                // temporary folder.
                Environment.CurrentDirectory = work;
                DefaultSearchPath.Configure();
                // The folder found must come first in PATH, followed by the separator.
                Assert.StartsWith(found + ";", Environment.GetEnvironmentVariable("PATH"));
            }
            finally
            {
                // The working directory and PATH are process-wide, so both are put back for other
                // tests and the folder is removed.
                Environment.CurrentDirectory = directory;
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(work, true);
            }
        }
    }
}
