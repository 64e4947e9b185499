// Uploads <folder> to bucket "example" of the stand-in store at <store>, then downloads that
// folder's prefix into <target>.
using CalneVio.Utils.Oss;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <folder> <store> <target>");
    return 2;
}
string folder = Path.GetFullPath(args[0]).TrimEnd('/');
const string bucket = "example";
Directory.CreateDirectory(Path.Combine(args[1], bucket));

bool uploaded = await OssUtils.UploadFolderAsync("key", "secret", args[1], bucket, folder,
    onProgress: p => Console.WriteLine($"upload {p:P0}"));
Console.WriteLine("upload: " + uploaded);

bool downloaded = await OssUtils.DownloadFilesAsync("key", "secret", args[1], bucket, args[2], Path.GetFileName(folder) + "/",
    onProgress: p => Console.WriteLine($"download {p:P0}"));
Console.WriteLine("download: " + downloaded);
return uploaded && downloaded ? 0 : 1;
