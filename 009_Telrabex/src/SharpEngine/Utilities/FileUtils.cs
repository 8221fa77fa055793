using System;
using System.Collections.Generic;
using System.IO;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// FileUtils class provides methods for working with file paths.
/// </summary>
public static class FileUtils
{
	private static List<string>? _globalFileSearchPaths;

	/// <summary>
	/// Gets a list of search paths that are used by the <see cref="CommonFileNotFoundResolver"/>.
	/// </summary>
	public static List<string> GlobalFileSearchPaths
	{
		get => _globalFileSearchPaths ??= new List<string>();
	}

	/// <summary>
	/// Fixes the directory separator characters in the specified file path to match the system's directory separator character.
	/// </summary>
	/// <param name="filePath">The file path to be fixed.</param>
	public static string FixDirectorySeparator(string filePath)
	{
		if (Path.DirectorySeparatorChar == '\\')
			return filePath.Replace('/', '\\');
		else
			return filePath.Replace('\\', '/');
	}


	/// <summary>
	/// Gets or sets whether file is find at the application base directory (usually the top executable location).
	/// <para>
	/// If it is not found (and this property is true), then this method tries to find the file in the application base directory.
	/// </para>
	/// </summary>
	public static bool ResolveFileInApplicationBaseDirectory = true;


	/// <summary>
	/// Method that can be used to resolve a file path in a common way if the specified filePath is not found.
	/// <para>
	/// This method first calls <see cref="FixDirectorySeparator"/> on the original filePath and then looks for the file in the following possitions
	/// (only in case the file in the original location is not found): 
	/// </para>
	/// <para>
	/// 1. the full path to the resolved file name with the '/' and '\' swapped (if '\' then it is swapped to '/' and vice versa)
	/// </para>
	/// <para>
	/// 2. if <see cref="ResolveFileInApplicationBaseDirectory"/> is true: in the top application base directory or by using the same sub-directory location as in the original location
	/// </para>
	/// <para>
	/// 3. if <see cref="ResolveFileInApplicationBaseDirectory"/> is true: in the top application base directory
	/// </para>
	/// <para>
	/// 4. in any directory in the <see cref="GlobalFileSearchPaths"/> list 
	/// </para>
	/// Examples: 
	/// <para>
	/// Search for file: "YourFilePath/File.obj" or "YourFilePath\File.obj"
	/// </para>
	/// <para>
	/// 1. Swapped: "YourFilePath\File.obj" or "YourFilePath/File.obj"
	/// </para>
	/// <para>
	/// 2. Application base directory: "ApplicationBaseDirectory/YourFilePath/File.obj" or "ApplicationBaseDirectory\YourFilePath\File.obj"
	/// </para>
	/// <para>
	/// 3. Top Application base directory: "ApplicationBaseDirectory/File.obj" or "ApplicationBaseDirectory\File.obj"
	/// </para>
	/// <para>
	/// 4. one of the <see cref="GlobalFileSearchPaths"/> directories: "[GlobalFileSearchPaths]/File.obj" or "[GlobalFileSearchPaths]\File.obj"
	/// </para>
	/// </summary>
	/// <param name="filePath">The file path to be resolved.</param>
	/// <returns>True if the file path was resolved successfully; otherwise, false.</returns>
	public static bool CommonFileNotFoundResolver(ref string filePath)
	{
		var fixedPath = FixDirectorySeparator(filePath);

		if (File.Exists(fixedPath))
		{
			filePath = fixedPath;
			return true;
		}

		if (ResolveFileInApplicationBaseDirectory && !Path.IsPathRooted(filePath))
		{
			// Try application base directory
			fixedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FixDirectorySeparator(filePath));

			if (File.Exists(fixedPath))
			{
				filePath = fixedPath;
				return true;
			}
		}


		// We did not find the file by using full relative path

		// Try to find the file in the same directory where executable is located or GlobalFileSearchPaths directory
		var fileName = Path.GetFileName(FixDirectorySeparator(filePath));

		if (ResolveFileInApplicationBaseDirectory)
		{
			fixedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);

			if (File.Exists(fixedPath))
			{
				filePath = fixedPath;
				return true;
			}
		}

		if (_globalFileSearchPaths != null)
		{
			// Try the _globalFileSearchPaths
			for (var i = 0; i < _globalFileSearchPaths.Count; i++)
			{
				fixedPath = Path.Combine(_globalFileSearchPaths[i], fileName);
				fixedPath = FixDirectorySeparator(fixedPath);

				if (File.Exists(fixedPath))
				{
					filePath = fixedPath;
					return true;
				}
			}
		}

		return false;
	}
}
