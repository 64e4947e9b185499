/*
 * Converts text to and from gzip bytes, either Base64-encoded or passed through EncryptionUtils
 * with a key, and creates or extracts zip files on disk. Text is always UTF-8 and compressed with
 * GZipStream; the CompressToBase64 and DecompressToString overloads form matching pairs, so data
 * compressed with a key must be read back with the same key. The file methods return false instead
 * of throwing and log any exception through Debugger.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace CalneVio.Utils.Common
{
    public static class ZipUtils
    {
        public static string CompressToBase64(this string text, string encryptKey)
        {
            return EncryptionUtils.AESEncrypt(text.Compress(), encryptKey);
        }
        public static string CompressToBase64(this string text)
        {
            return System.Convert.ToBase64String(text.Compress());
        }
        public static string DecompressToString(this string base64Text, string encryptKey)
        {
            if (string.IsNullOrEmpty(base64Text))
            {
                // Only the keyed overload treats null or empty input as having no data; the
                // unkeyed overload passes its input to Convert.FromBase64String, which throws on
                // null.
                return null;
            }
            return EncryptionUtils.AESDecrypt(base64Text, encryptKey).DecompressToString();
        }
        public static string DecompressToString(this string base64Text)
        {
            return System.Convert.FromBase64String(base64Text).DecompressToString();
        }

        public static byte[] Compress(this string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            using (var input = new MemoryStream())
            {
                // leaveOpen true keeps the MemoryStream usable after the GZipStream closes; Close
                // is what writes the last compressed block and the gzip footer, so ToArray must
                // come after it.
                using (var stream = new GZipStream(input, CompressionMode.Compress, true))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                    return input.ToArray();
                }
            }
        }

        public static string DecompressToString(this byte[] inputBytes)
        {
            return Encoding.UTF8.GetString(Decompress(inputBytes));
        }
        public static byte[] Decompress(this byte[] inputBytes)
        {
            using (var input = new MemoryStream(inputBytes))
            using (var output = new MemoryStream())
            {
                using (var stream = new GZipStream(input, CompressionMode.Decompress))
                {
                    // CopyTo reads until the gzip stream ends, so output holds the whole
                    // decompressed payload.
                    stream.CopyTo(output);
                    stream.Close();
                    return output.ToArray();
                }
            }
        }

        /// <summary>
        /// 对文件进行压缩打包
        /// </summary>
        /// <param name="sourceFilePath"></param>
        /// <param name="destFilePath"></param>
        /// <param name="compressionLevel"></param>
        /// <param name="overwrite"></param>
        /// <returns></returns>
        public static bool CreateFromFile(string sourceFilePath, string destFilePath, CompressionLevel compressionLevel = CompressionLevel.Optimal, bool overwrite = true)
        {
            try
            {
                if (!File.Exists(sourceFilePath))
                {
                    return false;
                }
                //删除已存在的目标文件
                if (overwrite && File.Exists(destFilePath))
                {
                    File.Delete(destFilePath);
                }
                //新建Zip包
                using (ZipArchive archive = ZipFile.Open(destFilePath, ZipArchiveMode.Create))
                {
                    //新建入口
                    archive.CreateEntryFromFile(sourceFilePath, Path.GetFileName(sourceFilePath), compressionLevel);
                }
            }
            catch (System.Exception e)
            {
                Debugger.LogError("CreateFromFile: " + e);
                return false;
            }
            return true;
        }
        /// <summary>
        /// 解压缩
        /// </summary>
        /// <param name="sourceFilePath"></param>
        /// <param name="destDirPath"></param>
        /// <param name="overwrite"></param>
        /// <returns></returns>
        public static bool ExtractToDirectory(string sourceFilePath, string destDirPath, bool overwrite = true)
        {
            try
            {
                if (!File.Exists(sourceFilePath))
                {
                    return false;
                }
                //删除已存在文件
                using (ZipArchive archive = ZipFile.OpenRead(sourceFilePath))
                {
                    // The archive is opened only to list entry paths and is disposed before
                    // extraction reopens the file. Directory entries end in a separator, so
                    // File.Exists is false for them and they are skipped.
                    var files = archive.Entries.Select(e => Path.Combine(destDirPath, e.FullName)).ToList();
                    if (overwrite)
                    {
                        // Only files that resolve inside destDirPath are deleted, so an entry name
                        // such as "../x" cannot remove a file outside it.
                        files.Where(f => IsInsideDirectory(destDirPath, f) && File.Exists(f)).ToList().ForEach(f => File.Delete(f));
                    }
                }
                // This overload throws if any target file already exists, so with overwrite false
                // an existing file makes the method return false.
                ZipFile.ExtractToDirectory(sourceFilePath, destDirPath);
            }
            catch (System.Exception e)
            {
                Debugger.LogError("ExtractToDirectory: " + e);
                return false;
            }
            return true;
        }

        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(baseDir);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // The trailing separator stops a sibling folder that shares the prefix from
                // matching: base "C:\out" becomes "C:\out\", so "C:\output\a.txt" is rejected and
                // "C:\out\a.txt" passes. The comparison ignores case.
                fullBase += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(fullBase, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
