/*
 * Moves files between local disk and an Aliyun OSS bucket. The folder upload collects and filters
 * local paths, then starts one thread-pool upload per file together; the folder download lists
 * keys under a prefix and runs one download per object the same way. Both merge per-file progress
 * into an overall fraction, throttled to one report per 500 ms. When any file fails, both repeat
 * the whole batch by calling themselves with a smaller retryCount. Download targets are checked to
 * stay inside the chosen root folder.
 */
using Aliyun.OSS;
using Aliyun.OSS.Common;
using Aliyun.OSS.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CalneVio.Utils.Common;

namespace CalneVio.Utils.Oss
{
    public class OssUtils
    {
        /// <summary>
        /// Default retryCount for both batch methods; with 2, a failing batch runs twice in total.
        /// </summary>
        const int OSS_RETRY_COUNT = 2; //oss整体上传retry次数

        /// <summary>
        /// Progress is TransferredBytes / TotalBytes in 0..1; a zero-length file counts as
        /// complete.
        /// </summary>
        public static async Task<bool> UploadFileAsync(OssClient client, string bucket, string filePath, string key, Action<float> onProgress = null)
        {
            // The OSS calls here block, so the work runs on the thread pool; failures are logged
            // and reported as false rather than thrown.
            return await Task.Run(() =>
            {
                if (!File.Exists(filePath))
                {
                    Debugger.LogError("File path not exist: " + filePath);
                    return false;
                }

                try
                {
                    using (var fs = File.Open(filePath, FileMode.Open, FileAccess.Read))
                    {
                        // Sets the object's length from the open file and marks it with
                        // Cache-Control public.
                        var metadata = new ObjectMetadata() { ContentLength = fs.Length, CacheControl = "public" };
                        var request = new PutObjectRequest(bucket, key, fs, metadata);
                        request.StreamTransferProgress += (sender, args) =>
                        {
                            onProgress?.Invoke(args.TotalBytes == 0 ? 1 : args.TransferredBytes / (float)args.TotalBytes);
                        };
                        var result = client.PutObject(request);
                        // Success needs an HTTP 200; any other status the client returns without
                        // throwing yields false.
                        return result.HttpStatusCode == System.Net.HttpStatusCode.OK;
                    }
                }
                catch (OssException ex)
                {
                    Debugger.LogError(string.Format("Failed with error code: {0}; Error info: {1}. \nRequestID:{2}\tHostID:{3}, Upload key:{4}",
                        ex.ErrorCode, ex.Message, ex.RequestId, ex.HostId, key));
                    return false;
                }
                catch (Exception ex)
                {
                    Debugger.LogError("Upload key: " + key + ", exception: " + ex);
                    return false;
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Uploads every file under folderPath, each to a key made of the folder's own name
        /// followed by the path inside it, and returns true only if every upload in the last
        /// attempt succeeded.
        /// </summary>
        public static async Task<bool> UploadFolderAsync(string key, string secret, string endpoint, string bucket, string folderPath, string[] exceptFolders = null, string[] exceptFiles = null, string[] includeFiles = null, int retryCount = OSS_RETRY_COUNT ,Action<float> onProgress = null)
        {
            var files = Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories).Select(f => f.FormatPath()).ToList();
            if (files.IsNullOrEmpty())
            {
                Debugger.LogError("没有可上传的文件: " + folderPath);
                return false;
            }
            // exceptFolders match by path prefix after FormatPath, exceptFiles by exact path;
            // includeFiles are appended afterwards, so they bypass both filters and may repeat an
            // existing entry.
            if (!exceptFolders.IsNullOrEmpty())
                files.RemoveAll(f => exceptFolders.Any(exf => f.StartsWith(exf.FormatPath())));
            if (!exceptFiles.IsNullOrEmpty())
                files.RemoveAll(f => exceptFiles.Any(exf => f.Equals(exf.FormatPath())));
            if (!includeFiles.IsNullOrEmpty())
                files.AddRange(includeFiles.Select(f => f.FormatPath()));

            if (files.Count == 0)
            {
                string subMsg = exceptFolders.IsNullOrEmpty() ? "" : (", exceptSubFolders: " + string.Join(";", exceptFolders));
                string fileMsg = exceptFiles.IsNullOrEmpty() ? "" : (", exceptFilesMsg: " + string.Join(";", exceptFiles));
                Debugger.LogError("没有可上传的文件: " + folderPath + subMsg + fileMsg);
                return false;
            }

            var conf = new ClientConfiguration()
            {
                ConnectionTimeout = 10000,
                Protocol = Protocol.HTTPS
            };
            var ossClient = new OssClient(endpoint, key, secret, conf);

            int interval = 500; //500ms回调一次
            // Starting one interval in the past lets the very first progress update be reported at
            // once.
            DateTime lastNotifyTime = DateTime.Now.AddMilliseconds(-interval);
            Dictionary<string, float> progressDict = new Dictionary<string, float>();
            // Records the latest fraction per file and divides the sum by the file count, so files
            // not yet reporting count as zero: with 4 files at 1, 0.5, 0 and 0, the total is 1.5 /
            // 4 = 0.375. A total of 1 is passed on without waiting, so the final report is not
            // throttled away.
            Action<string, float> updateProgress = (filePath, progress) =>
            {
                float totalProgress = 0;
                lock (progressDict) // key重复，视作的进度更新
                {
                    progressDict[filePath] = progress;
                    totalProgress = progressDict.Sum(p => p.Value) / files.Count;
                    totalProgress = Math.Min(totalProgress, 1); //每次上传可能都有一个progress == 1的回调，这样会导致进度大于100%
                }
                if (totalProgress == 1 || (DateTime.Now - lastNotifyTime).TotalMilliseconds >= interval)
                {
                    lastNotifyTime = DateTime.Now;
                    onProgress?.Invoke(totalProgress);
                }
            };
            // The key strips the parent of folderPath: for folderPath "/data/pkg" the parent
            // "/data" has length 5, so "/data/pkg/a/b.txt" becomes "pkg/a/b.txt". All uploads
            // share one client and are started together.
            var result = await Task.WhenAll(files.Select(async f => await UploadFileAsync(ossClient, bucket, f, f.Substring(Path.GetDirectoryName(folderPath).Length + 1), (progress) =>
            {
                updateProgress(f, progress);
            }))).ConfigureAwait(false);

            bool success = result.Count() > 0 && result.All(r => r);

            if (!success)
            {
                Debugger.LogError("上传失败：" + folderPath);
                // Each pass lowers retryCount and recurses while it stays above zero; a retry
                // rebuilds the client and progress state and uploads every file again, not only
                // the failed ones.
                retryCount--;
                if (retryCount > 0)
                {
                    Debugger.Log("重新上传：" + folderPath);
                    return await UploadFolderAsync(key, secret, endpoint, bucket, folderPath, exceptFolders, exceptFiles, includeFiles, retryCount, onProgress);
                }
            }

            return success;
        }

        /// <summary>
        /// Returns false for folder-marker keys ending in "/" and for keys resolving outside
        /// rootPath; otherwise writes the object, stamps it with the object's LastModified and
        /// reports whether the received length matches the listed size.
        /// </summary>
        static async Task<bool> DownloadFileAsync(OssClient client, string bucket, string rootPath, OssObjectSummary objectSummary, bool saveToRootPath = false, Action<float> onProgress = null)
        {
            return await Task.Run(() =>
            {
                if (objectSummary.Key.EndsWith("/"))
                {
                    return false;
                }

                // With saveToRootPath only the key's file name is kept, so "a/b/c.txt" lands as
                // rootPath/c.txt and objects sharing a name overwrite each other.
                var targetPath = Path.Combine(rootPath, saveToRootPath ? Path.GetFileName(objectSummary.Key) : objectSummary.Key);
                // Rejects keys such as "../x" that would resolve to a path outside rootPath.
                if (!IsWithinFolder(rootPath, targetPath))
                {
                    Debugger.LogError("Invalid download key: " + objectSummary.Key);
                    return false;
                }

                try
                {
                    var request = new GetObjectRequest(bucket, objectSummary.Key);
                    request.StreamTransferProgress += (sender, args) =>
                    {
                        onProgress?.Invoke(args.TotalBytes == 0 ? 1 : args.TransferredBytes / (float)args.TotalBytes);
                    };

                    using (var content = client.GetObject(request).Content)
                    {
                        string dir = Path.GetDirectoryName(targetPath);
                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }

                        using (var fs = File.Open(targetPath, FileMode.Create))
                        {
                            int len = 0;
                            byte[] buf = new byte[1024 * 1024];
                            while ((len = content.Read(buf, 0, buf.Length)) != 0)
                            {
                                fs.Write(buf, 0, len);
                            }
                        }
                        // All three file times are set to the object's LastModified, so the local
                        // timestamps equal the bucket's modification time.
                        var fi = new FileInfo(targetPath);
                        var dt = objectSummary.LastModified;
                        fi.LastWriteTime = dt;
                        fi.CreationTime = dt;
                        fi.LastAccessTime = dt;

                        return content.Length == objectSummary.Size;
                    }
                }
                catch (Exception ex)
                {
                    Debugger.LogError("Download key: " + objectSummary.Key + ", exception: " + ex);
                    return false;
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Resolves both paths to full form and tests for a prefix match; the trailing separator
        /// keeps a sibling such as "/data/root2" from passing as inside "/data/root". An empty
        /// rootPath means the current directory, and case is ignored.
        /// </summary>
        private static bool IsWithinFolder(string rootPath, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(rootPath) ? "." : rootPath);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Downloads the objects under prefix into rootPath and returns true only if every one in
        /// the last attempt succeeded.
        /// </summary>
        public static async Task<bool> DownloadFilesAsync(string key, string secret, string endpoint, string bucket, string rootPath, string prefix, bool saveToRootPath = false, int retryCount = OSS_RETRY_COUNT, Action<float> onProgress = null)
        {
            var conf = new ClientConfiguration()
            {
                ConnectionTimeout = 10000,
                Protocol = Protocol.HTTPS
            };
            var ossClient = new OssClient(endpoint, key, secret, conf);
            // One ListObjects call with MaxKeys 1000, so at most 1000 keys are considered; folder
            // markers are dropped below.
            var request = new ListObjectsRequest(bucket)
            {
                Prefix = prefix,
                MaxKeys = 1000
            };
            var objectSummaries = ossClient.ListObjects(request).ObjectSummaries
                .Where(summary => !summary.Key.EndsWith("/"))
                .ToList();

            int interval = 500; //500ms回调一次
            DateTime lastNotifyTime = DateTime.Now.AddMilliseconds(-interval);
            Dictionary<OssObjectSummary, float> progressDict = new Dictionary<OssObjectSummary, float>();
            // Same merging and throttling as the folder upload, keyed by object summary and
            // divided by the number of listed objects.
            Action<OssObjectSummary, float> updateProgress = (objectSummary, progress) =>
            {
                float totalProgress;
                lock (progressDict) // key重复，视作的进度更新
                {
                    progressDict[objectSummary] = progress;
                    totalProgress = progressDict.Sum(p => p.Value) / objectSummaries.Count;
                    totalProgress = Math.Min(totalProgress, 1); //每次上传可能都有一个progress == 1的回调，这样会导致进度大于100%
                }
                if (totalProgress == 1 || (DateTime.Now - lastNotifyTime).TotalMilliseconds >= interval)
                {
                    lastNotifyTime = DateTime.Now;
                    onProgress?.Invoke(totalProgress);
                }
            };
            // When no keys are listed, WhenAll yields an empty array, success is false and the
            // call retries until retryCount runs out.
            var result = await Task.WhenAll(objectSummaries.Select(async objectSummary => await DownloadFileAsync(ossClient, bucket, rootPath, objectSummary, saveToRootPath, (progress) =>
            {
                updateProgress(objectSummary, progress);
            }))).ConfigureAwait(false);
            bool success = result.Count() > 0 && result.All(r => r);
            if (!success)
            {
                Debugger.LogError("下载失败：" + prefix);
                retryCount--;
                if (retryCount > 0)
                {
                    Debugger.Log("重新下载：" + prefix);
                    return await DownloadFilesAsync(key, secret, endpoint, bucket, rootPath, prefix, saveToRootPath, retryCount, onProgress);
                }
            }
            return success;
        }
    }
}
