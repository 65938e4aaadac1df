/*
 * Asynchronous contract for deleting files and directories, writing bytes to a file, and creating,
 * extracting and counting the entries of zip archives. Extraction returns each file name paired
 * with its destination path.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Meltelix.Core.Infrastructure
{
	public interface IFileHelper
	{
		Task DeleteFile(string filePath);
		Task DeleteDirectory(string directoryPath);
		Task SaveByteArrayToFile(byte[] bytes, string filePath);
		Task<List<(string fileName, string destinationPath)>> ExtractZipFileToDirectory(string zipFilePath, string destinationDirectory);
		Task<bool> CreateZipFromDirectory(string sourceDirectory, string zipFilePath);
		Task<int> GetItemsCountInZip(string zipFilePath);
	}
}
