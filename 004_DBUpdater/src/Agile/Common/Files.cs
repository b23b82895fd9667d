using System;
using System.IO;

namespace Agile.Common
{
    public static class Files
    {
        public delegate void PerformActionOnDirectory(DirectoryInfo directory);

        public delegate void PerformActionOnFile(FileInfo file);

        /// <summary>
        /// Performs the action on the directory itself and then on every directory below it.
        /// </summary>
        public static void LoopThroughSubDirectories(DirectoryInfo directory, PerformActionOnDirectory action)
        {
            LoopThroughSubDirectories(directory, action, null);
        }

        /// <summary>
        /// As above, skipping any directory named excludedDirectoryName and all that is below it.
        /// </summary>
        public static void LoopThroughSubDirectories(DirectoryInfo directory, PerformActionOnDirectory action, string excludedDirectoryName)
        {
            action(directory);
            foreach (DirectoryInfo subDirectory in directory.GetDirectories())
            {
                if (subDirectory.Name != excludedDirectoryName)
                    LoopThroughSubDirectories(subDirectory, action, excludedDirectoryName);
            }
        }

        /// <summary>
        /// Performs the action on each file directly in the directory.
        /// </summary>
        public static void GoThroughFilesIn(DirectoryInfo directory, PerformActionOnFile action)
        {
            foreach (FileInfo file in directory.GetFiles())
                action(file);
        }

        public static string GetFileContents(FileInfo file)
        {
            return File.ReadAllText(file.FullName);
        }

        /// <summary>
        /// Compares the file's extension, without its dot, ignoring case.
        /// </summary>
        public static bool IsTheRightFileType(FileInfo file, string fileType)
        {
            return string.Equals(file.Extension.TrimStart('.'), fileType, StringComparison.OrdinalIgnoreCase);
        }
    }
}
