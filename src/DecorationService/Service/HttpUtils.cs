/*
 * HTTP helpers for a text GET, a multipart file upload and a file download, each on its own
 * HttpClient with a ten-minute timeout. Each wraps its request in a Polly policy that waits 3 s
 * and retries up to 3 times on any exception, so a call makes at most four attempts. A non-200
 * status only triggers a retry in the upload, which throws on it. The GET and the download log a
 * non-200 status and stop.
 */
using Polly;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using CalneVio.Utils.Common;

namespace CalneVio.DecorationService.Service
{
    public static class HttpUtils
    {

        /// <summary>
        /// Returns the body of a 200 response, or an empty string when the server answers with
        /// another status; an exception still thrown after the last retry reaches the caller.
        /// </summary>
        public static async Task<string> ExcuteGetAsync(string getUrl)
        {
            string result = "";

            using (HttpClient hc = new HttpClient())
            {
                SetTimeOut(hc);

                await Policy
                    .Handle<Exception>()
                    // 3次重试
                    .WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(3))
                    .ExecuteAsync(async () =>
                    {
                        Debugger.Log("请求" + getUrl);
                        using (HttpResponseMessage response = await hc.GetAsync(getUrl))
                        {
                            // Returning here ends the attempt without an exception, so Polly does
                            // not retry and result keeps its empty value.
                            if (response.StatusCode != HttpStatusCode.OK)
                            {
                                Debugger.Log("请求" + getUrl + "失败: Return StatusCode " + response.StatusCode.ToString());
                                return;
                            }
                            result = await response.Content.ReadAsStringAsync();
                        }
                    });
            }
            return result;
        }

        /// <summary>
        /// Adds the file under the part name "file" to the caller's formDataContentWithoutFile and
        /// posts it, returning the 200 response body; after every retry fails, the outer catch
        /// swallows the error and the empty string is returned.
        /// </summary>
        public static async Task<string> ExecuteUploadAsync(string postUrl, string filePath, MultipartFormDataContent formDataContentWithoutFile)
        {
            string result = "";

            using (HttpClient hc = new HttpClient())
            {
                SetTimeOut(hc);

                var start = DateTime.Now.Ticks;
                try
                {
                    // The "file" part is added once, over a stream that stays open for every
                    // attempt; StreamContent rewinds it before each send.
                    using (FileStream fs = new FileStream(filePath, FileMode.Open))
                    {
                        formDataContentWithoutFile.Add(new StreamContent(fs), "file", Path.GetFileName(filePath));
                        await Policy
                            .Handle<Exception>()
                            // 3次重试，重试间隔3s
                            .WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(3))
                            .ExecuteAsync(async () =>
                            {
                                Debugger.Log("开始请求" + postUrl);

                                using (HttpResponseMessage response = await hc.PostAsync(postUrl, formDataContentWithoutFile))
                                {
                                    if (response.StatusCode != HttpStatusCode.OK)
                                    {
                                        var msg = $"上传文件{filePath}失败: Return StatusCode {response.StatusCode}, Response:{await response.Content.ReadAsStringAsync()}";
                                        Debugger.Log(msg);
                                        // Throwing turns a bad status into a retry; the exception
                                        // from the last attempt is caught below.
                                        throw new Exception(msg);
                                    }
                                    result = await response.Content.ReadAsStringAsync();
                                }
                            });
                    }
                }
                catch
                {

                }
                // Ticks are 100 ns, so dividing by TicksPerMillisecond gives milliseconds:
                // 25,000,000 ticks becomes 2500 ms. The time covers every attempt and the 3 s
                // waits between them.
                var end = DateTime.Now.Ticks;

                Debugger.Log($"上传耗时：{(end - start) / TimeSpan.TicksPerMillisecond}ms");
            }
            return result;
        }

        /// <summary>
        /// Returns false only when a response has a non-200 status; exceptions that outlast the
        /// retries propagate to the caller.
        /// </summary>
        public static async Task<bool> DownloadFileFromServer(string url, string localPath)
        {
            // 下载文件
            bool result = true;

            using (HttpClient hc = new HttpClient())
            {
                SetTimeOut(hc);

                await Policy
                    .Handle<Exception>()
                    // 3次重试，重试间隔3s
                    .WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(3))
                    .ExecuteAsync(async () =>
                    {
                        Debugger.Log("请求" + url);

                        using (HttpResponseMessage response = await hc.GetAsync(url))
                        {
                            if (response.StatusCode != HttpStatusCode.OK)
                            {
                                Debugger.Log("请求" + url + "失败: Return StatusCode " + response.StatusCode.ToString());
                                result = false;
                                return;
                            }

                            using (Stream streamToReadFrom = await response.Content.ReadAsStreamAsync())
                            {
                                // FileMode.Create truncates, so an attempt retried after a partial
                                // copy rewrites the file from the start.
                                using (Stream streamToWriteTo = new FileStream(localPath, FileMode.Create))
                                {
                                    // Copies synchronously in 1 KB chunks until Read returns 0 at
                                    // the end of the body.
                                    byte[] buffer = new byte[1024];
                                    int len = streamToReadFrom.Read(buffer, 0, buffer.Length);
                                    while (len > 0)
                                    {
                                        streamToWriteTo.Write(buffer, 0, len);
                                        len = streamToReadFrom.Read(buffer, 0, buffer.Length);
                                    }
                                }
                            }

                            Debugger.Log("请求" + url + "完成, 文件下载完成");
                        }
                    });
            }

            return result;
        }

        /// <summary>
        /// Each method builds a new HttpClient, so the ten-minute limit is set on every one; a
        /// timeout surfaces as an exception and is retried by the policy.
        /// </summary>
        private static void SetTimeOut(HttpClient httpClient)
        {
            httpClient.Timeout = TimeSpan.FromMinutes(10);
        }
    }
}
