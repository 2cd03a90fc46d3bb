/*
 * Shrinks an XPS package in place by recompressing its TIFF images. CompressXps reads the entry
 * names and extracts [Content_Types].xml, Resources and Documents/1/Pages into an xpsTemp working
 * folder under tempDir. It converts every TIFF to JPEG at the given quality, or every TIFF to PNG
 * if any TIFF reports alpha, then rewrites references and content types, removes those entries
 * from the zip and adds the working files back uncompressed. All state lives in static fields, so
 * constructing an instance resets the maps shared by every instance. RegisterFileType and AddFile
 * queue extra content types and parts for the same run.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace PackagerInternal
{
    public class XpsUtility
    {
        /// <summary>
        /// Maps entry index to entry name in the package. GetZipEntries fills it, and AddFile
        /// consults it.
        /// </summary>
        private static Dictionary<uint, string> zipEntries;
        /// <summary>
        /// Maps the original TIFF file name to the converted file name, without folders, e.g.
        /// img1.tif to img1.jpg. ConvertResources fills it, and RenameImageReferences uses it.
        /// </summary>
        private static Dictionary<string, string> imagesConverted;
        /// <summary>
        /// Extensions chosen through RegisterFileType, with their content types.
        /// AddPartInfoToContentTypesXml drops those the package already declares and writes the
        /// rest as Default entries.
        /// </summary>
        private static Dictionary<string, string> registeredFileTypes;
        
        /// <summary>
        /// Built once per process by FillDefaultFileTypeList and never reset, unlike the other
        /// maps.
        /// </summary>
        private static Dictionary<string, string> defaultFileTypeList = null;
        /// <summary>
        /// Queued extra parts: local file path to entry name in the zip. AddFile fills it, and
        /// AddLatestFilesToZip writes it.
        /// </summary>
        private static Dictionary<string, string> packageParts;
        
        /// <summary>
        /// Passed as the JPEG Quality encoder parameter when a TIFF is converted to JPEG.
        /// </summary>
        private static long compressionLevel; // range 0-100

       

        /// <summary>
        /// Set to the system temp path by the constructor. Every working path is built by appending
        /// to it and relies on its trailing separator.
        /// </summary>
        public static string tempDir;
        private static string xpsFile = null;
        /// <summary>
        /// One flag for the whole package: once any TIFF reports alpha, all TIFFs become PNG, so
        /// they share a single replacement content type.
        /// </summary>
        private static bool someImageHasAlpha = false;
        private static bool isListFilled = false;

        /// <summary>
        /// Default values for mime-types of some common xps file extension types
        /// </summary>
        private static  void FillDefaultFileTypeList()
        {
            // Keys are lowercase extensions without a dot, and lookups are case-sensitive, so PNG
            // would not match png.
            defaultFileTypeList = new Dictionary<string, string>();
            // http://tools.ietf.org/html/rfc4329
            defaultFileTypeList.Add("js", "application/javascript");

            // http://www.rfc-editor.org/rfc/rfc3023.txt
            defaultFileTypeList.Add("zip", "application/zip");

            defaultFileTypeList.Add("swf", "application/x-shockwave-flash");
            defaultFileTypeList.Add("xhtml", "application/xhtml+xml");
            defaultFileTypeList.Add("pdf", "application/pdf");

            // http://www.ietf.org/rfc/rfc3745.txt
            // http://www.ietf.org/rfc/rfc3745.txt
            defaultFileTypeList.Add("jpg", "image/jpeg");
            defaultFileTypeList.Add("jpeg", "image/jpeg");

            // http://tools.ietf.org/html/rfc2083
            defaultFileTypeList.Add("png", "image/png");
            // http://tools.ietf.org/html/rfc2045
            defaultFileTypeList.Add("gif", "image/gif");

            defaultFileTypeList.Add("bmp", "image/x-ms-bmp");
            defaultFileTypeList.Add("svg", "image/svg+xml");
            defaultFileTypeList.Add("tiff", "image/tiff");

            // http://tools.ietf.org/html/rfc2854
            defaultFileTypeList.Add("htm", "text/html");
            defaultFileTypeList.Add("html", "text/html");

            // http://tools.ietf.org/html/rfc4392
            defaultFileTypeList.Add("xml", "text/xml");
            defaultFileTypeList.Add("css", "text/css");
            defaultFileTypeList.Add("mp4", "video/mp4");
            defaultFileTypeList.Add("mpeg", "video/mpeg");
            isListFilled = true;

        }
        /// <summary>
        /// Only add new file types.
        /// Do not add file types that does not exist in xps package
        /// </summary>
        /// <param name="fileExtension"></param>
        public void RegisterFileType(string fileExtension)
        {
            // Only extensions present in the default list are accepted, each only once. Anything
            // else is silently ignored.
            if ((!registeredFileTypes.ContainsKey(fileExtension)) && (defaultFileTypeList.ContainsKey(fileExtension)))
            {
                string contentType="";

                if (defaultFileTypeList.TryGetValue(fileExtension, out contentType))
                {
                    registeredFileTypes.Add(fileExtension, contentType);
                }
            }
        }

        
        /// <summary>
        /// Provide the full path to the xps file you wish to compress and the TIFF
        /// image compression level (0-100)
        /// 
        /// </summary>
        /// <param name="xpsFilePath"></param>
        /// <param name="compression"></param>
        public XpsUtility(string xpsFilePath, long compression)
        {
            tempDir = System.IO.Path.GetTempPath();
            xpsFile = xpsFilePath;
            compressionLevel = compression;
            // Resets the per-run static state, so a second instance discards the first one's
            // queued parts, registered types and image mappings.
            someImageHasAlpha = false;
            zipEntries = new Dictionary<uint, string>();
            imagesConverted = new Dictionary<string, string>();
            registeredFileTypes = new Dictionary<string, string>();
            packageParts = new Dictionary<string, string>();
            
            if (!isListFilled)
                FillDefaultFileTypeList();
            
        }

        /// <summary>
        /// Extracts all zip entries from xps package and stored the result in dictionary zipEntries
        /// </summary>
        private void GetZipEntries()
        {
            
            
            try
            {
                Console.WriteLine("1. Reading xps data...");
                // Failures here are only logged, so the run goes on into ExtractResources, which
                // reopens the package.
                ZipStorer zip = ZipStorer.Open(xpsFile, FileAccess.Read);
                   List<ZipStorer.ZipFileEntry> xps_parts = zip.ReadCentralDir();
                // set encoding to UTF-8


                zip.EncodeUTF8 = true;
                    zipEntries = new Dictionary<uint, string>();
                    int i=0;
                    
                    foreach (ZipStorer.ZipFileEntry entry in xps_parts)
                    {
                        
                        // Keys are consecutive indices in central-directory order, starting at 0.
                        zipEntries.Add((uint)i, entry.FilenameInZip);
                        i++;
                    }

                zip.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine("Unable to open package!");
            }
        }
        /// <summary>
        /// Extracts all resources from xps-file to temporary directory - but only the files
        /// we want to use in our compression scheme.
        /// </summary>
        private void ExtractResources()
        {
            // opens zip and enumerates through each zip part.
            // 1. Copies [Content_Types].xml to tempDir
            // 2. Copies resources to tempDir
            // 3. Copies Documents/1/Pages/*.* to tempDir

            try
            {
                Console.WriteLine("2. Extracting resources...");
                // Leftovers of an earlier run are removed first, because AddLatestFilesToZip adds
                // every file found under the working folder.
                if (Directory.Exists(tempDir + "MirevexTemp/xpsTemp/"))
                {
                    FileUtility.DeleteDirectory(tempDir + "MirevexTemp/xpsTemp/");
                }
                ZipStorer zip = ZipStorer.Open(xpsFile, FileAccess.Read);
                List<ZipStorer.ZipFileEntry> xps_parts = zip.ReadCentralDir();
                // set encoding to UTF-8
                
                zip.EncodeUTF8 = true;
                // zipEntries is replaced by an empty map here and not refilled, so AddFile's
                // duplicate check sees no names after this point.
                zipEntries = new Dictionary<uint, string>();
                foreach (ZipStorer.ZipFileEntry entry in xps_parts)
                {
                    // Entries whose names resolve outside the working folder, for example through
                    // ../ segments, are skipped and not extracted.
                    if (!IsInsideFolder(tempDir + "MirevexTemp/xpsTemp/", tempDir + "MirevexTemp/xpsTemp/" + entry.FilenameInZip))
                    {
                        Console.WriteLine("Skipping entry: " + entry.FilenameInZip);
                        continue;
                    }

                    // Extract [Content_Types].xml
                    if (entry.FilenameInZip.ToLower().Contains("[Content_Types].xml".ToLower()))
                    {
                        // The filters use case-insensitive substring tests. A name containing
                        // Resources/ anywhere therefore matches, and an entry passing two filters
                        // is extracted twice to the same path.
                        zip.ExtractFile(entry, tempDir + "MirevexTemp/xpsTemp/" + entry.FilenameInZip);
                    }
                    // Extract resources
                    if (entry.FilenameInZip.ToLower().Contains("Resources/".ToLower()))
                    {
                        zip.ExtractFile(entry, tempDir + "MirevexTemp/xpsTemp/" + entry.FilenameInZip);
                    }

                    // Extract pages
                    if (entry.FilenameInZip.ToLower().Contains("Documents/1/Pages/".ToLower()))
                    {
                        zip.ExtractFile(entry, tempDir + "MirevexTemp/xpsTemp/" + entry.FilenameInZip);
                    }

                }
                zip.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine("Unable to open package!");
                // Rethrowing stops CompressXps before any entry is deleted from the package.
                throw;
            }
        }

        

        /// <summary>
        /// GetFullPath resolves .. segments before the comparison, and the appended separator keeps
        /// a sibling such as xpsTempX from passing the prefix test. E.g. base C:\T\xpsTemp\ with
        /// path C:\T\xpsTemp\..\a.txt resolves to C:\T\a.txt and returns false. Any exception, such
        /// as one for invalid path characters, also gives false.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            try
            {
                string fullBase = Path.GetFullPath(baseDir);
                if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    fullBase += Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // the extracted [Content_Types].xml: the one part it is, or the pieces in its folder
        private static string[] GetContentTypesParts()
        {
            // [Content_Types].xml may be extracted as a single file or, under OPC interleaving, as
            // a folder of [n].piece files ending in an [n].last.piece. Both forms are handled, and
            // an empty array results when neither exists.
            if (File.Exists(tempDir + "MirevexTemp/xpsTemp/[Content_Types].xml"))
            {
                return new string[] { tempDir + "MirevexTemp/xpsTemp/[Content_Types].xml" };
            }
            if (Directory.Exists(tempDir + "MirevexTemp/xpsTemp/[Content_Types].xml"))
            {
                return Directory.GetFileSystemEntries(tempDir + "MirevexTemp/xpsTemp/[Content_Types].xml");
            }
            return new string[0];
        }

        /// <summary>
        /// Must run before ConvertResources, because one package-wide flag picks the output format.
        /// Only this method sets the flag, and only the constructor clears it.
        /// </summary>
        private void CheckIfAnyImageHasAlpha()
        {
            if (Directory.Exists(tempDir + "MirevexTemp/xpsTemp/Resources"))
            {
                string[] fileSystemEntries = Directory.GetFiles(tempDir + "MirevexTemp/xpsTemp/Resources", "*", SearchOption.AllDirectories);

                foreach (string imageFileName in fileSystemEntries)
                {
                    if (ImageUtility.IsTiffFile(imageFileName))
                    {
                        // Only TIFF files are tested. The loop continues after a hit, but the
                        // outcome no longer changes.
                        if (ImageUtility.HasAlpha(imageFileName))
                        {
                            someImageHasAlpha = true;
                        }
                    }
                }
            }
        }
        private void ConvertResources()
        {
            Console.WriteLine("3. Compressing resources...");
            if (Directory.Exists(tempDir + "MirevexTemp/xpsTemp/Resources"))
            {
                string[] fileSystemEntries = Directory.GetFiles(tempDir + "MirevexTemp/xpsTemp/Resources", "*", SearchOption.AllDirectories);

                foreach (string imageFileName in fileSystemEntries)
                {
                    // Resources that are not TIFF are left as they are.
                    if (ImageUtility.IsTiffFile(imageFileName))
                    {
                        if (someImageHasAlpha)
                        {
                            
                            // The output keeps the folder and base name, e.g. Resources/img1.tif
                            // becomes Resources/img1.png.
                            string newImageFileName = Path.GetDirectoryName(imageFileName) + "/" + Path.GetFileNameWithoutExtension(imageFileName) + ".png";
                            if (ImageUtility.ConvertTiffToPng(imageFileName, newImageFileName))
                            {
                                // Mapping keys are bare file names, so two TIFFs with the same
                                // name in different subfolders make Add throw ArgumentException. A
                                // failed conversion leaves the TIFF in place and unmapped.
                                imagesConverted.Add(Path.GetFileName(imageFileName), Path.GetFileName(newImageFileName));

                                // remove uncompressed files
                                try
                                {
                                    File.Delete(imageFileName);
                                }
                                catch (Exception)
                                {
                                    // When deletion fails, both the TIFF and its converted copy
                                    // stay in Resources and are both added back to the package.
                                    Console.WriteLine("Failed to delete: " + imageFileName);                                
                                }
                                
                            }
                        }
                        else
                        {
                            
                            string newImageFileName = Path.GetDirectoryName(imageFileName) + "/" + Path.GetFileNameWithoutExtension(imageFileName) + ".jpg";
                            // The JPEG branch uses compressionLevel as quality. As in the PNG
                            // branch, success records the mapping and deletes the TIFF.
                            if (ImageUtility.ConvertTiffToJpeg(imageFileName, newImageFileName, compressionLevel))
                            {
                                imagesConverted.Add(Path.GetFileName(imageFileName), Path.GetFileName(newImageFileName));

                                // remove uncompressed files
                                try
                                {
                                    File.Delete(imageFileName);
                                }
                                catch (Exception)
                                {
                                    Console.WriteLine("Failed to delete: " + imageFileName);
                                    
                                }

                                
                            }
                        }
                    }
                }
                

            }
        }
        private void RenameImageReferences()
        {
            Console.WriteLine("4. Modifying xps mappings...");

            // Both forms are checked because the content types may be one file or a folder of
            // pieces.
            if (Directory.Exists(tempDir + "MirevexTemp/xpsTemp/[Content_Types].xml") || File.Exists(tempDir + "MirevexTemp/xpsTemp/[Content_Types].xml"))
            {
                UTF8Encoding utf8 = new UTF8Encoding(false); // mark as not requiring Preamble

                // for files in [Content_Types].xml, or the one part it is
                string[] fileSystemEntries = GetContentTypesParts();
                foreach (string currentFile in fileSystemEntries)
                {
                    StreamReader sr = new StreamReader(currentFile, utf8);
                    String content = sr.ReadToEnd();
                    sr.Close();
                    foreach (KeyValuePair<string, string> imageMapping in imagesConverted)
                    {
                        string replaceFrom = imageMapping.Key;
                        string replaceTo = imageMapping.Value;
                        // Prefixing / limits matches to a name that follows a path separator, so
                        // /img1.tif becomes /img1.jpg while /ximg1.tif is untouched.
                        content = content.Replace("/" + replaceFrom, "/" + replaceTo);
                    }

                    // Every image/tiff content type is switched to the single format chosen for
                    // all TIFFs, which keeps the declarations consistent with the converted files.
                    if (someImageHasAlpha)
                    {
                        content = Regex.Replace(content, "image/tiff", "image/png");
                    }
                    else
                    {
                        content = Regex.Replace(content, "image/tiff", "image/jpeg");
                    }
                    
                    
                    // write content to file
                    // default to UTF8
                    StreamWriter sw = new StreamWriter(currentFile, false, utf8);
                    sw.Write(content);
                    sw.Close();
                }
            }

            if (Directory.Exists(tempDir + "MirevexTemp/xpsTemp/Documents/1/Pages"))
            {
                UTF8Encoding utf8 = new UTF8Encoding(false); // mark as not requiring Preamble

                // for files in Documents/1/Pages directory
                string[] fileSystemEntries = Directory.GetFiles(tempDir + "MirevexTemp/xpsTemp/Documents/1/Pages","*",SearchOption.AllDirectories);
                // Page files include the _rels subfolder, so relationship targets get the same
                // file name replacements. No content type rewriting happens here.
                foreach (string currentFile in fileSystemEntries)
                {
                    StreamReader sr = new StreamReader(currentFile,utf8);
                    String content = sr.ReadToEnd();
                    sr.Close();
                    foreach (KeyValuePair<string, string> imageMapping in imagesConverted)
                    {
                        string replaceFrom = imageMapping.Key;
                        string replaceTo = imageMapping.Value;
                        content = content.Replace("/" + replaceFrom, "/" + replaceTo);
                    }

                    // write content to file
                    // default to UTF8
                    StreamWriter sw = new StreamWriter(currentFile, false, utf8);
                    sw.Write(content);
                    sw.Close();
                }
            }


        }
        private void DeleteExistingZipEntries()
        {
            Console.WriteLine("5. Deleting old resources from xps...");

            ZipStorer zip = ZipStorer.Open(xpsFile, FileAccess.Write);
            zip.EncodeUTF8 = true;
            List<ZipStorer.ZipFileEntry> xps_parts = zip.ReadCentralDir();

            List<ZipStorer.ZipFileEntry> xps_parts_Remove = new List<ZipStorer.ZipFileEntry>();

            foreach (ZipStorer.ZipFileEntry entry in xps_parts)
            {

                // These prefixes are case-sensitive, unlike the case-insensitive substring filters
                // used for extraction. The [Content_Types].xml prefix also catches every piece
                // entry inside its folder.
                if (entry.FilenameInZip.StartsWith("[Content_Types].xml"))
                {
                    xps_parts_Remove.Add(entry);
                }
                
                if (entry.FilenameInZip.StartsWith("Resources/"))
                {
                    xps_parts_Remove.Add(entry);
                }

                if (entry.FilenameInZip.StartsWith("Documents/1/Pages/"))
                {
                    xps_parts_Remove.Add(entry);
                }
            }

            // The zip is passed by reference, so RemoveEntries may replace the variable, and Close
            // then acts on whatever it holds.
            ZipStorer.RemoveEntries(ref zip, xps_parts_Remove);
            zip.Close();

            

        }

        private void AddLatestFilesToZip()
        {
            // add resources
            Console.WriteLine("6. Adding latest resources to xps...");
            ZipStorer zip = ZipStorer.Open(xpsFile, FileAccess.Write);
            zip.EncodeUTF8 = true;
            try
            {
                foreach (string typePart in GetContentTypesParts())
                {
                    // Entry names are paths relative to the working folder, e.g.
                    // xpsTemp/[Content_Types].xml/[3].last.piece becomes
                    // [Content_Types].xml/[3].last.piece. Everything is added with Store, so no
                    // deflate compression is applied.
                    zip.AddFile(ZipStorer.Compression.Store, typePart, typePart.Substring((tempDir + "MirevexTemp/xpsTemp/").Length), "");
                }
                if (Directory.Exists(tempDir + "MirevexTemp/xpsTemp/Resources"))
                {
                    string[] fileSystemEntries = Directory.GetFiles(tempDir + "MirevexTemp/xpsTemp/Resources", "*", SearchOption.AllDirectories);
                
                    foreach (string imageFileName in fileSystemEntries)
                    {
                        // Resources are collected from all subfolders and named under Resources/
                        // with their relative path kept.
                        zip.AddFile(ZipStorer.Compression.Store, imageFileName, "Resources/" + imageFileName.Substring((tempDir + "MirevexTemp/xpsTemp/Resources/").Length), "");
                    
                    }
                }
            
            
                if (Directory.Exists(tempDir + "MirevexTemp/xpsTemp/Documents/1/Pages"))
                {
                    // add pages
                    string[] fileSystemEntries = Directory.GetFiles(tempDir + "MirevexTemp/xpsTemp/Documents/1/Pages","*",SearchOption.TopDirectoryOnly);
                    // Pages are taken from the top folder only, and the _rels subfolder is added
                    // separately below.
                    foreach (string pageFileName in fileSystemEntries)
                    {

                        zip.AddFile(ZipStorer.Compression.Store, pageFileName, "Documents/1/Pages/" + Path.GetFileName(pageFileName), "");
                    }
                }
                if (Directory.Exists(tempDir + "MirevexTemp/xpsTemp/Documents/1/Pages/_rels"))
                {
                    // add pages rels
                    string[] fileSystemEntries = Directory.GetFiles(tempDir + "MirevexTemp/xpsTemp/Documents/1/Pages/_rels", "*", SearchOption.TopDirectoryOnly);
                    foreach (string relsFileName in fileSystemEntries)
                    {
                        zip.AddFile(ZipStorer.Compression.Store, relsFileName, "Documents/1/Pages/_rels/" + Path.GetFileName(relsFileName), "");
                    }
                }

                // Queued parts go in last. An error on any one of them is ignored, so the
                // remaining parts and the Close still run.
                foreach (KeyValuePair<string, string> packagePart in packageParts)
                {
                    try
                    {
                        string filePath = packagePart.Key;
                        string fileNameInZip = packagePart.Value;
                        zip.AddFile(ZipStorer.Compression.Store, filePath, fileNameInZip, "");
                    }
                    catch (Exception)
                    { 
                    }
                }
            }
            finally
            {
                zip.Close();
            }
        }
        /// <summary>
        /// Does nothing unless AddFile queued at least one part, so registered file types alone are
        /// never written.
        /// </summary>
        private void AddPartInfoToContentTypesXml()
        {
            // search for "NN.last.piece" in [Content_Types] to be able to determine correct indexes
            // and naming convention for additional last.pieces (we need to add this to provide our own changes to the [Content_Types].xml mapping file
            if ((packageParts != null) && (packageParts.Count > 0))
            {
                // Matches piece names such as [2].last.piece and captures the number.
                string pattern = @"\[(\d+)\]\.last\.piece";
                string newPieceTempFile = "";
                string newLastPieceTempFile = "";

                bool xmlMappingExists = File.Exists(tempDir + "MirevexTemp/xpsTemp/[Content_Types].xml");
                // a file type that the package declares already is not declared twice
                string declaredTypes = "";
                // All content type text is read first. An extension already declared as
                // Extension="png" anywhere, in any letter case, is then removed from
                // registeredFileTypes so it is not added twice.
                foreach (string typePart in GetContentTypesParts())
                {
                    declaredTypes += File.ReadAllText(typePart);
                }
                // Iterating over a copy of the keys allows removal from the dictionary inside the
                // loop.
                foreach (string fileExtension in new List<string>(registeredFileTypes.Keys))
                {
                    if (declaredTypes.IndexOf("Extension=\"" + fileExtension + "\"", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        registeredFileTypes.Remove(fileExtension);
                    }
                }
                if (xmlMappingExists)
                {
                    string defaults = "";
                    foreach (KeyValuePair<string, string> contentPart in registeredFileTypes)
                    {
                        defaults += "<Default Extension=\"" + contentPart.Key + "\" ContentType=\"" + contentPart.Value + "\" />";
                    }
                    // ReplaceInFile treats the pattern as a regex. </Types> contains no special
                    // characters, so the Default elements are inserted just before the closing
                    // tag.
                    FileUtility.ReplaceInFile(tempDir + "MirevexTemp/xpsTemp/[Content_Types].xml", "</Types>", defaults + "</Types>");
                }
                // In the folder form, a new piece holding the Default elements is placed just
                // before the last piece, so they come ahead of that piece's content.
                if (Directory.Exists(tempDir + "MirevexTemp/xpsTemp/[Content_Types].xml"))
                {
                    // The entry list is taken once, so the renamed last piece created inside the
                    // loop is not matched again.
                    string[] fileSystemEntries = Directory.GetFileSystemEntries(tempDir + "MirevexTemp/xpsTemp/[Content_Types].xml");
                    foreach (string fileEntryName in fileSystemEntries)
                    {
                        if (Regex.IsMatch(fileEntryName, pattern, RegexOptions.IgnoreCase))
                        {
                            // Parse [..] containing a number >= 0 and create two additional filenames (of type NN.last.piece or NN.piece), 
                            // where NN matches "lastest" part index added with +1

                            Regex r = new Regex(pattern, RegexOptions.IgnoreCase);

                            // Match the regular expression pattern against a text string.
                            Match m = r.Match(fileEntryName);
                            if (m.Success)
                            {
                                if (m.Groups.Count > 0)
                                {
                                    Group g = m.Groups[1];
                                    UTF8Encoding utf8 = new UTF8Encoding(false);

                                    uint piece_number=0;
                                    uint last_piece_number = 0;
                                    
                                    UInt32.TryParse(g.ToString(), out piece_number);
                                    // Example: [2].last.piece is copied to [3].last.piece and
                                    // deleted, and a fresh [2].piece is written with the Default
                                    // lines, so the new piece takes the old last piece's place in
                                    // order.
                                    last_piece_number = piece_number+1;
                                    
                                    newPieceTempFile = "[" + piece_number + "].piece";
                                    newLastPieceTempFile = "[" + last_piece_number + "].last.piece";


                                    Console.WriteLine("New file is: " + newPieceTempFile);
                                    Console.WriteLine("New last piece is: " + newLastPieceTempFile);

                                    // Copying with overwrite and then deleting the source acts as
                                    // a rename that tolerates an existing target.
                                    File.Copy(fileEntryName, Path.GetDirectoryName(fileEntryName) + "/" + newLastPieceTempFile,true);
                                    File.Delete(fileEntryName);

                                    // Last add new piece reference
                                    // delete temp file if it already exists
                                    if (File.Exists(Path.GetDirectoryName(fileEntryName) + "/" + newPieceTempFile))
                                    {
                                        // Any stale file of the same name is removed so the
                                        // append-mode writer starts from an empty file.
                                        File.Delete(Path.GetDirectoryName(fileEntryName) + "/" + newPieceTempFile);
                                    }

                                    // create new temp file
                                    TextWriter tw = new StreamWriter(Path.GetDirectoryName(fileEntryName) + "/" + newPieceTempFile,true,utf8);
                                    
                                    foreach (KeyValuePair<string, string> contentPart in registeredFileTypes)
                                    {
                                        tw.WriteLine("<Default Extension=\"" + contentPart.Key + "\" ContentType=\"" + contentPart.Value + "\" />");
                                    }
                                    
                                    tw.Close();
                                }
                            }
                        }
                    }
                }            
            }
        }

        /// <summary>
        /// 1. Reads all zip entries from package
        /// 2. Extracts resources to TEMP xps dir
        /// 3. Converts tiff resources to png|jpgs
        /// 4. Overrides content-type references
        /// 5. Deletes old resources from original xps package
        /// 6. Adds resources from TEMP xps dir to xps package
        /// </summary>
        public void CompressXps()
        {
            GetZipEntries(); // 1. Reads all zip entries from package
            ExtractResources(); //2. Extracts resources to TEMP xps dir

            // Must precede ConvertResources, whose mappings RenameImageReferences then applies.
            CheckIfAnyImageHasAlpha();
            ConvertResources(); // 3. Converts tiff resources to png|jpgs
            
            RenameImageReferences(); //4. Overrides content-type references
            // Old entries are removed before AddLatestFilesToZip adds the working files back under
            // the same names.
            DeleteExistingZipEntries();//5. Deletes old resources from original xps package
            
            // Writes the extra Default types into the working copy before it is added back to the
            // zip.
            AddPartInfoToContentTypesXml();
            AddLatestFilesToZip();//6. Adds resources from TEMP xps dir to xps package
        }

        /// <summary>
        /// Queues a file to be added during CompressXps. It is skipped when fileNameInZip is a name
        /// in zipEntries or filePath does not exist, and queuing the same filePath twice makes
        /// packageParts.Add throw ArgumentException.
        /// </summary>
        public void AddFile(string filePath, string fileNameInZip, string packagePartInfo)
        {
            // check if file already exists 
            if (zipEntries.ContainsValue(fileNameInZip) == false)
            {
                if (File.Exists(filePath))
                {
                    packageParts.Add(filePath, fileNameInZip);
                }
            }
        }
    }
}
