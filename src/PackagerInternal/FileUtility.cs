/*
 * Static file helpers with no shared state: regex search and in-place regex replacement over a
 * whole file read as UTF-8, recursive directory copy (optionally limited to files
 * ImageUtility.IsImageFile accepts), single-file copy, a Uri-based relative path builder and
 * recursive directory deletion. Each method opens and closes its own streams.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;

namespace PackagerInternal
{
    public class FileUtility
    {
        /// <summary>
        /// searchText is a regular expression, not a literal, so "a.b" also matches "axb".
        /// StreamReader with this constructor still detects and skips a byte order mark.
        /// </summary>
        public static bool FindInFile(string filePath, string searchText)
        {
            // default to UTF8
            UTF8Encoding utf8 = new UTF8Encoding(false); // mark as not requiring Preamble
            StreamReader sr = new StreamReader(filePath,utf8);
            String content = sr.ReadToEnd();
            sr.Close();

            return Regex.IsMatch(content, searchText);
        }
        /// <summary>
        /// Every regex match is replaced, and replaceText may use $1-style group substitutions. A
        /// byte order mark seen on read is dropped, because the writer's UTF8Encoding(false) emits
        /// none.
        /// </summary>
        public static void ReplaceInFile(string filePath, string searchText, string replaceText)
        {
            // default to UTF8
            UTF8Encoding utf8 = new UTF8Encoding(false); // mark as not requiring Preamble
            StreamReader sr = new StreamReader(filePath,utf8);
            String content = sr.ReadToEnd();
            sr.Close();

            content = Regex.Replace(content, searchText, replaceText);
            // default to UTF8
            StreamWriter sw = new StreamWriter(filePath,false,utf8);
            sw.Write(content);
            sw.Close();

        }
        public static void CopyDirectory(string sourceDir, string destinationDir,bool onlyCopyImages)
        {

            // Indexing the last character throws on an empty destinationDir. The trailing
            // separator lets later lines append a bare file name to form a child path.
            if (destinationDir[destinationDir.Length - 1] != Path.DirectorySeparatorChar)
                destinationDir += Path.DirectorySeparatorChar;
            if (!Directory.Exists(destinationDir)) Directory.CreateDirectory(destinationDir);
            string[] fileSystemEntries = Directory.GetFileSystemEntries(sourceDir);

            foreach (string fileSystemEntry in fileSystemEntries)
            {
                // Subdirectories recurse into a same-named child of destinationDir, and existing
                // destination files are overwritten.
                if (Directory.Exists(fileSystemEntry))
                    CopyDirectory(fileSystemEntry, destinationDir + Path.GetFileName(fileSystemEntry),onlyCopyImages);
                else
                {
                    if (onlyCopyImages)
                    {
                        if (ImageUtility.IsImageFile(fileSystemEntry))
                            File.Copy(fileSystemEntry, destinationDir + Path.GetFileName(fileSystemEntry), true);
                    }
                    else
                        File.Copy(fileSystemEntry, destinationDir + Path.GetFileName(fileSystemEntry), true);
                }
            }
        }

        public static void CopyFile(string sourceFile, string destinationDir)
        {
            // A missing source file is ignored without error, and an existing destination file is
            // overwritten.
            if (File.Exists(sourceFile))
            {
                if (!Directory.Exists(destinationDir)) Directory.CreateDirectory(destinationDir);
                string fileName = Path.GetFileName(sourceFile);
                string destinationFile = System.IO.Path.Combine(destinationDir, fileName);
                File.Copy(sourceFile, destinationFile, true);
            }
        }

        /// <summary>
        /// Uri needs absolute paths. Without the trailing separator the folder's last segment would
        /// be read as a file, so C:\a\b\c.txt against C:\a would give a/b/c.txt instead of b/c.txt.
        /// Unescaping turns %20 back into spaces.
        /// </summary>
        public static string GetRelativePath(string filePath, string folder)
        {
            Uri pathUri = new Uri(filePath);
            if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                folder += Path.DirectorySeparatorChar;
            Uri folderUri = new Uri(folder);
            return Uri.UnescapeDataString(folderUri.MakeRelativeUri(pathUri).ToString().Replace('\\', '/'));
        }
        /// <summary>
        /// Deletes depth-first and clears attributes such as read-only before each File.Delete.
        /// Single file failures are ignored and left to the final recursive Directory.Delete.
        /// </summary>
        public static void DeleteDirectory(string path)
        {
            foreach (string directory in Directory.GetDirectories(path))
            {
                DeleteDirectory(directory);
            }

            foreach (string file in Directory.GetFiles(path))
            {
                File.SetAttributes(file, FileAttributes.Normal);
                try { File.Delete(file); }
                catch (Exception) { }
            }

            // On IOException or UnauthorizedAccessException the delete is tried once more, and a
            // second failure reaches the caller.
            try
            {
                Directory.Delete(path, true);
            }
            catch (IOException)
            {
                Directory.Delete(path, true);
            }
            catch (UnauthorizedAccessException)
            {
                Directory.Delete(path, true);
            }
        }
    }
}
