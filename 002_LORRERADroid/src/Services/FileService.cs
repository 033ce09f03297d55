// UploadFile is a stand-in: it stands for the phone's upload of a video part to the storage service, which
// does not exist here, and only prints "[upload] <file>". SplitFile and CopyFile do their work for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using LORRERA.Services;

[assembly: Xamarin.Forms.Dependency(typeof(LORRERA.Droid.Services.FileService))]

namespace LORRERA.Droid.Services
{
    public class FileService : IFileService
    {
        /// <summary>Cuts the file into parts of at most MaxFileSizeMB megabytes, written in PathCurrent (else the file's own
        /// folder) as video_part_&lt;file name&gt;.part_&lt;n&gt;.&lt;total&gt;, the names the sync queue groups a video's parts by
        /// (RequestCachedDatabase.GetAllCompletedVideo); returns the parts' names in order.</summary>
        public Task<List<string>> SplitFile(int MaxFileSizeMB, string FileName, string PathCurrent = null)
        {
            return Task.Run(() =>
            {
                var folder = string.IsNullOrEmpty(PathCurrent) ? Path.GetDirectoryName(Path.GetFullPath(FileName)) : PathCurrent;
                Directory.CreateDirectory(folder);
                var name = Path.GetFileName(FileName);
                var buffer = new byte[Math.Max(1, MaxFileSizeMB) * 1024 * 1024];
                var parts = new List<string>();
                using (var input = File.OpenRead(FileName))
                {
                    var total = Math.Max(1, (input.Length + buffer.Length - 1) / buffer.Length);
                    do
                    {
                        int filled = 0, read;
                        while (filled < buffer.Length && (read = input.Read(buffer, filled, buffer.Length - filled)) > 0) filled += read;
                        if (filled == 0 && parts.Count > 0) break;
                        var part = $"video_part_{name}.part_{parts.Count + 1}.{total}";
                        using (var output = File.Create(Path.Combine(folder, part))) output.Write(buffer, 0, filled);
                        parts.Add(part);
                    } while (input.Position < input.Length);
                }
                return parts;
            });
        }

        public Task CopyFile(string from, string to, bool isSelfie)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(to));
            Directory.CreateDirectory(folder);
            File.Copy(from, to, true);
            return Task.CompletedTask;
        }

        public void UploadFile(string FileName) => Console.WriteLine($"[upload] {FileName}");
    }
}
