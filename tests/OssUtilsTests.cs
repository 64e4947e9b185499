/*
 * Tests OssUtils against the OSS stub, whose endpoint is a temporary folder and whose bucket is a
 * subfolder created before every test, because the stub throws for a missing bucket. Uploads are
 * checked by reading the files that land in the bucket folder, and downloads by seeding that
 * folder and reading the target folder. Progress callbacks go into a concurrent queue, since
 * transfers may report from several threads.
 */
using System.Collections.Concurrent;
using Aliyun.OSS;
using Aliyun.OSS.Common;
using CalneVio.Utils.Oss;

namespace CalneVio.Tests
{
    public class OssUtilsTests
    {
        private readonly string store = Directory.CreateTempSubdirectory().FullName;
        private readonly string bucketPath;

        public OssUtilsTests()
        {
            bucketPath = Directory.CreateDirectory(Path.Combine(store, "bucket")).FullName;
        }

        [Fact]
        public async Task UploadFile()
        {
            var client = new OssClient(store, "key", "secret", new ClientConfiguration());
            string file = Path.Combine(store, "a.txt");
            File.WriteAllText(file, "abc");

            // The key Proj/a.txt becomes a file of that path inside the bucket folder.
            Assert.True(await OssUtils.UploadFileAsync(client, "bucket", file, "Proj/a.txt"));
            Assert.Equal("abc", File.ReadAllText(Path.Combine(bucketPath, "Proj/a.txt")));
            // A missing local file is expected to give false rather than throw.
            Assert.False(await OssUtils.UploadFileAsync(client, "bucket", Path.Combine(store, "missing.txt"), "Proj/b.txt"));
        }

        [Fact]
        public async Task UploadFolder()
        {
            string folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Proj");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            Directory.CreateDirectory(Path.Combine(folder, "skip"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            // An empty file checks that a transfer of zero bytes still reports progress without
            // dividing by zero, which would give NaN.
            File.WriteAllText(Path.Combine(folder, ".keep"), "");
            File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "b");
            File.WriteAllText(Path.Combine(folder, "skip", "c.txt"), "c");
            File.WriteAllText(Path.Combine(folder, "d.log"), "d");
            var progress = new ConcurrentQueue<float>();

            // Excluded folders and files are given as full paths; the keys are expected to start
            // with the folder's own name, Proj.
            Assert.True(await OssUtils.UploadFolderAsync("key", "secret", store, "bucket", folder,
                new[] { folder + "/skip" }, new[] { folder + "/d.log" }, onProgress: progress.Enqueue));

            var stored = Directory.GetFiles(bucketPath, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(bucketPath, f)).OrderBy(f => f);
            Assert.Equal(new[] { "Proj/.keep", "Proj/a.txt", "Proj/sub/b.txt" }, stored);
            Assert.Equal("b", File.ReadAllText(Path.Combine(bucketPath, "Proj/sub/b.txt")));
            Assert.Contains(1f, progress);
            Assert.DoesNotContain(progress, float.IsNaN);

            // Excluding the folder itself leaves nothing to upload, which is expected to give
            // false.
            Assert.False(await OssUtils.UploadFolderAsync("key", "secret", store, "bucket", folder, new[] { folder }));
        }

        [Fact]
        public async Task DownloadFiles()
        {
            Directory.CreateDirectory(Path.Combine(bucketPath, "Proj/sub"));
            File.WriteAllText(Path.Combine(bucketPath, "Proj/a.txt"), "a");
            File.WriteAllText(Path.Combine(bucketPath, "Proj/.keep"), "");
            File.WriteAllText(Path.Combine(bucketPath, "Proj/sub/b.txt"), "b");
            File.WriteAllText(Path.Combine(bucketPath, "Other.txt"), "o");
            var stamp = new DateTime(2020, 5, 6, 7, 8, 9);
            // A fixed timestamp on one object checks that the download copies the listed
            // last-modified time onto the local file.
            File.SetLastWriteTime(Path.Combine(bucketPath, "Proj/sub/b.txt"), stamp);
            string target = Directory.CreateTempSubdirectory().FullName;
            var progress = new ConcurrentQueue<float>();

            Assert.True(await OssUtils.DownloadFilesAsync("key", "secret", store, "bucket", target, "Proj/", onProgress: progress.Enqueue));

            Assert.Equal("a", File.ReadAllText(Path.Combine(target, "Proj/a.txt")));
            Assert.Equal("", File.ReadAllText(Path.Combine(target, "Proj/.keep")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(target, "Proj/sub/b.txt")));
            Assert.Equal(stamp, File.GetLastWriteTime(Path.Combine(target, "Proj/sub/b.txt")));
            // Other.txt lies outside the Proj/ prefix and must not be fetched.
            Assert.False(File.Exists(Path.Combine(target, "Other.txt")));
            Assert.Contains(1f, progress);
            Assert.DoesNotContain(progress, float.IsNaN);

            string flat = Directory.CreateTempSubdirectory().FullName;
            // With the flat flag set, each file is written by its name alone, straight into the
            // target folder.
            Assert.True(await OssUtils.DownloadFilesAsync("key", "secret", store, "bucket", flat, "Proj/sub/", true));
            Assert.Equal("b", File.ReadAllText(Path.Combine(flat, "b.txt")));

            // A prefix that matches no object is expected to give false.
            Assert.False(await OssUtils.DownloadFilesAsync("key", "secret", store, "bucket", flat, "None/"));

            string blocked = Directory.CreateTempSubdirectory().FullName;
            // A folder at the path of a.txt makes writing that file fail, and the whole download
            // is expected to give false.
            Directory.CreateDirectory(Path.Combine(blocked, "Proj/a.txt"));
            Assert.False(await OssUtils.DownloadFilesAsync("key", "secret", store, "bucket", blocked, "Proj/"));
        }
    }
}
