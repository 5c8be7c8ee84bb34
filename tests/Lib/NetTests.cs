/*
 * Exercises Cobalt.Net.WebRequest and OtaUpdater over real HTTP on the loopback address. A small
 * HttpListener server on a background thread answers mapped paths with fixed bytes, echoes method,
 * path and body for any other path, and counts each answered request. Run starts a request and
 * blocks until its Complete event fires. The OTA test instead polls the file system, since the
 * updater gives no completion signal. Patch builds signed patch files in memory with real RSA
 * keys, so the updater can be fed both good and tampered input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Cobalt.Data;
using Xunit;
using CobaltRequest = Cobalt.Net.WebRequest;

namespace PopBugs.Tests
{
    /// <summary>Cobalt.Net.WebRequest and OtaUpdater against an HTTP server of the test's own on 127.0.0.1.</summary>
    public class NetTests
    {
        /// <summary>Serves the bytes mapped to a path; any other path gets "METHOD path body" back.</summary>
        sealed class Server : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// Maps a path to its response bytes. It is locked on both sides because the test
            /// thread fills it while the serving thread reads it.
            /// </summary>
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public readonly string Url;
            /// <summary>
            /// Counts answered requests. It is raised with Interlocked after each response closes,
            /// and the OTA test waits on it.
            /// </summary>
            public int Served;

            public Server()
            {
                // A free loopback port picked at construction gives each server its own prefix.
                Url = "http://127.0.0.1:" + FreePort() + "/";
                listener.Prefixes.Add(Url);
                listener.Start();
                // A background thread, so a GetContext call that blocks forever cannot keep the
                // test process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Handles one request at a time until the listener is closed.
            /// </summary>
            void Serve()
            {
                try
                {
                    for (;;)
                    {
                        var c = listener.GetContext();
                        // The whole request body is read first so the echo can include it.
                        string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                        byte[] data;
                        lock (Files)
                            if (!Files.TryGetValue(c.Request.Url.AbsolutePath, out data))
                                data = Encoding.UTF8.GetBytes(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " " + body);
                        c.Response.OutputStream.Write(data, 0, data.Length);
                        c.Response.Close();
                        // The count rises only after Close has sent the response.
                        Interlocked.Increment(ref Served);
                    }
                }
                catch (Exception) { }
            }

            public void Dispose() { listener.Close(); }
        }

        /// <summary>
        /// Binds port 0 so the OS assigns a free port, reads that port back and releases it. Tests
        /// use the result both for their server and as a port nothing listens on.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Polls done every 20 ms. Returns true as soon as done holds, or false once the deadline
        /// passes.
        /// </summary>
        static bool WaitFor(Func<bool> done, int ms = 10000)
        {
            for (var end = DateTime.UtcNow.AddMilliseconds(ms); !done(); Thread.Sleep(20))
                if (DateTime.UtcNow > end)
                    return false;
            return true;
        }

        /// <summary>
        /// The response handler; whatever it returns is what GetResult later gives, here the
        /// response body as text.
        /// </summary>
        static object ReadText(CobaltRequest rq, WebResponse resp)
        {
            return new StreamReader(resp.GetResponseStream()).ReadToEnd();
        }

        /// <summary>
        /// Subscribes to Complete before Start so a fast completion cannot be missed. Then waits up
        /// to 10 seconds and requires IsComplete.
        /// </summary>
        static CobaltRequest Run(CobaltRequest rq)
        {
            var done = new ManualResetEventSlim();
            rq.Complete += (o, e) => done.Set();
            rq.Start();
            Assert.True(done.Wait(10000) && rq.IsComplete);
            return rq;
        }

        [Fact]
        public void GetPutAndPostReachTheServerAndTheHandlersResultComesBack()
        {
            using (var s = new Server())
            {
                var get = Run(CobaltRequest.CreateGetRequest(new Uri(s.Url + "g"), ReadText));
                var put = Run(CobaltRequest.CreatePutRequest(new Uri(s.Url + "p"), new MemoryStream(Encoding.UTF8.GetBytes("put body")), ReadText));
                var body = new MemoryStream(Encoding.UTF8.GetBytes("xxpost body"));
                body.Position = 2; // the body is read from the stream's position
                var post = Run(CobaltRequest.CreatePostRequest(new Uri(s.Url + "q"), body, ReadText));
                // An empty GET body leaves a trailing space in the echo.
                Assert.Equal("GET /g ", get.GetResult());
                Assert.Equal("PUT /p put body", put.GetResult());
                Assert.Equal("POST /q post body", post.GetResult());
                Assert.True(post.IsSuccessfullyComplete);
            }
        }

        sealed class GetWithBody : CobaltRequest
        {
            /// <summary>
            /// Calls the base constructor directly to pair GET with a one-byte body.
            /// </summary>
            public GetWithBody(Uri uri) : base(uri, "GET", new MemoryStream(new byte[] { 1 }), ReadText) { }
        }

        [Fact]
        public void ABodyOnAGetCompletesWithAnError()
        {
            // Nothing listens on this port, yet the error is ProtocolViolationException rather
            // than the WebException the refused request gets.
            var rq = Run(new GetWithBody(new Uri("http://127.0.0.1:" + FreePort() + "/")));
            Assert.IsType<ProtocolViolationException>(rq.GetError());
        }

        [Fact]
        public void ARefusedConnectionAndASilentServerCompleteWithAnError()
        {
            // A port just released and left unused, so the connection is refused.
            var refused = Run(CobaltRequest.CreateGetRequest(new Uri("http://127.0.0.1:" + FreePort() + "/"), ReadText));
            Assert.False(refused.IsSuccessfullyComplete);
            Assert.False(refused.IsTimedOut);
            Assert.IsType<WebException>(refused.GetError());
            // A refused request is an error but not a timeout, and GetResult throws instead of
            // returning a value.
            Assert.ThrowsAny<Exception>(() => refused.GetResult());

            // A server that accepts the connection but never answers: the receive timeout ends the request.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                var rq = CobaltRequest.CreateGetRequest(new Uri("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/"), ReadText);
                // The listener queues the connection but never accepts it or answers, so only this
                // 300 ms receive timeout can end the request.
                rq.ReceiveTimeout = TimeSpan.FromMilliseconds(300);
                Run(rq);
                Assert.True(rq.IsTimedOut);
                Assert.IsType<TimeoutException>(rq.GetError());
            }
            finally
            {
                silent.Stop();
            }
        }

        /// <summary>A patch (§5.11, compression 0) holding the given files, then its signature block (§5.12).</summary>
        static byte[] Patch(RSA key, int special, params string[] files)
        {
            // files alternates path and content. The header counts the first special pairs apart
            // from the rest, so the two counts add up to the number of pairs.
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Magic at offset 0, version at 4, then 20 zeroed hash bytes at 8.
            w.Write(0x43415243); w.Write(1); w.Write(new byte[20]);
            // From offset 28: a zero int, the two counts at 32 and 36, then two zero longs at 40
            // and 48. Entries start at 56.
            w.Write(0); w.Write(special); w.Write(files.Length / 2 - special); w.Write(0L); w.Write(0L);
            for (int i = 0; i < files.Length; i += 2)
            {
                byte[] path = Encoding.UTF8.GetBytes(files[i]), data = Encoding.UTF8.GetBytes(files[i + 1]);
                // Each entry is data length, path length, path bytes, data bytes. For a.txt and
                // alpha that is 4 + 4 + 5 + 5 = 18 bytes, at offsets 56 to 73.
                w.Write(data.Length); w.Write(path.Length); w.Write(path); w.Write(data);
            }
            long hashEnd = ms.Length;
            // The long at offset 40 becomes the end of the hashed region.
            ms.Position = 40; w.Write(hashEnd);
            byte[] bytes = ms.ToArray();
            // SHA-1 covers offset 28 up to hashEnd, so the hash field itself is never hashed.
            byte[] hash = SHA1.HashData(new ReadOnlySpan<byte>(bytes, 28, (int)hashEnd - 28));
            Array.Copy(hash, 0, bytes, 8, 20);
            // Writing the hash into the stream at offset 8 is what puts it in the returned bytes.
            ms.Position = 8; w.Write(hash);
            ms.Position = hashEnd;
            var p = key.ExportParameters(false);
            // The signature block follows hashEnd: magic, version, modulus and exponent sizes in
            // bits, modulus length in bytes, then modulus, exponent and an RSA PKCS#1 v1.5
            // signature over the SHA-1 hash.
            w.Write(0x43534947); w.Write(1); w.Write(p.Modulus.Length * 8); w.Write(p.Exponent.Length * 8); w.Write(p.Modulus.Length);
            w.Write(p.Modulus); w.Write(p.Exponent); w.Write(key.SignHash(hash, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            return ms.ToArray();
        }

        [Fact]
        public void OtaUpdaterUnpacksOnlyAPatchWithAValidHashSignedByItsKey()
        {
            string root = Path.Combine(Path.GetTempPath(), "ota-" + Guid.NewGuid().ToString("N"));
            using (var key = RSA.Create(1024))
            using (var other = RSA.Create(1024))
            using (var s = new Server())
            {
                // The public key file as §5.13 lays it out, loaded the way a caller loads it.
                var kp = key.ExportParameters(false);
                var kf = new MemoryStream();
                var kw = new BinaryWriter(kf);
                // The key file holds magic, version, modulus and exponent sizes in bits, then
                // modulus and exponent bytes. Unlike the signature block, it has no separate byte
                // length.
                kw.Write(0x434B4559); kw.Write(1); kw.Write(kp.Modulus.Length * 8); kw.Write(kp.Exponent.Length * 8); kw.Write(kp.Modulus); kw.Write(kp.Exponent);
                Directory.CreateDirectory(root);
                File.WriteAllBytes(Path.Combine(root, "key"), kf.ToArray());
                var signingKey = SigningKey.Load(Path.Combine(root, "key"));

                // Two pairs, one in each count.
                byte[] good = Patch(key, 1, "a.txt", "alpha", "sub/b.txt", "beta");
                byte[] badHash = (byte[])good.Clone();
                // Offset 70 lies inside alpha (path at 64 to 68, data at 69 to 73). The hashed
                // content changes while the stored hash and signature stay the same.
                badHash[70] ^= 1;
                byte[] badSig = (byte[])good.Clone();
                // The last byte belongs to the signature, so the hash still matches but the
                // signature check fails.
                badSig[badSig.Length - 1] ^= 1;
                lock (s.Files)
                {
                    s.Files["/good"] = good;
                    s.Files["/badhash"] = badHash;
                    s.Files["/badsig"] = badSig;
                    // Signed by a different key from the one the updaters are given.
                    s.Files["/otherkey"] = Patch(other, 1, "a.txt", "alpha");
                    s.Files["/again"] = Patch(key, 0, "c.txt", "gamma");
                    // The good patch again, fetched by an updater with no signing key, which must
                    // not unpack it either.
                    s.Files["/nokey"] = good;
                }

                var dirs = new List<string>();
                // Makes a folder for each case, starts an updater that downloads into it, and
                // records the folder for the checks below.
                string Update(string name, SigningKey k)
                {
                    string dir = Path.Combine(root, name);
                    Directory.CreateDirectory(dir);
                    new OtaUpdater(new Uri(s.Url + name), dir) { PackSigningKey = k }.Start();
                    dirs.Add(dir);
                    return dir;
                }
                string ok = Update("good", signingKey);
                Update("badhash", signingKey);
                Update("badsig", signingKey);
                Update("otherkey", signingKey);
                Update("nokey", null);

                string a = Path.Combine(ok, "unpack", "a.txt"), b = Path.Combine(ok, "unpack", "sub", "b.txt");
                // No completion signal: done once all five are served, the good one unpacked and every up.p deleted.
                Func<bool> idle = () => dirs.TrueForAll(d => !File.Exists(Path.Combine(d, "up.p")));
                // Requires all five downloads served, the good patch's second file written, and
                // every up.p removed.
                Assert.True(WaitFor(() => s.Served == 5 && File.Exists(b) && idle()));
                // A pause and a second idle check, so a download file that appears after the first
                // check is also seen removed.
                Thread.Sleep(300);
                Assert.True(WaitFor(idle));
                Assert.Equal("alpha", File.ReadAllText(a));
                Assert.Equal("beta", File.ReadAllText(b));
                // Entries 1 to 4 are badhash, badsig, otherkey and nokey; none of them gets an
                // unpack folder.
                foreach (var d in dirs.GetRange(1, 4))
                    Assert.False(Directory.Exists(Path.Combine(d, "unpack")), d);

                // A second update replaces the whole earlier unpack.
                new OtaUpdater(new Uri(s.Url + "again"), ok) { PackSigningKey = signingKey }.Start();
                // Success means c.txt is present, a.txt from the earlier unpack is gone, and the
                // download file has been cleaned up.
                Assert.True(WaitFor(() => File.Exists(Path.Combine(ok, "unpack", "c.txt")) && !File.Exists(a) && !File.Exists(Path.Combine(ok, "up.p"))));
            }
            // Runs after the server is disposed and removes the key, downloads and unpacks
            // together.
            Directory.Delete(root, true);
        }
    }
}
