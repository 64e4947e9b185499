/*
 * Runs HttpUtils against a local HttpListener on a free port, which each test scripts through
 * Serve with the statuses and bodies it should answer. The listener starts in the constructor and
 * closes in Dispose, so every test gets a fresh one. Request bodies are kept in a queue so that
 * the tests can check what each attempt sent.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CalneVio.DecorationService.Service;

namespace CalneVio.Tests
{
    public class HttpUtilsTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentQueue<string> requestBodies = new ConcurrentQueue<string>();
        private readonly string url;

        public HttpUtilsTests()
        {
            // Binding port 0 lets the system pick a free port; the probe is stopped at once so the
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        // Answers one request for each answer given, in order.
        private void Serve(params (int Status, string Body)[] answers)
        {
            // The answers run on a background task so that the test can await the client call
            // while the listener replies.
            Task.Run(async () =>
            {
                foreach (var answer in answers)
                {
                    var context = await listener.GetContextAsync();
                    // Each request body is recorded before the answer is written, so a retried
                    // request is kept as well.
                    requestBodies.Enqueue(new StreamReader(context.Request.InputStream).ReadToEnd());
                    context.Response.StatusCode = answer.Status;
                    byte[] body = Encoding.UTF8.GetBytes(answer.Body);
                    context.Response.OutputStream.Write(body);
                    context.Response.Close();
                }
            });
        }

        [Fact]
        public async Task Get()
        {
            Serve((200, "hello"), (404, "missing"));
            Assert.Equal("hello", await HttpUtils.ExcuteGetAsync(url));
            // A 404 answer is expected to give an empty string, not an error.
            Assert.Equal("", await HttpUtils.ExcuteGetAsync(url));
        }

        [Fact]
        public async Task GetRetriesAFailedAttempt()
        {
            // The first attempt finds no server; the second, 3 s later, finds one.
            listener.Stop();
            Task<string> get = HttpUtils.ExcuteGetAsync(url);
            // The listener comes back after about 1 s, before the retry, so only the second
            // attempt reaches it.
            await Task.Delay(1000);
            listener.Start();
            Serve((200, "second"));
            Assert.Equal("second", await get);
        }

        [Fact]
        public async Task UploadRetriesWithTheFile()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "report.txt");
            File.WriteAllText(file, "file content");
            // The 500 forces one retry; since both recorded bodies must hold the file part and the
            // form field, the retry has to send the whole file again, not an already read stream.
            Serve((500, "busy"), (200, "stored"));
            var form = new MultipartFormDataContent { { new StringContent("v1"), "field" } };

            Assert.Equal("stored", await HttpUtils.ExecuteUploadAsync(url, file, form));
            Assert.Equal(2, requestBodies.Count);
            Assert.All(requestBodies, body =>
            {
                Assert.Contains("name=file; filename=report.txt", body);
                Assert.Contains("file content", body);
                Assert.Contains("v1", body);
            });
        }

        [Fact]
        public async Task DownloadFile()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "d.txt");
            Serve((200, "downloaded"), (404, "missing"));
            Assert.True(await HttpUtils.DownloadFileFromServer(url, path));
            Assert.Equal("downloaded", File.ReadAllText(path));
            // The second request gets a 404, which is expected to give false.
            Assert.False(await HttpUtils.DownloadFileFromServer(url, path));
        }
    }
}
