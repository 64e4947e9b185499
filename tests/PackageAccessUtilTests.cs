/*
 * Tests the PackageAccess extension methods against the local PackageAccess stub, whose store is a
 * temporary root seeded in the constructor with Proj/a/b.txt and Proj/c.txt. Each test works in
 * its own local temporary folder and checks the files there, or, for uploads, in the store. The
 * stub compares files by UTC write times, so the tests set those times explicitly.
 */
using System.IO.Compression;
using CalneVio.Utils;
using PackageAccessSDK;

namespace CalneVio.Tests
{
    public class PackageAccessUtilTests
    {
        private readonly string store = Directory.CreateTempSubdirectory().FullName;
        private readonly string local = Directory.CreateTempSubdirectory().FullName;
        private readonly PackageAccess packageAccess;

        public PackageAccessUtilTests()
        {
            packageAccess = new PackageAccess(store);
            Directory.CreateDirectory(Path.Combine(store, "Proj/a"));
            File.WriteAllText(Path.Combine(store, "Proj/a/b.txt"), "abc");
            File.WriteAllText(Path.Combine(store, "Proj/c.txt"), "c");
        }

        [Fact]
        public async Task DownloadFile()
        {
            Assert.True(await packageAccess.DownloadFileAsync(local, "Proj/a/b.txt"));
            // The key's path is kept below the local folder.
            Assert.Equal("abc", File.ReadAllText(Path.Combine(local, "Proj", "a", "b.txt")));
        }

        [Fact]
        public async Task DownloadFiles()
        {
            Directory.CreateDirectory(Path.Combine(local, "Proj"));
            // A longer local file checks that a download replaces its content fully, leaving no
            // bytes of the old text behind.
            File.WriteAllText(Path.Combine(local, "Proj/c.txt"), "longer old content");

            Assert.True(await packageAccess.DownloadFilesAsync(local, "Proj/"));
            Assert.Equal("abc", File.ReadAllText(Path.Combine(local, "Proj", "a", "b.txt")));
            Assert.Equal("c", File.ReadAllText(Path.Combine(local, "Proj", "c.txt")));
            // A prefix with no files is expected to give false.
            Assert.False(await packageAccess.DownloadFilesAsync(local, "None/"));
        }

        [Fact]
        public async Task DownloadNewerFiles()
        {
            Directory.CreateDirectory(Path.Combine(local, "Proj/a"));
            string older = Path.Combine(local, "Proj/a/b.txt");
            File.WriteAllText(older, "abcdef");
            // The local copy an hour behind the store is replaced, while the one an hour ahead is
            // kept.
            File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddHours(-1));
            string newer = Path.Combine(local, "Proj/c.txt");
            File.WriteAllText(newer, "local");
            File.SetLastWriteTimeUtc(newer, DateTime.UtcNow.AddHours(1));

            Assert.True(await packageAccess.DownloadNewerFilesAsync(local, "Proj/"));
            Assert.Equal("abc", File.ReadAllText(older));
            Assert.Equal("local", File.ReadAllText(newer));

            // Once the local file is ahead again, a changed store file must not replace it, so the
            // content stays abc.
            File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddHours(1));
            File.WriteAllText(Path.Combine(store, "Proj/a/b.txt"), "changed");
            Assert.True(await packageAccess.DownloadNewerFilesAsync(local, "Proj/"));
            Assert.Equal("abc", File.ReadAllText(older));
            // An empty listing is expected to give false here as well.
            Assert.False(await packageAccess.DownloadNewerFilesAsync(local, "None/"));
        }

        [Fact]
        public async Task UploadFolder()
        {
            string folder = Path.Combine(local, "Up");
            Directory.CreateDirectory(Path.Combine(folder, "Solvinor/x"));
            Directory.CreateDirectory(Path.Combine(folder, "skip"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            File.WriteAllText(Path.Combine(folder, "Solvinor/x/s.txt"), "s");
            File.WriteAllText(Path.Combine(folder, "skip/k.txt"), "k");

            // Keys start with the folder name Up, and the excluded skip folder is left out.
            Assert.True(await packageAccess.UploadFolderAsync(folder, new[] { folder + "/skip" }));
            Assert.Equal("a", File.ReadAllText(Path.Combine(store, "Up/a.txt")));
            Assert.Equal("s", File.ReadAllText(Path.Combine(store, "Up/Solvinor/x/s.txt")));
            Assert.False(File.Exists(Path.Combine(store, "Up/skip/k.txt")));

            Assert.True(await packageAccess.UploadFolderAsync(folder, new[] { folder + "/skip" }, zipPackageInOneFile: true));
            using (var zip = ZipFile.OpenRead(folder + ".zip"))
            {
                // In the single zip file, written next to the folder, the Solvinor level is
                // expected to be dropped from entry names, so its file appears as x/s.txt.
                Assert.Equal(new[] { "a.txt", "x/s.txt" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
            }
            // Excluding the folder itself leaves nothing to upload and is expected to give false.
            Assert.False(await packageAccess.UploadFolderAsync(folder, new[] { folder }));
        }
    }
}
