using FileLockerUtil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ZenveVia.Common.Tools
{
	public static class FileUtils
	{
		/// <summary>
		/// Removes the read-only attribute.
		/// </summary>
		/// <param name="file"></param>
		public static void RemoveReadOnlyAttribute(string file)
		{
			var attributes = File.GetAttributes(file);

			// Clears only the read-only bit and keeps every other attribute as it was.
			if (FileAttributes.ReadOnly == (attributes & FileAttributes.ReadOnly))
				File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
		}

		/// <summary>
		/// Determines whether if the file path is absolute or not
		/// </summary>
		/// <param name="relativePathParsed"></param>
		/// <returns></returns>
		public static bool IsFullFilePath(string relativePathParsed)
		{
			// it is not a network path || a relative path always starts with a character not a backslash.
			return Path.IsPathRooted(relativePathParsed) && !relativePathParsed.StartsWith(@"\\");
		}

		/// <summary>Checks if the path of the file is in the Subdirectory (or a subdirectory) of the containingDirectory passed.
		/// <para>Example: FileIsInSubdirectory(@"C:\Temp\Subdir\File.txt",@"C:\Temp") will return true, "File.txt" is in "Subdir" and "Subdir" is in "C:\Temp" </para>
		/// </summary>
		/// <param name="fileName">a File name (with path or relative path), checks if it is in "containingDirectory"</param>
		/// <param name="containingDirectory">Directory to check if "filename" is (or is a subdirectory) in</param>
		/// <returns></returns>
		public static bool FileIsInSubdirectory(string fileName, string containingDirectory)
		{
			if (String.IsNullOrEmpty(fileName)) return false;
			var dirFileName = Path.GetDirectoryName(fileName);
			// The appended separator stops "C:\Temp2\a.txt" from matching "C:\Temp". It also means
			// a file directly inside the directory gives false: "C:\Temp\File.txt" yields
			// directory "C:\Temp", which lacks the trailing separator. The containing directory
			// must be passed without a trailing separator.
			return dirFileName != null && dirFileName.StartsWith(containingDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Makes a path relative like with the unix command "realpath --relative-to $FROM $TO"
		/// </summary>
		/// <param name="directory">converts the path relative to this directory</param>
		/// <param name="file"></param>
		/// <returns></returns>
		/// <remarks>based on http://rosettacode.org/wiki/Find_relative_path#C.23</remarks>
		public static string GetRelativePath(string directory, string file)
		{
			// Relative input is returned unchanged, without being resolved against the directory.
			if (!Path.IsPathRooted(file))
				return file;

			var containingDirectoryUri = new Uri(file);
			// Without the trailing separator the Uri treats the last segment as a file, and the
			// result is computed against its parent. For example, "C:\a\b" and "C:\a\b\c\d.txt"
			// give "c\d.txt".
			if (!directory.EndsWith(Path.DirectorySeparatorChar.ToString(System.Globalization.CultureInfo.InvariantCulture))) directory += Path.DirectorySeparatorChar;
			var rootPathUri = new Uri(Path.GetFullPath(directory));

			// MakeRelativeUri returns forward slashes and percent-escaped characters such as
			// "%20". Both are turned back into a plain path.
			return Uri.UnescapeDataString(rootPathUri.MakeRelativeUri(containingDirectoryUri).ToString().Replace('/', Path.DirectorySeparatorChar));
		}

		public static string GetAbsolutePath(string directory, string file)
		{
			// A rooted file ignores the directory. The result is normalised, so ".." segments are
			// resolved.
			return Path.GetFullPath(Path.IsPathRooted(file) ? file : Path.Combine(directory, file));
		}

		public static void CopyDirectory(string sourceDirName, string destDirName, bool copySubDirs)
		{
			// Get the subdirectories for the specified directory.
			var dir = new DirectoryInfo(sourceDirName);

			// Throws before anything is created at the destination.
			if (!dir.Exists)
				throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);

			// If the destination directory doesn't exist, create it.
			if (!Directory.Exists(destDirName))
				Directory.CreateDirectory(destDirName);

			// Get the files in the directory and copy them to the new location.
			var files = dir.GetFiles();
			foreach (var file in files)
			{
				var temppath = Path.Combine(destDirName, file.Name);
				// Overwrite is off, so an existing destination file throws IOException and leaves
				// a partial copy behind.
				file.CopyTo(temppath, false);
			}

			// If copying subdirectories, copy them and their contents to new location.
			if (copySubDirs)
			{
				var dirs = dir.GetDirectories();
				foreach (var subdir in dirs)
				{
					var temppath = Path.Combine(destDirName, subdir.Name);
					CopyDirectory(subdir.FullName, temppath, copySubDirs);
				}
			}
		}

		/// <summary>
		/// Deletes directory with it contents if exist
		/// </summary>
		/// <param name="directoryPath"></param>
		public static void DeleteDirectoryIfExist(string directoryPath)
		{
			if (Directory.Exists(directoryPath))
			{
				// A missing directory is a no-op.
				DeleteDirectory(directoryPath);
			}
		}

		public static void CleanupDirectoryIfExist(string directoryPath)
		{
			if (Directory.Exists(directoryPath))
			{
				// Only a directory that already existed is recreated empty; a missing one stays
				// missing.
				DeleteDirectory(directoryPath);
				CreateDirectoryIfNotExist(directoryPath);
			}
		}


		/// <summary>
		/// Creates directory if not exist yet
		/// </summary>
		/// <param name="folderPath"></param>
		public static void CreateDirectoryIfNotExist(string folderPath)
		{
			if (!Directory.Exists(folderPath))
			{
				Directory.CreateDirectory(folderPath);
			}
		}

		/// <summary>
		/// Deletes directory, its files and subdirectoies it contains
		/// </summary>
		/// <param name="directoryPath"></param>
		/// <exception cref="UnauthorizedAccessException">One or more directories cannot be deleted. Write access permissions may not be sufficient. Waiting some time may help.</exception>
		public static void DeleteDirectory(string directoryPath)
		{
			// Makes ten guarded attempts 50 ms apart and then one final attempt that lets its
			// exception escape. Only IOException and UnauthorizedAccessException are retried. The
			// plain Exception that DeleteDirectoryInternal throws when a file or subdirectory
			// fails leaves on the first attempt. Each file deletion inside also runs its own
			// retries of up to about 5 s.
			int repeatCounter = 0;

			// Let's make some attempts to try to delete directory.
			do
			{
				try
				{
					DeleteDirectoryInternal(directoryPath);
					return;
				}
				catch (IOException)
				{
				}
				catch (UnauthorizedAccessException)
				{
				}

				// Wait a bit for the other apps finished.
				System.Threading.Thread.Sleep(50);
			} while (++repeatCounter < 10);

			// Last try that will throw exception if then also unsuccessful.
			DeleteDirectoryInternal(directoryPath);
		}


		/// <summary>
		/// Deletes the file by the given path if it exists.
		/// </summary>
		/// <param name="filePath">the path to the file</param>
		public static void DeleteFileIfExist(string filePath)
		{
			if (File.Exists(filePath))
			{
				DeleteFile(filePath);
			}
		}

		/// <summary>
		/// Deletes the file by the given path if it exists.
		/// </summary>
		/// <param name="filePath">the path to the file</param>
		/// <returns></returns>
		public static bool DeleteFileIfExistSafe(string filePath, out string message)
		{
			if (File.Exists(filePath))
			{
				return DeleteFileSafe(filePath, out message);
			}

			// A missing file counts as success, but the message is still set.
			message = "The '" + filePath + "' file does not exist";
			return true;
		}

		/// <summary>
		/// Deletes the file by the given path.
		/// </summary>
		/// <param name="filePath">the path to the file</param>
		/// <exception cref="IOException">
		/// The specified file is in use. or
		/// There is an open handle on the file, and the operating system is Windows XP or earlier. This open handle can result from enumerating directories and files. For more information, see How to enumerate directories and files.
		/// </exception>
		public static void DeleteFile(string filePath)
		{
			Exception exc;
			var result = DeleteFileInternal(filePath, out exc);
			if (!result)
			{
				if (exc == null)
				{
					throw new Exception("Unknown exception of deleting '" + filePath + "' file");
				}
				else
				{
					throw exc;
				}
			}
		}

		/// <summary>
		/// Deletes the file by the given path 
		/// </summary>
		/// <param name="filePath">the path to the file</param>
		/// <returns>true if the file was correctly deleted, false - otherwise</returns>
		public static bool DeleteFileSafe(string filePath, out string message)
		{
			Exception exc;
			var result = DeleteFileInternal(filePath, out exc);
			if (!result)
			{
				// The message is never null on failure, and always null on success.
				message = exc?.Message ?? "Unknown exception";
				return false;
			}
			
			message = null;
			return true;
		}

		/// <summary>
		/// Moves the specified file to a new location. Will overwrite the destination file if it exists.
		/// </summary>
		/// <param name="sourceFileName">the file to move.</param>
		/// <param name="destFileName">the new location of the file</param>
		/// <exception cref="ArgumentException">An empty string (""), the destination file has not been removed since we couldn't detect who owns it.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="sourceFileName" /> or <paramref name="destFileName" /> is null.</exception>
		/// <exception cref="DirectoryNotFoundException">The path specified in <paramref name="sourceFileName" /> or <paramref name="destFileName" /> is invalid.</exception>
		/// <exception cref="FileNotFoundException"><paramref name="sourceFileName" /> was not found.</exception>
		/// <exception cref="System.IO.IOException">An I/O error occurred, such as the destination file already exists or the <paramref name="sourceFileName" /> and the <paramref name="destFileName" /> are the same file.</exception>
		/// <exception cref="NotSupportedException"><paramref name="sourceFileName" /> or <paramref name="destFileName" /> is in an invalid format.</exception>
		/// <exception cref="UnauthorizedAccessException"><paramref name="sourceFileName" /> or <paramref name="destFileName" /> specifies a directory.</exception>
		/// <exception cref="ArgumentException"><paramref name="sourceFileName" /> or <paramref name="destFileName" /> is a zero-length string, contains only white space, or contains one or more invalid characters as defined by <see cref="F:System.IO.Path.InvalidPathChars" />. Or the destination file has not been removed since we couldn't detect who own is.</exception>
		public static void MoveFile(string sourceFileName, string destFileName)
		{
			// File.Move throws when the destination exists, so it is removed first. If that
			// removal fails after its retries, the source is left in place. The two steps are not
			// atomic.
			DeleteFileIfExist(destFileName);
			File.Move(sourceFileName, destFileName);
		}

		/// <summary>
		/// Compares 2 paths ignoring the case.
		/// </summary>
		/// <param name="path1"></param>
		/// <param name="path2"></param>
		/// <returns></returns>
		public static bool PathStringsEqual(string path1, string path2)
		{
			return string.Equals(path1, path2, StringComparison.OrdinalIgnoreCase);
		}

		public static string ReadAllText(string path)
		{
			// FileShare.ReadWrite allows reading a file that another process still has open for
			// writing.
			using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (StreamReader reader = new StreamReader(fs))
			{
				return reader.ReadToEnd();
			}
		}

		public static void WriteAllText(string path, string content)
		{
			CreateDirectoriesAlongFilePath(path);
			
			// FileMode.Create truncates an existing file. FileShare.None keeps other processes out
			// until the writer is disposed.
			using (var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
			using (var writer = new StreamWriter(file))
			{
				writer.Write(content);
			}
		}

		public static async Task WriteAllTextAsync(string path, string content)
		{
			CreateDirectoriesAlongFilePath(path);
			
			using (var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
			using (var writer = new StreamWriter(file))
			{
				await writer.WriteAsync(content).ConfigureAwait(false);
			}
		}
		
		public static async Task WriteAllBytesAsync(string path, byte[] bytes)
		{
			CreateDirectoriesAlongFilePath(path);
			
			using (var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
			{
				await file.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
			}
		}

		public static void WriteAllBytes(string path, byte[] bytes)
		{
			CreateDirectoriesAlongFilePath(path);

			using (var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
			{
				file.Write(bytes, 0, bytes.Length);
			}
		}

		public static void WriteStream(string path, Stream inputStream)
		{
			CreateDirectoriesAlongFilePath(path);

			using (var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
			{
				inputStream.CopyTo(file);
			}
		}

		public static byte[] ReadAllBytes(string path)
		{
			using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				var bytes = new byte[fs.Length];
				var offset = 0;
				int count;
				while (offset < bytes.Length && (count = fs.Read(bytes, offset, bytes.Length - offset)) > 0)
					offset += count;
				return bytes;
			}
		}

		public static long GetAvailableFreeSpace(string path)
		{
			var pathRoot = Path.GetPathRoot(path);
			if (String.IsNullOrEmpty(pathRoot))
				throw new Exception("The path doesn't contain root directory.");

			// Only the drive letter is passed, so for "C:\data\x" the root "C:\" becomes "C". A
			// UNC root starts with '\', which DriveInfo rejects.
			var info = new DriveInfo(pathRoot[0].ToString());
			return info.AvailableFreeSpace;
		}

		#region private methods

		private static bool DeleteFileInternal(string filePath, out Exception lastException)
		{
			var repeatCounter = 0;
			lastException = null;

			// Five attempts with a 1 s sleep after each failure, including the last one, so a
			// persistent failure takes about 5 s.
			while (repeatCounter < 5)
			{
				try
				{
					// Resetting attributes to Normal clears read-only, which File.Delete would
					// otherwise refuse. On a missing path this throws FileNotFoundException, an
					// IOException, and is retried like a lock.
					File.SetAttributes(filePath, FileAttributes.Normal);
					File.Delete(filePath);
					lastException = null;
					return true;
				}
				catch (IOException ex)
				{
					// When the locking processes can be found, their ids and names replace the
					// original error. Otherwise the original exception is kept.
					var processes = FileLockerUtil.FileLockerUtil.WhoIsLockingSafe(filePath, out _);
					lastException = processes != null
						? new Exception("Can't delete the '" + filePath + "' file. It is locked by the process '" + String.Join(", ", processes.Select(p => string.Format("[{0}]{1}", p.Id, p.ProcessName))) + "'")
						: ex;
				}
				catch (UnauthorizedAccessException ex)
				{
					var processes = FileLockerUtil.FileLockerUtil.WhoIsLockingSafe(filePath, out _);
					lastException = processes != null
						? new Exception("Can't delete the '" + filePath + "' file. It is locked by the process '" + String.Join(", ", processes.Select(p => string.Format("[{0}]{1}", p.Id, p.ProcessName))) + "'")
						: ex;
				}
				catch (Exception ex)
				{
					// Any other exception is also retried, and the last one is kept.
					lastException = ex;
				}

				repeatCounter++;
				System.Threading.Thread.Sleep(1000);
			}

			return false;
		}

		private static void DeleteDirectoryInternal(string directoryPath)
		{
			Exception lastException = null;

			// Delete files.
			foreach (var filePath in Directory.GetFiles(directoryPath))
			{
				try
				{
					DeleteFile(filePath);
				}
				catch (Exception exc)
				{
					// The first failure is kept, but deletion of the remaining entries continues.
					if (lastException == null)
						lastException = exc;
				}
			}

			//Recursively remove directories. 
			foreach (var subDirPath in Directory.GetDirectories(directoryPath))
			{
				try
				{
					DeleteDirectoryInternal(subDirPath);
				}
				catch (Exception exc)
				{
					if (lastException == null)
						lastException = exc;
				}
			}

			// We should not continue if there are some exception, because in this case we are going to get an other exception for this directory
			if (lastException != null)
				throw new Exception("Error deleting directory " + directoryPath, lastException);

			// Remove the directory
			Directory.Delete(directoryPath, false);
		}

		public static void CreateDirectoriesAlongFilePath(string filePath)
		{
			CreateDirectoriesAlongDirPath(new FileInfo(filePath).Directory);
		}
		
		private static void CreateDirectoriesAlongDirPath(DirectoryInfo directory)
		{
			// Directories are created from the root down. For "C:\a\b\f.txt" they are C:\, C:\a
			// and C:\a\b, and existing ones are skipped.
			GetDirectoriesFromRoot(directory).ToList().ForEach(dir => CreateDirectoryIfNotExist(dir.FullName));
		}

		private static IEnumerable<DirectoryInfo> GetDirectoriesFromRoot(DirectoryInfo directory)
		{
			return GetDirectoriesFromTop(directory).Reverse();
		}

		private static IEnumerable<DirectoryInfo> GetDirectoriesFromTop(DirectoryInfo directory)
		{
			var dirLocal = directory;
			// Stops after the root, whose Parent is null. A null directory yields nothing.
			while (dirLocal is object)
			{
				yield return dirLocal;
				dirLocal = dirLocal.Parent;
			}
		}
		#endregion
	}

}
