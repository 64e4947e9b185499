/*
 * Checks the shared helpers from the outside by asserting their results: the collection and text
 * extensions, field copies and clones, text compression with and without a key, zip archives,
 * starting and closing a process by name, and creating a type by name. Each test builds its own
 * inputs, in temporary folders where files are needed, so the tests share no state and can run in
 * any order.
 */
using System.IO.Compression;
using CalneVio.DecorationService.Flow.factories;
using CalneVio.Utils.Common;

namespace CalneVio.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// Public fields of several kinds, a value, a string, a list and a nested object, let the
        /// copy tests tell shallow from deep copies.
        /// </summary>
        public class Sample
        {
            public int Number;
            public string Name;
            public List<int> Values;
            public Sample Child;
        }

        [Fact]
        public void CollectionAndTextHelpers()
        {
            Assert.True(2.In(1, 2, 3));
            Assert.True(4.NotIn(1, 2, 3));
            // A null list is expected to count as holding nothing, so NotIn gives true.
            Assert.True(4.NotIn(null));
            var list = new List<int> { 1 }.AddReturn(2).AddReturn(3);
            Assert.Equal(new[] { 1, 2, 3 }, list);
            // The index is expected to wrap around the length: -1 gives the last item, and 4 in a
            // three-item array wraps to index 1, which holds 2.
            Assert.Equal(3, list.Get(-1));
            Assert.Equal(2, new[] { 1, 2, 3 }.Get(4));
            Assert.True(((int[])null).IsNullOrEmpty());
            Assert.True(new List<int>().IsNullOrEmpty());
            Assert.False(list.IsNullOrEmpty());
            Assert.Equal(new[] { "x" }, "x".NewArray());
            Assert.Equal(new List<string> { "x" }, "x".NewList());
            Assert.Equal("C:/a/b.txt", @"C:\a\b.txt".FormatPath());
            Assert.Equal(new[] { "a/b" }, new[] { @"a\b" }.FormatPath());
            Assert.Equal("\"a b\"", "a b".WrapWithQuotes());
            Assert.Equal("'a b'", "a b".WrapWithSingleQuotes());
            Assert.Equal(DayOfWeek.Friday, "Friday".ToEnum<DayOfWeek>());
        }

        [Fact]
        public void ObjectCopies()
        {
            var original = new Sample { Number = 7, Name = "n", Values = new List<int> { 1, 2 }, Child = new Sample { Number = 5 } };

            // The nested Child is expected to become a new object with the same values, not the
            // same reference.
            var copied = new Sample().CopyFieldsFrom(original);
            Assert.Equal(7, copied.Number);
            Assert.Equal("n", copied.Name);
            Assert.Equal(5, copied.Child.Number);
            Assert.Equal(new[] { 1, 2 }, copied.Values);
            Assert.NotSame(original.Child, copied.Child);

            // Fields that are null in the source are expected to overwrite the target's values, so
            // the list of 9 is lost.
            var withNull = new Sample { Values = new List<int> { 9 } }.CopyFieldsFrom(new Sample { Number = 1 });
            Assert.Null(withNull.Values);
            Assert.Null(withNull.Child);

            var shallow = (Sample)original.Clone();
            Assert.Equal(7, shallow.Number);
            // Clone is shallow: both copies share one list.
            Assert.Same(original.Values, shallow.Values);

            // A copy by JSON round trip builds new objects all the way down, so the list is a
            // different instance.
            var deep = original.CloneByJson();
            Assert.Equal(new[] { 1, 2 }, deep.Values);
            Assert.NotSame(original.Values, deep.Values);
            Assert.Equal(5, deep.Child.Number);
        }

        [Fact]
        public void TextCompression()
        {
            // The 500 repeated characters make the text compress well, so the Base64 result is
            // expected to be shorter than the input.
            string text = "计划 plan " + new string('x', 500);
            string plain = text.CompressToBase64();
            Assert.True(plain.Length < text.Length);
            Assert.Equal(text, plain.DecompressToString());

            // Sixteen ASCII characters give 16 UTF-8 bytes, one of the key lengths AES accepts.
            const string key = "0123456789abcdef";
            string keyed = text.CompressToBase64(key);
            Assert.NotEqual(plain, keyed);
            Assert.Equal(text, keyed.DecompressToString(key));
            // Null and empty input are expected to give null rather than throw.
            Assert.Null(((string)null).DecompressToString(key));
            Assert.Null("".DecompressToString(key));
        }

        [Fact]
        public void FileArchives()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string source = Path.Combine(dir, "a.txt");
            File.WriteAllText(source, "new content");
            string zip = Path.Combine(dir, "a.zip");
            // A file that is not an archive already sits at the zip path, so creating the archive
            // must replace it.
            File.WriteAllText(zip, "not a zip");

            Assert.True(ZipUtils.CreateFromFile(source, zip, CompressionLevel.Fastest));
            // A missing source is expected to give false instead of an exception.
            Assert.False(ZipUtils.CreateFromFile(Path.Combine(dir, "missing.txt"), zip));

            string target = Path.Combine(dir, "out");
            Directory.CreateDirectory(target);
            // The stale a.txt checks that extraction overwrites by default; with the third
            // argument false the same extraction is expected to fail.
            File.WriteAllText(Path.Combine(target, "a.txt"), "old");
            Assert.True(ZipUtils.ExtractToDirectory(zip, target));
            Assert.Equal("new content", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.False(ZipUtils.ExtractToDirectory(zip, target, false));
        }

        [Fact]
        public void StartAndCloseApplication()
        {
            // A random name keeps the lookup by process name from matching any other running
            // program.
            string name = "cvs" + Guid.NewGuid().ToString("N").Substring(0, 10);
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
            // The test copies /bin/sleep, so it needs a Unix system that has that program.
            File.Copy("/bin/sleep", path);

            ProcessUtils.StartApplication(path, "60");
            // SpinUntil polls for up to 5 s, since the process list does not show the new process
            // at once.
            Assert.True(SpinWait.SpinUntil(() => ProcessUtils.IsApplicationRunning(name), 5000));
            ProcessUtils.CloseApplication(name);
            Assert.True(SpinWait.SpinUntil(() => !ProcessUtils.IsApplicationRunning(name), 5000));
        }

        [Fact]
        public void ReflectionCreatesTypeFromAssemblyOfT()
        {
            // Here the type is looked up in the test assembly; for object the lookup finds nothing
            // there, and an ArgumentNullException is expected.
            Assert.IsType<Sample>(ReflectionHelper.GetInstance<Sample>("CalneVio.Tests.CommonTests+Sample"));
            Assert.Throws<ArgumentNullException>(() => ReflectionHelper.GetInstance<object>("CalneVio.Tests.CommonTests+Sample"));
        }
    }
}
