// Stand-in for PackageAccessSDK, the package store's client, which NuGet does not serve here.
// Written from PackageAccessUtil's calls alone: the store is a local root folder, and a key is a
// "/"-separated path relative to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PackageAccessSDK
{
    public class FileSummery
    {
        public string Path { get; set; }
        public DateTime LastModifyTime { get; set; }
    }

    public class PackageAccess
    {
        private readonly string root;

        public PackageAccess(string rootPath)
        {
            root = rootPath;
        }

        public Task<Stream> GetFileAsync(string key)
        {
            // The file's bytes as the store sends them: no handle on the store's file stays open.
            return Task.FromResult<Stream>(new MemoryStream(File.ReadAllBytes(System.IO.Path.Combine(root, key))));
        }

        public async Task<IEnumerable<string>> ListFilesAsync(string prefix, bool recursive)
        {
            return (await ListFilesSummaryAsync(prefix, recursive)).Select(s => s.Path).ToList();
        }

        /// <summary>
        /// Without recursive only the keys with no further "/" after the prefix are listed.
        /// </summary>
        public Task<IEnumerable<FileSummery>> ListFilesSummaryAsync(string prefix, bool recursive)
        {
            IEnumerable<FileSummery> summaries = Directory.Exists(root)
                ? Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                    .Select(f => new FileSummery
                    {
                        Path = System.IO.Path.GetRelativePath(root, f).Replace(System.IO.Path.DirectorySeparatorChar, '/'),
                        LastModifyTime = File.GetLastWriteTimeUtc(f)
                    })
                    .Where(s => s.Path.StartsWith(prefix, StringComparison.Ordinal)
                        && (recursive || !s.Path.Substring(prefix.Length).Contains('/')))
                    .OrderBy(s => s.Path, StringComparer.Ordinal)
                    .ToList()
                : new List<FileSummery>();
            return Task.FromResult(summaries);
        }

        public async Task PutFileAsync(string key, Stream stream)
        {
            string path = System.IO.Path.Combine(root, key);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            using (var file = File.Create(path))
            {
                await stream.CopyToAsync(file);
            }
        }
    }
}
