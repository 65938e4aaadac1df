/*
 * Implements IFileHelper mostly with synchronous System.IO calls wrapped in completed tasks. Only
 * SaveByteArrayToFile and GetItemsCountInZip use async streams. Deletes do nothing for missing
 * paths, and directory deletion is recursive. Zip handling works on file entries only: extraction
 * flattens entries into one folder by file name, packing takes a directory's top-level files, and
 * counting skips directory entries, matching the extraction list.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace Meltelix.Core.Infrastructure
{
    internal class FileHelper : IFileHelper
    {
        public Task DeleteFile(string filePath)
        {
            if (File.Exists(filePath)) File.Delete(filePath);

            return Task.CompletedTask;
        }

        public Task DeleteDirectory(string directoryPath)
        {
            if (Directory.Exists(directoryPath)) Directory.Delete(directoryPath, true);

            return Task.CompletedTask;
        }

        public async Task SaveByteArrayToFile(byte[] bytes, string filePath)
        {
            var directoryName = Path.GetDirectoryName(filePath);
            // filePath needs a directory part, because a bare file name gives an empty directory
            // name, which CreateDirectory rejects.
            if (!Directory.Exists(directoryName)) Directory.CreateDirectory(directoryName);

            // FileMode.Create overwrites an existing file, and FileShare.None blocks other readers
            // and writers while it is open.
            await using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
            await fileStream.WriteAsync(bytes, 0, bytes.Length);
        }

        public Task<List<(string fileName, string destinationPath)>> ExtractZipFileToDirectory(string zipFilePath,
            string destinationDirectory)
        {
            var filesList = new List<(string fileName, string destinationPath)>();

            Directory.CreateDirectory(destinationDirectory);

            using var archive = ZipFile.OpenRead(zipFilePath);
            foreach (var entry in archive.Entries)
            {
                // entry.Name drops the entry's folder path, so files from subfolders land directly
                // in destinationDirectory. Same-named files overwrite each other, and each one is
                // still listed.
                var entryFullPath = Path.Combine(destinationDirectory, entry.Name);

                var entryDirectoryName = Path.GetDirectoryName(entryFullPath);
                if (!string.IsNullOrEmpty(entryDirectoryName)) Directory.CreateDirectory(entryDirectoryName);

                // Directory entries have an empty Name and are skipped.
                if (!string.IsNullOrEmpty(entry.Name))
                {
                    entry.ExtractToFile(entryFullPath, true);
                    filesList.Add((Path.GetFileName(entry.Name), entryFullPath));
                }
            }

            return Task.FromResult(filesList);
        }

        public Task<bool> CreateZipFromDirectory(string sourceDirectory, string zipFilePath)
        {
            var zipFileDirectory = Path.GetDirectoryName(zipFilePath);
            if (!Directory.Exists(zipFileDirectory)) Directory.CreateDirectory(zipFileDirectory);

            using var fs = new FileStream(zipFilePath, FileMode.Create,
                FileAccess.Write, FileShare.None);
            using var archive = new ZipArchive(fs, ZipArchiveMode.Create,
                false);
            // GetFiles is not recursive, so subfolders are left out and each entry name is just
            // the file name.
            var files = Directory.GetFiles(sourceDirectory);

            foreach (var file in files)
            {
                var relativeName = Path.GetRelativePath(sourceDirectory, file);
                var entry = archive.CreateEntry(relativeName, CompressionLevel.Optimal);
                using var entryStream = new FileStream(file, FileMode.Open,
                    FileAccess.Read, FileShare.Read);
                using var zipEntryStream = entry.Open();
                entryStream.CopyTo(zipEntryStream);
            }

            // The zip file exists as soon as its FileStream opens, so this is true whenever no
            // exception occurred; the archive is completed when the using declarations dispose at
            // method end.
            return Task.FromResult(File.Exists(zipFilePath));
        }

        public async Task<int> GetItemsCountInZip(string zipFilePath)
        {
            var count = 0;
            await using var fs = new FileStream(zipFilePath, FileMode.Open, FileAccess.Read);
            using var archive = new ZipArchive(fs, ZipArchiveMode.Read);
            foreach (var entry in archive.Entries)
                if (!string.IsNullOrEmpty(entry.Name))
                    count++;

            return count;
        }
    }
}
