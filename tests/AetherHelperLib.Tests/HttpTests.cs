using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Dropbox;
using Xunit;

namespace AetherHelperLib.Tests
{
    public class HttpTests : TempFolderTest
    {
        /// <summary>
        /// Turns a request into "METHOD path?query [body] token agent", so one string comparison
        /// checks the verb, URL, body, X-Token header and User-Agent together. Without an X-Token
        /// header the token slot is empty, which leaves two spaces between "]" and the agent.
        /// </summary>
        private static string Echo(HttpListenerContext c)
        {
            string body = new StreamReader(c.Request.InputStream).ReadToEnd();
            return c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery + " [" + body + "] " + c.Request.Headers["X-Token"] + " " + c.Request.UserAgent;
        }

        [Fact]
        public void GetAndPostSendTheRequestAndGiveTheReply()
        {
            // Collects every echo on the server side, because the asynchronous calls give back
            // only a status code and their requests can be seen nowhere else.
            BlockingCollection<string> seen = new BlockingCollection<string>();
            using (LoopbackServer server = new LoopbackServer(c =>
            {
                // Only the path /missing gets a 404, and the echo is still written as its body, so
                // each call shows whether it hands back the error body, an empty string or null.
                c.Response.StatusCode = c.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                string echo = Echo(c);
                seen.Add(echo);
                LoopbackServer.Reply(c, echo);
            }))
            {
                AetherHttpHelper http = new AetherHttpHelper();
                Dictionary<string, string> header = new Dictionary<string, string> { { "X-Token", "tok" } };
                // Starts with a space because Echo puts one before the user agent, so the expected
                // strings can append this right after the token slot, whether or not a token was
                // sent.
                string agent = " PocketCloud Desktop Windows, v2.8.37, " + Environment.OSVersion;

                // The synchronous calls are expected to return 0 on a 200 and -1 on a 404.
                Assert.Equal(0, http.HttpGetSynchronous(server.Url + "a"));
                Assert.Equal(-1, http.HttpGetSynchronous(server.Url + "missing"));
                Assert.Equal(0, http.HttpPostSynchronous(server.Url + "p", "m"));
                Assert.Equal("GET /a?x=1 [] " + agent, http.HttpGetResponseString(server.Url + "a?x=1"));
                // The three ways of reading a 404 differ: this overload is expected to give an
                // empty string, the overload with headers gives the echoed body, and
                // HttpPostResponseString gives null.
                Assert.Equal("", http.HttpGetResponseString(server.Url + "missing"));
                Assert.Equal("GET /h [] tok" + agent, http.HttpGetResponseString(server.Url + "h", header));
                Assert.Equal("GET /missing [] tok" + agent, http.HttpGetResponseString(server.Url + "missing", header));
                Assert.Equal("POST /p [k=v&n=1] " + agent, http.HttpPostResponseString(server.Url + "p", "k=v&n=1"));
                Assert.Equal("POST /p [{\"a\":1}] tok" + agent, http.HttpPostResponseString(server.Url + "p", "{\"a\":1}", header));
                // The dictionary overload is expected to form-encode its pairs in insertion order,
                // so { k: v, n: 1 } arrives as the body k=v&n=1.
                Assert.Equal("POST /p [k=v&n=1] tok" + agent, http.HttpPostResponseString(server.Url + "p", new Dictionary<string, string> { { "k", "v" }, { "n", "1" } }, header));
                Assert.Null(http.HttpPostResponseString(server.Url + "missing", "m"));
                // Empties the echoes left by the synchronous calls, so the three Takes below see
                // only the asynchronous requests.
                while (seen.TryTake(out string _)) { }
                // The asynchronous calls return 0 at once, even for the 404 path, because the
                // reply arrives later on another thread.
                Assert.Equal(0, http.HttpGetAsynchronous(server.Url + "async"));
                Assert.Equal(0, http.HttpGetAsynchronous(server.Url + "missing"));
                Assert.Equal(0, http.HttpPostAsynchronous(server.Url + "async", "later"));
                // Each Take waits for one echo. If a request never arrives, the token cancels
                // after 20 seconds and Take throws instead of hanging the test.
                string[] late = { seen.Take(new CancellationTokenSource(20000).Token), seen.Take(new CancellationTokenSource(20000).Token), seen.Take(new CancellationTokenSource(20000).Token) };
                // The requests may arrive in any order, so they are sorted ordinally before
                // comparing: "GET /async" sorts before "GET /missing", and both sort before "POST
                // /async".
                Assert.Equal(new[] { "GET /async [] " + agent, "GET /missing [] " + agent, "POST /async [later] " + agent }, late.OrderBy(t => t, StringComparer.Ordinal));
                // The 404 of the asynchronous GET ends on a pool thread; it must not end the process.
                Thread.Sleep(1000);
            }
        }

        [Fact]
        public void DownloadReportsProgressAndWritesTheFile()
        {
            // The fixed seed makes the payload the same on every run. The handler declares its
            // length as Content-Length, so the callback's total can be matched against it.
            byte[] payload = new byte[300000];
            new Random(1).NextBytes(payload);
            using (LoopbackServer server = new LoopbackServer(c =>
            {
                c.Response.ContentLength64 = payload.Length;
                c.Response.OutputStream.Write(payload, 0, payload.Length);
            }))
            {
                string file = PathOf("down.bin");
                List<long> progress = new List<long>();
                // Starts at 1, so the assertion fails unless a completion callback actually
                // reports 0.
                int error = 1;
                ManualResetEvent done = new ManualResetEvent(false);
                // The callback receives id, error, bytes so far, total and a completion flag. A
                // progress report counts only when it carries this transfer's id and the full
                // payload length as its total.
                new AetherHttpHelper().HttpGetFile("t1", server.Url + "f", file, (id, err, got, total, complete) =>
                {
                    if (complete) { error = err; done.Set(); }
                    else if (id == "t1" && total == payload.Length) progress.Add(got);
                });

                Assert.True(done.WaitOne(20000));
                Assert.Equal(0, error);
                Assert.NotEmpty(progress);
                Assert.Equal(payload, File.ReadAllBytes(file));
            }
        }

        [Fact]
        public void CancelledDownloadReportsFailureAndRemovesThePartialFile()
        {
            // Holds the handler open after the first 64 KiB, so the download is still running when
            // it is cancelled.
            ManualResetEvent release = new ManualResetEvent(false);
            using (LoopbackServer server = new LoopbackServer(c =>
            {
                // Declares 1000000 bytes but sends and flushes only 65536, so the client gets some
                // data and then waits for more.
                c.Response.ContentLength64 = 1000000;
                c.Response.OutputStream.Write(new byte[65536], 0, 65536);
                c.Response.OutputStream.Flush();
                // Keeps the connection open until the test has seen the cancellation complete. The
                // wait is bounded, so a failed test cannot keep the handler's pool thread forever.
                release.WaitOne(20000);
            }))
            {
                string file = PathOf("part.bin");
                AetherHttpHelper http = new AetherHttpHelper();
                // Starts at 0, so only a completion that reports -1 satisfies the assertion below.
                int error = 0;
                ManualResetEvent started = new ManualResetEvent(false), done = new ManualResetEvent(false);
                http.HttpGetFile("t2", server.Url + "f", file, (id, err, got, total, complete) =>
                {
                    if (complete) { error = err; done.Set(); }
                    else started.Set();
                });

                // The first progress report shows that bytes have reached the file before the
                // cancel is issued.
                Assert.True(started.WaitOne(20000));
                http.HttpCancelRequest("t2");
                Assert.True(done.WaitOne(20000));
                release.Set();
                // The partial file may still exist when the completion fires, so this polls up to
                // 50 times at 100 ms, five seconds in all, before checking that the file is gone.
                for (int i = 0; i < 50 && File.Exists(file); i++) Thread.Sleep(100);
                Assert.Equal(-1, error);
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void UploadSendsTheFile()
        {
            // Set on the pool thread that runs the handler, and read only after the completion
            // callback has fired.
            string received = null;
            using (LoopbackServer server = new LoopbackServer(c => { received = Echo(c); LoopbackServer.Reply(c, "ok"); }))
            {
                string file = Write("up.txt", "file body");
                int error = 1;
                ManualResetEvent done = new ManualResetEvent(false);
                new AetherHttpHelper().HttpPostFile("t3", server.Url + "up", file, (id, err, got, total, complete) =>
                {
                    if (complete) { error = err; done.Set(); }
                });

                Assert.True(done.WaitOne(20000));
                Assert.Equal(0, error);
                // The body is checked by substring: the test expects a multipart form carrying the
                // file name and the file's text, and does not compare the framing around them.
                Assert.StartsWith("POST /up [", received);
                Assert.Contains("filename=\"up.txt\"", received);
                Assert.Contains("file body", received);
            }
        }

        [Fact]
        public void DropboxChunksResumeAtTheOffsetTheServerGives()
        {
            byte[] content = new byte[300000];
            new Random(2).NextBytes(content);
            // Holds every accepted chunk body in order, so its length is the offset the handler
            // reports back, and at the end its bytes must equal the file.
            MemoryStream stored = new MemoryStream();
            using (LoopbackServer server = new LoopbackServer(c =>
            {
                // Anything other than a PUT with the bearer header gets a 401 with no body, which
                // the response's Close in LoopbackServer sends.
                if (c.Request.Headers["Authorization"] != "Bearer tok" || c.Request.HttpMethod != "PUT")
                {
                    c.Response.StatusCode = 401;
                    return;
                }
                c.Request.InputStream.CopyTo(stored);
                // The first chunk has no upload_id in its query, so an id is made from the stored
                // length: after 262144 bytes it is "up262144". Later chunks get back the id they
                // sent.
                string id = c.Request.QueryString["upload_id"] ?? "up" + stored.Length;
                LoopbackServer.Reply(c, "{\"expires\": \"Mon, 28 Sep 2015 06:22:46 +0000\", \"upload_id\": \"" + id + "\", \"offset\": " + stored.Length + "}");
            }))
            {
                string file = PathOf("big.bin");
                File.WriteAllBytes(file, content);
                DropboxApi api = new DropboxApi();
                api.Headers.Add("Authorization", "Bearer tok");
                List<int> sent = new List<int>();
                api.UploadProgressChanged += e => sent.Add(e.BytesSent);
                string uploadId = "";
                // Passed by ref together with uploadId; None means the upload is never cancelled.
                CancellationToken token = CancellationToken.None;

                // The first call starts at offset 0 with a chunk size of 262144, and the test
                // expects the server's offset back along with the upload id taken from the reply.
                int offset = api.UploadChunkedFile4Dropbox(server.Url + "chunked_upload", file, ref uploadId, ref token, 0, 262144);
                Assert.Equal(262144, offset);
                Assert.Equal("up262144", uploadId);
                // The id and offset go in the URL, and a chunk size of 0 is expected to send the
                // rest: 300000 - 262144 = 37856 bytes.
                offset = api.UploadChunkedFile4Dropbox(server.Url + "chunked_upload?upload_id=" + uploadId + "&offset=" + offset, file, ref uploadId, ref token, offset, 0);
                Assert.Equal(content.Length, offset);
                Assert.Equal("up262144", uploadId);
                // Progress is expected as running totals of file bytes sent: 131072 and 262144
                // during the first chunk, then 300000 after the second.
                Assert.Equal(new[] { 131072, 262144, 300000 }, sent);
                Assert.Equal(content, stored.ToArray());
            }
        }

        [Fact]
        public void ChunkReplyIsDecodedAndMalformedRepliesAreRefused()
        {
            UploadChunkedFileRsp rsp = new UploadChunkedFileRsp();
            // A reply is accepted only with all three of expires, upload_id and offset. A reply
            // missing expires, one with size in place of offset, and a non-JSON error page are
            // each refused.
            Assert.True(UploadChunkedFileRsp.Decode("{\"expires\": \"Mon, 28 Sep 2015 06:22:46 +0000\", \"upload_id\": \"abc\", \"offset\": 4194304}", ref rsp));
            Assert.Equal(new object[] { "Mon, 28 Sep 2015 06:22:46 +0000", "abc", 4194304 }, new object[] { rsp.expires, rsp.upload_id, rsp.offset });
            Assert.False(UploadChunkedFileRsp.Decode("{\"upload_id\": \"abc\", \"offset\": 1}", ref rsp));
            Assert.False(UploadChunkedFileRsp.Decode("{\"expires\": \"x\", \"upload_id\": \"abc\", \"size\": 1}", ref rsp));
            Assert.False(UploadChunkedFileRsp.Decode("<html>502 Bad Gateway</html>", ref rsp));
        }
    }
}
