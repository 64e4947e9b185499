/*
 * Extensions over the PackageAccess SDK that download one file, all files under a prefix, or only
 * those newer than the local copy, and that upload a folder or pack it into a zip. Remote keys use
 * "/" and become paths under a root folder. The batch downloads reject keys that resolve outside
 * that folder and copy files through ParallelAsync.ForeachAsync with the argument 5. The upload
 * picks files through ArrangeFiles, then either puts each one under a key starting with the
 * folder's own name or writes a single archive beside the folder.
 */
using PackageAccessSDK;
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalneVio.Utils.Common;

namespace CalneVio.Utils
{
	public static class PackageAccessUtil
	{
		/// <summary>
		/// Prefix for the listing call made at the start of UploadFolderAsync.
		/// </summary>
		static readonly string mPrefix = "Resources";

		/// <summary>
		/// path is a store key using "/"; it becomes a path of this platform under rootPath, and
		/// missing folders are created.
		/// </summary>
		public static async Task<bool> DownloadFileAsync(this PackageAccess packageAccess, string rootPath, string path)
		{
			// Any failure in creating the folder, fetching or writing is logged and turns into
			// false.
			try
			{
				string filePath = Path.Combine(rootPath, path.Replace('/', Path.DirectorySeparatorChar));
				string dir = Path.GetDirectoryName(filePath);
				if (!Directory.Exists(dir))
				{
					Directory.CreateDirectory(dir);
				}
				using (Stream stream = await packageAccess.GetFileAsync(path))
				{
                    // Create truncates, so a shorter new file leaves none of the old one's bytes.
                    using (FileStream fs = new FileStream(filePath, FileMode.Create))
                    {
                        await stream.CopyToAsync(fs);
                    }
                }
			}
			catch (Exception e )
			{
				Debugger.LogError("DownloadFileAsync:" + e);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Mirrors every key under prefix into rootPath; returns false for an empty listing or any
		/// exception (not logged), and true otherwise, even when some keys were skipped as outside
		/// rootPath.
		/// </summary>
		public static async Task<bool> DownloadFilesAsync(this PackageAccess packageAccess, string rootPath, string prefix)
		{
			try
			{
				IEnumerable<string> files = await packageAccess.ListFilesAsync(prefix, true);
				if (files.Count() == 0)
				{
					return false;
				}
				await ParallelAsync.ForeachAsync(files, 5, async item =>
				{
					string path = Path.Combine(rootPath, item.Replace('/', Path.DirectorySeparatorChar));
					if (!IsWithinFolder(rootPath, path))
					{
						Debugger.LogError("DownloadFilesAsync: invalid key " + item);
						return;
					}
					string dir = Path.GetDirectoryName(path);
					if (!Directory.Exists(dir))
					{
						Directory.CreateDirectory(dir);
					}
					using (Stream stream = await packageAccess.GetFileAsync(item))
					{
						using (FileStream fs = new FileStream(path, FileMode.Create))
						{
							await stream.CopyToAsync(fs);
						}
					}
				});
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

        /// <summary>
        /// Returns false when the listing is empty and true when nothing is newer; a failure in any
        /// download yields false.
        /// </summary>
        public static async Task<bool> DownloadNewerFilesAsync(this PackageAccess packageAccess, string rootPath, string prefix)
        {
            try
            {
                IEnumerable<FileSummery> files = await packageAccess.ListFilesSummaryAsync(prefix, true);

                List<string> paths = new List<string>();

               if (files.Count() == 0)
                {
                    Debugger.Log("OSS服务器文件列表为空");
                    return false;
                }

                foreach (FileSummery summary in files)
                {
                    // For a missing local file FileInfo reports the earliest file time it has, so
                    // absent files are fetched; keys ending in "/" are folder markers and skipped.
                    // Files written here get the current time as their last write, so a later call
                    // fetches only objects modified after that download.
                    if (DateTime.Compare(summary.LastModifyTime, GetFileLastWriteTime(rootPath, summary.Path)) > 0 && !summary.Path.EndsWith("/"))
                    {
                        Debugger.Log(summary.Path);
                        paths.Add(summary.Path);
                    }
                }

                if (paths.Count == 0)
                {
                    Debugger.Log("无可下载文件");
                    return true;
                }

                await ParallelAsync.ForeachAsync(paths, 5, async item =>
                {
                    string path = Path.Combine(rootPath, item.FormatPath());
                    if (!IsWithinFolder(rootPath, path))
                    {
                        Debugger.LogError("DownloadNewerFilesAsync: invalid key " + item);
                        return;
                    }
                    string dir = Path.GetDirectoryName(path);
                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    using (Stream stream = await packageAccess.GetFileAsync(item))
                    {
                        using (FileStream fs = new FileStream(path, FileMode.Create))
                        {
                            await stream.CopyToAsync(fs);
                        }
                    }
                });
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lists every file under folderPath and applies the same filters as the OSS folder upload:
        /// prefix match for exceptFolders, exact match for exceptFiles, then includeFiles appended
        /// unfiltered. Returns null when the folder has no files and a possibly empty list when the
        /// filters remove all of them; nothing is awaited, so it completes synchronously.
        /// </summary>
        public static async Task<List<string>> ArrangeFiles(string folderPath, string[] exceptFolders = null, string[] exceptFiles = null,string[] includeFiles = null)
        {
            List<string> files = Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories).Select(f => f.FormatPath()).ToList();
            if (files.IsNullOrEmpty())
            {
                Debugger.LogError("没有可上传的文件: " + folderPath);
                return default;
            }
            if (!exceptFolders.IsNullOrEmpty())
                files.RemoveAll(f => exceptFolders.Any(exf => f.StartsWith(exf.FormatPath())));

            if (!exceptFiles.IsNullOrEmpty())
                files.RemoveAll(f => exceptFiles.Any(exf => f.Equals(exf.FormatPath())));

            if (!includeFiles.IsNullOrEmpty())
                files.AddRange(includeFiles.Select(f => f.FormatPath()));

            return files;
        }
        /// <summary>
        /// Writes folderPath + ".zip" beside the folder, replacing any earlier archive, with UTF-8
        /// entry names; any exception gives false, possibly leaving a partly written archive on
        /// disk.
        /// </summary>
        public static async Task<bool> ZipFiles(List<string> files, string folderPath)
        {
            string zipPath = folderPath + ".zip";
            try
            {
                using (FileStream fs = new FileStream(zipPath, FileMode.Create))
                {
                    using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Create, false, Encoding.UTF8))
                    {
                        foreach (var file in files)
                        {
                            // Entry names are relative to folderPath, so every file must lie under
                            // it; one "Solvinor/" level is lifted to the archive root.
                            var key = file.Substring(folderPath.Length + 1);
                            if (key.StartsWith("Solvinor/"))
                            {
                                key = key.Substring("Solvinor/".Length);
                            }
                            var entry = archive.CreateEntry(key);

                            using (Stream zipStream = entry.Open())
                            {
                                using (FileStream zipEntryfs = new FileStream(file, FileMode.Open))
                                {
                                    await zipEntryfs.CopyToAsync(zipStream);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

		/// <summary>
		/// Returns false when nothing is left to upload; the zip branch only builds the local
		/// archive and does not send it through packageAccess.
		/// </summary>
		public static async Task<bool> UploadFolderAsync(this PackageAccess packageAccess, string folderPath, string[] exceptFolders = null, string[] exceptFiles = null, string[] includeFiles = null, bool zipPackageInOneFile = false)
		{
            List<string> files = await ArrangeFiles(folderPath, exceptFolders, exceptFiles, includeFiles);
            await packageAccess.ListFilesSummaryAsync(mPrefix, true);
            if (files.IsNullOrEmpty())
            {
                string exceptSubFoldersMsg = exceptFolders.IsNullOrEmpty() ? "" : ", exceptSubFolders: " + (exceptFolders == null ? "" : String.Join(";", exceptFolders));
                string exceptFilesMsg = exceptFiles.IsNullOrEmpty() ? "" : ", exceptFilesMsg: " + (exceptFiles == null ? "" : String.Join(";", exceptFiles));
                Debugger.LogError("没有可上传的文件: " + folderPath + exceptSubFoldersMsg + exceptFilesMsg);
                return false;
            }

            if (!zipPackageInOneFile) //OSS直接上传工程文件
            {
                int successCount = 0;
                await ParallelAsync.ForeachAsync(files, 5, async item =>
                {
                    using (FileStream fs = new FileStream(item, FileMode.Open))
                    {
                        // The key keeps the folder's own name: for folderPath "/data/pkg" (length
                        // 9, name "pkg" length 3) the substring starts at 6, so
                        // "/data/pkg/a/b.txt" becomes "pkg/a/b.txt".
                        var key = item.Substring(folderPath.Length - Path.GetFileName(folderPath).Length);
                        // A faulted put is counted as 0 instead of throwing, so the other files
                        // keep going; Interlocked keeps the shared count correct if puts overlap.
                        await packageAccess.PutFileAsync(key, fs)
                        .ContinueWith(task => task.IsFaulted ? 0 : Interlocked.Increment(ref successCount));
                    }
                });
                // True only when every file's put completed without fault.
                return successCount == files.Count;
            }
            else
            {
                //文件夹压缩成一个压缩文件
                return await ZipFiles(files, folderPath);
            }
        }

        /// <summary>
        /// Returns the UTC last write time of rootPath/path; for a missing file this is the
        /// earliest file time rather than an error.
        /// </summary>
        public static DateTime GetFileLastWriteTime(string rootPath , string path)
        {
            return new FileInfo(Path.Combine(rootPath.FormatPath(), path)).LastWriteTimeUtc;
        }

        /// <summary>
        /// Same check as in OssUtils: full paths compared by prefix with a trailing separator, case
        /// ignored, and an empty root meaning the current directory.
        /// </summary>
        private static bool IsWithinFolder(string rootPath, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(rootPath) ? "." : rootPath);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

    }
}
