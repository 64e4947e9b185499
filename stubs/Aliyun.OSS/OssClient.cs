// Stand-in for the Aliyun OSS SDK and its object storage service, which NuGet does not serve
// here. Written from OssUtils' calls alone: the endpoint is a local folder standing for the
// service, a bucket is a folder in it, and a key such as "Proj/a.txt" is a file path below it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Aliyun.OSS.Common;
using Aliyun.OSS.Model;

namespace Aliyun.OSS
{
    public class OssClient
    {
        private readonly string root;

        /// <summary>
        /// The key pair and the configuration are ignored in this stub and the endpoint is taken as
        /// a local folder; the real client signs each request with the keys and applies the
        /// configuration's protocol and timeout.
        /// </summary>
        public OssClient(string endpoint, string accessKeyId, string accessKeySecret, ClientConfiguration configuration)
        {
            root = endpoint;
        }

        public PutObjectResult PutObject(PutObjectRequest request)
        {
            string path = ObjectPath(request.BucketName, request.Key, false);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = File.Create(path))
            {
                Copy(request.Content, file, request.Content.Length, request, request.StreamTransferProgress);
            }
            return new PutObjectResult { HttpStatusCode = HttpStatusCode.OK };
        }

        public OssObject GetObject(GetObjectRequest request)
        {
            string path = ObjectPath(request.BucketName, request.Key, true);
            // The whole object is copied into memory, with every progress event raised, before
            // GetObject returns, unlike the real client, whose Content streams the response.
            var content = new MemoryStream();
            using (var file = File.OpenRead(path))
            {
                Copy(file, content, file.Length, request, request.StreamTransferProgress);
            }
            content.Position = 0;
            return new OssObject { Content = content };
        }

        public ObjectListing ListObjects(ListObjectsRequest request)
        {
            string bucket = BucketPath(request.BucketName);
            var summaries = Directory.GetFiles(bucket, "*", SearchOption.AllDirectories)
                .Select(f => new FileInfo(f))
                .Select(f => new OssObjectSummary
                {
                    Key = Path.GetRelativePath(bucket, f.FullName).Replace(Path.DirectorySeparatorChar, '/'),
                    Size = f.Length,
                    LastModified = f.LastWriteTime
                })
                .Where(s => s.Key.StartsWith(request.Prefix ?? "", StringComparison.Ordinal))
                .OrderBy(s => s.Key, StringComparer.Ordinal)
                .Take(request.MaxKeys);
            // The real listing also reports whether it was truncated and a marker for the next
            // page; this stub returns only the summaries, so keys past MaxKeys cannot be reached.
            return new ObjectListing { ObjectSummaries = summaries.ToList() };
        }

        private string BucketPath(string bucketName)
        {
            string bucket = Path.Combine(root, bucketName);
            if (!Directory.Exists(bucket))
            {
                throw new OssException("NoSuchBucket", "The specified bucket does not exist: " + bucketName);
            }
            return bucket;
        }

        private string ObjectPath(string bucketName, string key, bool mustExist)
        {
            string path = Path.Combine(BucketPath(bucketName), key);
            if (mustExist && !File.Exists(path))
            {
                throw new OssException("NoSuchKey", "The specified key does not exist: " + key);
            }
            return path;
        }

        // Raises progress after each read of the source, the last (empty) read included.
        private static void Copy(Stream source, Stream target, long total, object sender, EventHandler<StreamTransferProgressArgs> progress)
        {
            byte[] buffer = new byte[81920];
            long transferred = 0;
            int read;
            do
            {
                read = source.Read(buffer, 0, buffer.Length);
                target.Write(buffer, 0, read);
                transferred += read;
                progress?.Invoke(sender, new StreamTransferProgressArgs(transferred, total));
            } while (read > 0);
        }
    }

    public class ObjectMetadata
    {
        public long ContentLength { get; set; }
        public string CacheControl { get; set; }
    }

    public class PutObjectRequest
    {
        /// <summary>
        /// The metadata is dropped in this stub; the real request sends it with the object.
        /// </summary>
        public PutObjectRequest(string bucketName, string key, Stream content, ObjectMetadata metadata)
        {
            BucketName = bucketName;
            Key = key;
            Content = content;
        }

        public string BucketName { get; }
        public string Key { get; }
        public Stream Content { get; }
        public EventHandler<StreamTransferProgressArgs> StreamTransferProgress { get; set; }
    }

    public class PutObjectResult
    {
        public HttpStatusCode HttpStatusCode { get; set; }
    }

    public class GetObjectRequest
    {
        public GetObjectRequest(string bucketName, string key)
        {
            BucketName = bucketName;
            Key = key;
        }

        public string BucketName { get; }
        public string Key { get; }
        public EventHandler<StreamTransferProgressArgs> StreamTransferProgress { get; set; }
    }

    public class OssObject
    {
        public Stream Content { get; set; }
    }

    public class ListObjectsRequest
    {
        public ListObjectsRequest(string bucketName)
        {
            BucketName = bucketName;
        }

        public string BucketName { get; }
        public string Prefix { get; set; }
        public int MaxKeys { get; set; } = 100;
    }

    public class ObjectListing
    {
        public IEnumerable<OssObjectSummary> ObjectSummaries { get; set; }
    }

    public class OssObjectSummary
    {
        public string Key { get; set; }
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
    }
}

namespace Aliyun.OSS.Common
{
    public enum Protocol
    {
        HTTP,
        HTTPS
    }

    public class ClientConfiguration
    {
        public int ConnectionTimeout { get; set; }
        public Protocol Protocol { get; set; }
    }

    public class OssException : Exception
    {
        public OssException(string errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; }
        public string RequestId { get; set; }
        public string HostId { get; set; }
    }
}

namespace Aliyun.OSS.Model
{
    public class StreamTransferProgressArgs : EventArgs
    {
        public StreamTransferProgressArgs(long transferred, long total)
        {
            TransferredBytes = transferred;
            TotalBytes = total;
        }

        public long TransferredBytes { get; }
        public long TotalBytes { get; }
    }
}
