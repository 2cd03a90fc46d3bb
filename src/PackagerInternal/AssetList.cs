/*
 * Turns a list of media assets into enhanced content for a packaged book. InitializeComponents
 * sets the static temp paths and builds a temp tree seeded from the application's Templates
 * folder. CollectAssets copies each asset's files into that tree under random names and adds one
 * placement entry per asset to OverlayContent.xml or VideoContent.xml. EmbedDataInBlioPackage adds
 * source-folder files, thumbnails and the whole temp tree to the package, compresses it and copies
 * it to the destination. DeleteComponents tidies the destination and removes the temp root. The
 * static paths are shared by all instances, so every step relies on InitializeComponents having
 * run first.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using System.Text;

namespace PackagerInternal
{
    /// <summary>
    /// Holds the asset list in serialized form with root element AssetList, and Items exposes the
    /// entries as repeated Asset elements. XmlSerializer also maps the public instance fields
    /// sourceDir, destDir and destFileName, but not the static fields. sourceDir and destDir are
    /// joined directly to file names, so each is expected to end in a separator.
    /// </summary>
    [XmlRoot("AssetList")]
    public class AssetList
    {
        /// <summary>
        /// Backing store for Items and AddAsset, holding Asset objects in insertion order.
        /// CollectAssets processes them in that order, so it also sets the order of the overlay and
        /// video IDs.
        /// </summary>
        private ArrayList listAssets;
        /// <summary>
        /// Folder of the running assembly, with a trailing slash; SetupAssetTempDir looks for
        /// Templates under it. Like the other static paths, InitializeComponents sets it and every
        /// instance shares it.
        /// </summary>
        public static string appDir;
        /// <summary>
        /// Parent temp folder common to every run. SetupAssetTempDir and TearDownAssetTempDir
        /// delete it whole, not just this run's subfolder.
        /// </summary>
        public static string baseTempDir;
        /// <summary>
        /// This run's working folder: baseTempDir plus a random 8-character name and a slash.
        /// Everything CollectAssets builds sits under its EnhancedContent subtree.
        /// </summary>
        public static string assetTempDir;
        /// <summary>
        /// Folder holding the book files that EmbedDataInBlioPackage reads: Metadata.xml,
        /// TableOfContents.xml, Flow, Thumbnails and the art images.
        /// </summary>
        public string sourceDir;
        /// <summary>
        /// destDir + destFileName is where the finished package is copied.
        /// </summary>
        public string destDir;
        /// <summary>
        /// Cleanup keeps this file when the source and destination folders are the same.
        /// </summary>
        public string destFileName;
        /// <summary>
        /// Random folder name shared by all loose image files of the current slideshow Asset.
        /// CollectAssets resets it to empty for each Asset, and empty means no folder has been
        /// chosen yet.
        /// </summary>
        public static string slideShowFolder;
        /// <summary>
        /// Image markup for the current loose-file slideshow. It is reset for each Asset and grows
        /// by one anchor per copied image.
        /// </summary>
        public static string imageRefs;
        /// <summary>
        /// Parameterless, so XmlSerializer can create instances; the list starts empty.
        /// </summary>
        public AssetList()
        {
            listAssets = new ArrayList();
        }
        #region Public Methods
        /// <summary>
        /// Sets the three static paths and builds this run's temp tree. Returns 0 on success and 8
        /// if the paths cannot be computed. Otherwise it returns the nonzero code from
        /// SetupAssetTempDir: 7, 9 or 10. It must run before CollectAssets and
        /// EmbedDataInBlioPackage, because both read assetTempDir.
        /// </summary>
        public uint InitializeComponents()
        {
            try
            {
                appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/";
                baseTempDir = Path.GetTempPath() + "AlrarixAssetTemp/";
                // Path.GetRandomFileName yields an 8.3 name. Dropping the extension leaves 8
                // random characters, so each run gets its own subfolder.
                assetTempDir = baseTempDir + Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + "/";
            }
            catch (Exception)
            {
                return 8;
            }
            uint retVal = SetupAssetTempDir();
            if (retVal != 0)
            {
                return retVal;
            }
            return 0;
        }

        /// <summary>
        /// Tidies the destination folder, then deletes the whole temp root, including any other
        /// run's subfolder under it. Cleanup reads sourceDir and destDir, so both must be set
        /// first.
        /// </summary>
        public void DeleteComponents()
        {
            Cleanup();
            TearDownAssetTempDir();
        }

        /// <summary>
        /// The getter returns a new array copied from the list, so changing that array leaves the
        /// list alone, and CollectAssets iterates a snapshot. The setter replaces the whole list
        /// with the given entries; null is ignored and keeps the current list.
        /// </summary>
        [XmlElement("Asset")]
        public Asset[] Items
        {
            get
            {
                Asset[] items = new Asset[listAssets.Count];
                listAssets.CopyTo(items);
                return items;
            }
            set
            {
                if (value == null)
                {
                    return;
                }
                Asset[] items = value;
                listAssets.Clear();
                foreach (Asset item in items)
                {
                    listAssets.Add(item);
                }
            }
        }

        /// <summary>
        /// Appends one asset and returns its zero-based index, as ArrayList.Add does.
        /// </summary>
        public int AddAsset(Asset item)
        {
            return listAssets.Add(item);
        }

        /// <summary>
        /// Acts only when sourceDir and destDir name the same folder, ignoring case, and a null
        /// value in either one throws here. It deletes every subfolder except one named Assets and
        /// every file except destFileName. Example: with destFileName Book.xps and entries Assets,
        /// Flow, Book.xps and Metadata.xml, only Flow and Metadata.xml are removed.
        /// </summary>
        public void Cleanup()
        {
            if (sourceDir.ToLower().Equals(destDir.ToLower()))
            {
                string assetsFolder = "Assets";
                string[] entries = Directory.GetFileSystemEntries(destDir);
                foreach (string entry in entries)
                {
                    // Names are compared in lower case, so a folder called ASSETS or a file called
                    // book.XPS is kept as well.
                    if (Directory.Exists(entry) && Path.GetFileName(entry).ToLower() != assetsFolder.ToLower())
                    {
                        Directory.Delete(entry, true);
                    }
                    else if (File.Exists(entry) && Path.GetFileName(entry).ToLower() != destFileName.ToLower())
                    {
                        File.Delete(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Walks every path of every asset and copies the media into the temp tree under random
        /// names. It fills a viewer template for each slideshow or HTML asset and records each
        /// placed asset through MapAssetToBlio or MapVideoToBlio. A failure on one path skips only
        /// that path. Afterwards it prunes the template folders of types that produced nothing, or
        /// the whole EnhancedContent folder if nothing succeeded.
        /// </summary>
        public void CollectAssets()
        {
            //Hashtable associates algorithmically generated 8-character file names with path to the original asset
            Hashtable randNames = new Hashtable();

            // A flag is set only once its asset type has been fully mapped, and the flags drive
            // the pruning after the loop.
            bool videoAssetsFound = false;
            bool slideshowAssetsFound = false;
            bool htmlUrlAssetsFound = false;
            bool htmlEmbeddedAssetsFound = false;
            foreach (Asset item in Items)
            {
                Console.WriteLine("Analyzing " + item.type + " asset...");
                // Cleared for every asset, so loose slideshow images from one Asset never land in
                // another Asset's folder.
                slideShowFolder = "";
                imageRefs = "";
                int i = 0;
                foreach (string assetPath in item.path)
                {
                    i++;
                    // Type checks ignore case. Slideshow and any other type use every path.
                    if (i > 1 && (item.type.ToLower() == "video" || item.type.ToLower() == "url" || item.type.ToLower() == "embedded html"))
                    {
                        continue; // Process only the first path of videos, urls and html.
                    }
                    if (File.Exists(assetPath) == false && Directory.Exists(assetPath) == false && item.type.ToLower() != "url")
                    {
                        continue; // Skip missing paths unless it is a url.
                    }
                    // The key is the path, so a file used by several assets keeps one random name.
                    // The File.Exists checks below then find the earlier copy and skip copying,
                    // while a new placement entry is still added.
                    if (randNames.ContainsKey(assetPath) == false)
                    {
                        randNames.Add(assetPath, Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));
                    }
                    // A type matched by no case still gets a random name but produces no files and
                    // sets no flag.
                    switch (item.type.ToLower()) // Handle each asset type.
                    {
                        case "video":
                            // On any exception, continue moves on to the next path. The flag stays
                            // unset, and files already copied for this path stay in the tree.
                            try
                            {
                                // The video goes to VideoAssets/<name>/<name><ext>. For example,
                                // movie.mp4 with random name ab12cd34 becomes
                                // VideoAssets/ab12cd34/ab12cd34.mp4.
                                string magicfilename = randNames[assetPath].ToString();
                                string renamedVideo = magicfilename + Path.GetExtension(assetPath);
                                if (File.Exists(assetTempDir + "KNFB/EnhancedContent/VideoAssets/" + magicfilename + "/" + renamedVideo) == false)
                                {
                                    // CreateDirectory succeeds when the folder already exists, so
                                    // only the file check guards against a second copy.
                                    Directory.CreateDirectory(assetTempDir + "KNFB/EnhancedContent/VideoAssets/" + magicfilename);
                                    File.Copy(assetPath, assetTempDir + "KNFB/EnhancedContent/VideoAssets/" + magicfilename + "/" + renamedVideo, true);
                                }
                                // The preview image keeps its own file name and sits beside the
                                // video. If item.previewImage is not an existing file,
                                // CoverImageUri is written empty.
                                string previewImage;
                                if (File.Exists(item.previewImage) == true)
                                {
                                    File.Copy(item.previewImage, assetTempDir + "KNFB/EnhancedContent/VideoAssets/" + magicfilename + "/" + Path.GetFileName(item.previewImage), true);
                                    previewImage = "VideoAssets/" + magicfilename + "/" + Path.GetFileName(item.previewImage);
                                }
                                else
                                {
                                    previewImage = "";
                                }
                                // Both paths passed on are relative to EnhancedContent, the folder
                                // where VideoContent.xml sits.
                                MapVideoToBlio(item, "VideoAssets/" + magicfilename + "/" + renamedVideo, previewImage);
                                videoAssetsFound = true;
                            }
                            catch (Exception)
                            {
                                //Skip this asset, but continue anyway.
                                continue;
                            }
                            break;
                        case "slideshow":
                            try
                            {
                                // A directory counts as a slideshow only if at least one file
                                // directly inside it passes ImageUtility.IsImageFile. A directory
                                // with no such file is skipped silently, with no entry and no
                                // flag.
                                bool isAnImageFolder = false;
                                if ((File.GetAttributes(assetPath) & FileAttributes.Directory) == FileAttributes.Directory)
                                {//Image Folder...Find out if it has at least one image file in it.
                                    string slideshow = randNames[assetPath].ToString();
                                    string[] files = Directory.GetFiles(assetPath);
                                    foreach (string file in files)
                                    {
                                        if (ImageUtility.IsImageFile(file))
                                        {
                                            isAnImageFolder = true;
                                        }
                                    }
                                    if (isAnImageFolder)
                                    {
                                        // Keyed on the generated page. If an earlier asset already
                                        // built <name>.html from the same folder, the copy and
                                        // markup steps are skipped and only a new placement entry
                                        // is added.
                                        if (!File.Exists(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Slideshow/" + slideshow + ".html"))
                                        {
                                            FileUtility.CopyDirectory(assetPath, assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Slideshow/" + slideshow, true);
                                            string imageFolder = assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Slideshow/" + slideshow;
                                            File.Copy(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Slideshow/SlideViewer.html", assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Slideshow/" + slideshow + ".html", true);
                                            if (Directory.Exists(imageFolder))
                                            {
                                                string[] slideImages;
                                                foreach (string image in Directory.GetFiles(imageFolder))
                                                {
                                                    // Every file in the copied folder gets a fresh
                                                    // random name with its extension kept, so the
                                                    // original names never reach the markup.
                                                    File.Move(image, Path.GetDirectoryName(image) + "/" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + Path.GetExtension(image));
                                                }
                                                slideImages = Directory.GetFiles(imageFolder);
                                                string imageNamesText = "";
                                                foreach (string image in slideImages)
                                                {
                                                    imageNamesText += "<a href=\"#\"><img src=\"" + slideshow + "/" + Path.GetFileName(image) + "\" title=\"\"/></a>";
                                                }
                                                // The #IMAGENAMES# placeholder in the copied
                                                // SlideViewer.html page is replaced by the built
                                                // markup.
                                                FileUtility.ReplaceInFile(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Slideshow/" + slideshow + ".html", "#IMAGENAMES#", imageNamesText);
                                            }
                                        }
                                        MapAssetToBlio(item, "OverlayAssets/Slideshow/" + slideshow + ".html");
                                        slideshowAssetsFound = true;
                                    }
                                }
                                else
                                {//Image Files getting referenced directly.
                                    // The first existing path of the Asset names both the shared
                                    // folder and the page, and it is the only path that calls
                                    // MapAssetToBlio. An Asset listing several loose images
                                    // therefore gives one slideshow entry.
                                    if (slideShowFolder == "")
                                    {
                                        slideShowFolder = randNames[assetPath].ToString();
                                        MapAssetToBlio(item, "OverlayAssets/Slideshow/" + slideShowFolder + ".html");
                                        slideshowAssetsFound = true;
                                    }
                                    if (!File.Exists(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Slideshow/" + slideShowFolder + ".html"))
                                    {
                                        // Until the page exists the folder may not exist either,
                                        // and File.Copy below needs it.
                                        Directory.CreateDirectory(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Slideshow/" + slideShowFolder);
                                    }
                                    // Each image gets its own random name inside the shared
                                    // folder. For example, a second path c.png with random name
                                    // zz11yy22 becomes <folder>/zz11yy22.png.
                                    string renamedimage = randNames[assetPath].ToString() + Path.GetExtension(assetPath);
                                    File.Copy(assetPath, assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Slideshow/" + slideShowFolder + "/" + renamedimage, true);
                                    imageRefs += "<a href=\"#\"><img src=\"" + slideShowFolder + "/" + renamedimage + "\" title=\"\"/></a>";
                                    // Written anew with each image, so that a later path that is missing or fails still leaves the images before it.
                                    File.Copy(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Slideshow/SlideViewer.html", assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Slideshow/" + slideShowFolder + ".html", true);
                                    FileUtility.ReplaceInFile(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Slideshow/" + slideShowFolder + ".html", "#IMAGENAMES#", imageRefs);
                                }
                            }
                            catch (Exception)
                            {
                                //Skip this asset, but continue anyway.
                                continue;
                            }
                            break;
                        case "url":
                            try
                            {
                                // For url assets the path is the address itself, which replaces
                                // #URL# in a copy of HtmlViewer.html named <name>.html. The same
                                // address used by another asset reuses that page.
                                string url_magicfilename = randNames[assetPath].ToString();
                                if (File.Exists(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Html/" + url_magicfilename + ".html") == false)
                                {
                                    File.Copy(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Html/HtmlViewer.html", assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Html/" + url_magicfilename + ".html", true);
                                    FileUtility.ReplaceInFile(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Html/" + url_magicfilename + ".html", "#URL#", assetPath);
                                }
                                MapAssetToBlio(item, "OverlayAssets/Html/" + url_magicfilename + ".html");
                                htmlUrlAssetsFound = true;
                            }
                            catch (Exception)
                            {
                                //Skip this asset, but continue anyway.
                                continue;
                            }
                            break;
                        case "embedded html":
                            try
                            {
                                string embedded_magicfilename = randNames[assetPath].ToString();
                                // Only .html or .htm files are handled, ignoring case. Other
                                // extensions produce nothing and set no flag.
                                if (Path.GetExtension(assetPath).ToLower() == ".html" || Path.GetExtension(assetPath).ToLower() == ".htm")
                                {
                                    if (File.Exists(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Html/" + embedded_magicfilename + ".html") == false)
                                    {
                                        // ExportParentFolder equal to true, in any case, copies
                                        // the file's whole folder into Html/<name>, so its
                                        // relative links still resolve. Any other value, or none,
                                        // copies only the file there.
                                        if (item.exportParentFolder != null && item.exportParentFolder.ToLower() == "true")
                                        {
                                            FileUtility.CopyDirectory(Path.GetDirectoryName(assetPath), assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Html/" + embedded_magicfilename, false);
                                        }
                                        else
                                        {
                                            FileUtility.CopyFile(assetPath, assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Html/" + embedded_magicfilename);
                                        }
                                        File.Copy(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Html/HtmlViewer.html", assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Html/" + embedded_magicfilename + ".html", true);
                                        FileUtility.ReplaceInFile(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Html/" + embedded_magicfilename + ".html", "#URL#", embedded_magicfilename + "/" + Path.GetFileName(assetPath));
                                    }
                                    MapAssetToBlio(item, "OverlayAssets/Html/" + embedded_magicfilename + ".html");
                                    htmlEmbeddedAssetsFound = true;
                                }
                            }
                            catch (Exception)
                            {
                                //Skip this asset, but continue anyway.
                                continue;
                            }
                            break;
                    }
                }
            }
            // No asset of any type succeeded, so the whole EnhancedContent folder, templates
            // included, is removed and nothing from it gets packaged.
            if (videoAssetsFound == false && slideshowAssetsFound == false && htmlUrlAssetsFound == false && htmlEmbeddedAssetsFound == false)
            {
                Console.WriteLine("No assets found!");
                if (Directory.Exists(assetTempDir + "KNFB/EnhancedContent"))
                {
                    Directory.Delete(assetTempDir + "KNFB/EnhancedContent", true);
                }
                return;
            }
            else
            {
                // The Slideshow folder is kept only when a slideshow was mapped. In that case only
                // the SlideViewer.html template is deleted, so it is not packaged as content.
                if (slideshowAssetsFound == false)
                {
                    if (Directory.Exists(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Slideshow"))
                    {
                        Directory.Delete(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Slideshow", true);
                    }
                }
                else
                {
                    File.Delete(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Slideshow/SlideViewer.html");
                }
                // Url and embedded HTML assets share the Html folder and the HtmlViewer.html
                // template, so the folder is removed only when neither produced an entry.
                // VideoAssets is left in place either way.
                if (htmlUrlAssetsFound == false && htmlEmbeddedAssetsFound == false)
                {
                    if (Directory.Exists(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Html"))
                    {
                        Directory.Delete(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Html", true);
                    }
                }
                else
                {
                    File.Delete(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Html/HtmlViewer.html");
                }
            }
        }

        /// <summary>
        /// Adds the book files from sourceDir and then the whole temp tree to the package at
        /// xpsFile through XpsUtility, in the order below. It then registers common extensions,
        /// compresses the package and copies it to destDir + destFileName. Each input is added only
        /// if it exists, so any subset of inputs is accepted. It reads what CollectAssets left in
        /// assetTempDir, so it must follow that call.
        /// </summary>
        public void EmbedDataInBlioPackage(string xpsFile)
        {
            Console.WriteLine("Embedding Metadata in Blio package...");
            long sizeLimit = 90;
            XpsUtility xpsUtility = new XpsUtility(xpsFile, sizeLimit);

            if (File.Exists(sourceDir + "Metadata.xml") == true)
            {
                // #SPINEDEPTH# in Metadata.xml takes the width that ImageUtility.GetImageWidth
                // reports for SpineArt.jpg, or 1 when there is no spine art. The replacement runs
                // before Metadata.xml is added below.
                double spineDepth = 1;
                if (File.Exists(sourceDir + "SpineArt.jpg") == true)
                {
                    spineDepth = ImageUtility.GetImageWidth(sourceDir + "SpineArt.jpg");
                }
                FileUtility.ReplaceInFile(sourceDir + "Metadata.xml", "#SPINEDEPTH#", spineDepth.ToString());
            }

            if (File.Exists(sourceDir + "TableOfContents.xml") == true)
            {
                // The second argument is the part name inside the package. The third is an
                // Override entry giving the part's content type; Flow files and the temp-tree
                // files pass an empty string there.
                xpsUtility.AddFile(sourceDir + "TableOfContents.xml",
                    "Documents\\1\\Other\\KNFB\\TableOfContents.xml",
                    "<Override PartName=\"/Documents/1/Other/KNFB/TableOfContents.xml\" ContentType=\"text/xml\" />");
            }
            if (File.Exists(sourceDir + "Metadata.xml") == true)
            {
                xpsUtility.AddFile(sourceDir + "Metadata.xml",
                    "Documents\\1\\Other\\KNFB\\Metadata.xml",
                    "<Override PartName=\"/Documents/1/Other/KNFB/Metadata.xml\" ContentType=\"text/xml\" />");
            }
            if (Directory.Exists(sourceDir + "Flow"))
            {
                string[] flowFiles = Directory.GetFiles(sourceDir + "Flow", "*", SearchOption.AllDirectories);
                foreach (string flowFile in flowFiles)
                {
                    // Thumbs.db, matched ignoring case, is never packaged.
                    if (Path.GetFileName(flowFile).ToLower() == "thumbs.db")
                    {
                        continue;
                    }
                    // The search starts after sourceDir, so a Flow folder higher up the path is
                    // not matched. For example, sourceDir C:\Book\ and file C:\Book\Flow\ch1\p.xml
                    // give Flow\ch1\p.xml, which keeps its subfolders inside the package.
                    int i = flowFile.IndexOf("Flow" + Path.DirectorySeparatorChar, sourceDir.Length);
                    // If the folder name is not found, IndexOf returns -1 and Substring throws.
                    // The file is then reported on standard error and skipped.
                    try
                    {
                        string result = flowFile.Substring(i);
                        xpsUtility.AddFile(flowFile,
                            "Documents\\1\\Other\\KNFB\\" + result, "");
                    }
                    catch (Exception) { Console.Error.WriteLine("Failed to add: " + flowFile); }
                }
            }
            if (File.Exists(sourceDir + "SpineArt.jpg") == true)
            {
                xpsUtility.AddFile(sourceDir + "SpineArt.jpg",
                    "Documents\\1\\Other\\KNFB\\SpineArt.jpg",
                    "<Override PartName=\"/Documents/1/Other/KNFB/SpineArt.jpg\" ContentType=\"image/jpeg\" />");
            }
            if (File.Exists(sourceDir + "CoverArt.jpg") == true)
            {
                xpsUtility.AddFile(sourceDir + "CoverArt.jpg",
                    "Documents\\1\\Other\\KNFB\\CoverArt.jpg",
                    "<Override PartName=\"/Documents/1/Other/KNFB/CoverArt.jpg\" ContentType=\"image/jpeg\" />");
            }
            if (File.Exists(sourceDir + "BackArt.jpg") == true)
            {
                xpsUtility.AddFile(sourceDir + "BackArt.jpg",
                    "Documents\\1\\Other\\KNFB\\BackArt.jpg",
                    "<Override PartName=\"/Documents/1/Other/KNFB/BackArt.jpg\" ContentType=\"image/jpeg\" />");
            }
            if (Directory.Exists(sourceDir + "Thumbnails"))
            {
                // Only entries directly in Thumbnails that IsImageFile accepts are counted. Each
                // one has its extension registered and is added under Documents\1\Metadata with
                // its own file name.
                string[] thumbnails = Directory.GetFileSystemEntries(sourceDir + "Thumbnails");
                int thumbsCount = 0;
                foreach (string thumbnail in thumbnails)
                {
                    if (ImageUtility.IsImageFile(thumbnail))
                    {
                        thumbsCount++;
                        xpsUtility.RegisterFileType(Path.GetExtension(thumbnail).TrimStart(new char[] { '.' }));
                        xpsUtility.AddFile(thumbnail, "Documents\\1\\Metadata\\" + Path.GetFileName(thumbnail),
                            "<Override PartName=\"/Documents/1/Metadata/" + Path.GetFileName(thumbnail) + "\" ContentType=\"image/jpeg\" />");
                    }
                }
                // PageNumbers.xml gets one Page per counted thumbnail, with Index zero-based,
                // Folio one-based, and WordCount, PageHeight and PageWidth left empty. Three
                // thumbnails give Index 0 to 2 and Folio 1 to 3. The file is written directly in
                // assetTempDir, outside the tree scanned next, so it is added only once.
                if (thumbsCount > 0)
                {
                    UTF8Encoding utf8WithoutBom = new UTF8Encoding(false);
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    settings.Encoding = utf8WithoutBom;
                    using (XmlWriter writer = XmlWriter.Create(assetTempDir + "PageNumbers.xml", settings))
                    {
                        writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
                        writer.WriteStartElement("PageNumberMap");
                        for (int i = 0; i < thumbsCount; i++)
                        {
                            int pn = i + 1;
                            writer.WriteStartElement("Page");
                            writer.WriteStartAttribute("Index"); writer.WriteString(i.ToString()); writer.WriteEndAttribute();
                            writer.WriteStartAttribute("Folio"); writer.WriteString(pn.ToString()); writer.WriteEndAttribute();
                            writer.WriteStartAttribute("WordCount"); writer.WriteString(""); writer.WriteEndAttribute();
                            writer.WriteStartAttribute("PageHeight"); writer.WriteString(""); writer.WriteEndAttribute();
                            writer.WriteStartAttribute("PageWidth"); writer.WriteString(""); writer.WriteEndAttribute();
                            writer.WriteEndElement();
                        }
                        writer.Flush();
                        writer.Close();
                    }
                    xpsUtility.AddFile(assetTempDir + "PageNumbers.xml", "Documents\\1\\Other\\KNFB\\PageNumbers.xml", "");
                }
            }
            // Adds every file in the temp tree except Thumbs.db under Documents\1\Other at the
            // same relative path, registering each extension first. IndexOf takes the first
            // occurrence of the tree's top folder name plus a separator in the full path. A miss
            // is reported and skipped the same way as for Flow files.
            if (Directory.Exists(assetTempDir + "KNFB"))
            {
                string[] kNFBFiles = Directory.GetFiles(assetTempDir + "KNFB", "*", SearchOption.AllDirectories);
                foreach (string kNFBFile in kNFBFiles)
                {
                    if (Path.GetFileName(kNFBFile).ToLower() == "thumbs.db")
                    {
                        continue;
                    }
                    int i = kNFBFile.IndexOf("KNFB" + Path.DirectorySeparatorChar);
                    try
                    {
                        string result = kNFBFile.Substring(i);
                        xpsUtility.RegisterFileType(Path.GetExtension(kNFBFile).TrimStart(new char[] { '.' }));
                        xpsUtility.AddFile(kNFBFile,
                            "Documents\\1\\Other\\" + result, "");
                    }
                    catch (Exception) { Console.Error.WriteLine("Failed to add: " + kNFBFile); }
                }
            }

            // CompressXps runs last, after every AddFile and RegisterFileType call.
            xpsUtility.RegisterFileType("xml");
            xpsUtility.RegisterFileType("jpg");
            xpsUtility.RegisterFileType("jpeg");
            xpsUtility.RegisterFileType("png");
            xpsUtility.CompressXps();

            //All processing done, commit to Assets directory
            if (xpsFile.ToLower().Equals(destDir.ToLower() + destFileName.ToLower()) == false)
            {
                // Skipped when xpsFile already is destDir + destFileName, ignoring case. Otherwise
                // any existing file at that path is overwritten.
                File.Copy(xpsFile, destDir + destFileName, true);
            }
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Adds one EnhancedOverlayinfo entry for a page to OverlayContent.xml, creating the file
        /// with that first entry if it is absent. The page index is made zero-based, and position
        /// and size are scaled by 4/3 and rounded. assetPath is the overlay page's path relative to
        /// EnhancedContent.
        /// </summary>
        private void MapAssetToBlio(Asset theAsset, string assetPath)
        {
            string contentScaleX = "1"; // Do not modify as is coupled with the player code.
            string contentScaleY = "1"; // Do not modify as is coupled with the player code.
            string contentOffsetX = "0.0";
            string contentOffsetY = "0.0";
            uint pageNo = 0;
            // A missing or unparsable PageIndex leaves 0, and values of 1 and above are
            // decremented. So "3" gives 2, and both "0" and "1" give 0.
            uint.TryParse(theAsset.pageIndex, out pageNo); // SST-4804: Use ZERO-based PageNo
            if (pageNo >= 1)
            {
                pageNo--;
            }
            double displayRegionLeft = 0;
            double displayRegionTop = 0;
            // An unparsable X, Y, Width or Height counts as 0.
            double.TryParse(theAsset.x, out displayRegionLeft);
            double.TryParse(theAsset.y, out displayRegionTop);
            // Each value is multiplied by 4/3 and rounded to a whole number. X 36 gives 48, and
            // Width 100 gives 133.33, so 133.
            double displayRegionX = Math.Round(displayRegionLeft * 1.3333333333333333);
            double displayRegionY = Math.Round(displayRegionTop * 1.3333333333333333);
            double displayRegionWidth_pt = 0;
            double.TryParse(theAsset.width, out displayRegionWidth_pt);
            double displayRegionWidth = Math.Round(displayRegionWidth_pt * 1.3333333333333333);
            double displayRegionHeight_pt = 0;
            double.TryParse(theAsset.height, out displayRegionHeight_pt);
            double displayRegionHeight = Math.Round(displayRegionHeight_pt * 1.3333333333333333);

            string lastOverlayId = "";
            UTF8Encoding utf8WithoutBom = new UTF8Encoding(false);//Otherwise File.Copy will fail.
            if (File.Exists(assetTempDir + "KNFB/EnhancedContent/OverlayContent.xml") == false)
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.Encoding = utf8WithoutBom;
                // The first entry gets ID 0. The root and list elements are left open, and
                // XmlWriter.Close closes them, giving EnhancedOverlayinfos, then
                // EnhancedOverlayinfoList, then EnhancedOverlayinfo.
                using (XmlWriter writer = XmlWriter.Create(assetTempDir + "KNFB/EnhancedContent/OverlayContent.xml", settings))
                {
                    writer.WriteProcessingInstruction("xml", "version=\"1.0\"");
                    writer.WriteStartElement("EnhancedOverlayinfos");
                    writer.WriteStartElement("EnhancedOverlayinfoList");
                    writer.WriteStartElement("EnhancedOverlayinfo");
                    writer.WriteStartAttribute("PageNo"); writer.WriteString(pageNo.ToString()); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("DisplayRegionLeft"); writer.WriteString(displayRegionX.ToString()); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("DisplayRegionTop"); writer.WriteString(displayRegionY.ToString()); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("DisplayRegionWidth"); writer.WriteString(displayRegionWidth.ToString()); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("DisplayRegionHeight"); writer.WriteString(displayRegionHeight.ToString()); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("ContentScaleX"); writer.WriteString(contentScaleX); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("ContentScaleY"); writer.WriteString(contentScaleY); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("ContentOffsetX"); writer.WriteString(contentOffsetX); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("ContentOffsetY"); writer.WriteString(contentOffsetY); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("NavigateUri"); writer.WriteString(assetPath); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("ControlType"); writer.WriteString("WebBrowser"); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("EnhancedOverlayinfoID"); writer.WriteString("0"); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("VisualState"); writer.WriteString("Visible"); writer.WriteEndAttribute();
                    writer.Flush();
                    writer.Close();
                }
            }
            else
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(assetTempDir + "KNFB/EnhancedContent/OverlayContent.xml");
                // The new ID is the number of entries already present, so IDs run 0, 1, 2 in
                // mapping order. With two existing entries, the new one gets 2.
                lastOverlayId = doc.GetElementsByTagName("EnhancedOverlayinfo").Count.ToString();
                XmlElement newEnhancedOverlayInfo = doc.CreateElement("EnhancedOverlayinfo");
                XmlAttribute pageNoAttr = doc.CreateAttribute("PageNo"); pageNoAttr.InnerText = pageNo.ToString(); newEnhancedOverlayInfo.Attributes.Append(pageNoAttr);
                XmlAttribute displayRegionLeftAttr = doc.CreateAttribute("DisplayRegionLeft"); displayRegionLeftAttr.InnerText = displayRegionX.ToString(); newEnhancedOverlayInfo.Attributes.Append(displayRegionLeftAttr);
                XmlAttribute displayRegionTopAttr = doc.CreateAttribute("DisplayRegionTop"); displayRegionTopAttr.InnerText = displayRegionY.ToString(); newEnhancedOverlayInfo.Attributes.Append(displayRegionTopAttr);
                XmlAttribute displayRegionWidthAttr = doc.CreateAttribute("DisplayRegionWidth"); displayRegionWidthAttr.InnerText = displayRegionWidth.ToString(); newEnhancedOverlayInfo.Attributes.Append(displayRegionWidthAttr);
                XmlAttribute displayRegionHeightAttr = doc.CreateAttribute("DisplayRegionHeight"); displayRegionHeightAttr.InnerText = displayRegionHeight.ToString(); newEnhancedOverlayInfo.Attributes.Append(displayRegionHeightAttr);
                XmlAttribute contentScaleXAttr = doc.CreateAttribute("ContentScaleX"); contentScaleXAttr.InnerText = contentScaleX; newEnhancedOverlayInfo.Attributes.Append(contentScaleXAttr);
                XmlAttribute contentScaleYAttr = doc.CreateAttribute("ContentScaleY"); contentScaleYAttr.InnerText = contentScaleY; newEnhancedOverlayInfo.Attributes.Append(contentScaleYAttr);
                XmlAttribute contentOffsetXAttr = doc.CreateAttribute("ContentOffsetX"); contentOffsetXAttr.InnerText = contentOffsetX; newEnhancedOverlayInfo.Attributes.Append(contentOffsetXAttr);
                XmlAttribute contentOffsetYAttr = doc.CreateAttribute("ContentOffsetY"); contentOffsetYAttr.InnerText = contentOffsetY; newEnhancedOverlayInfo.Attributes.Append(contentOffsetYAttr);
                XmlAttribute navigateUriAttr = doc.CreateAttribute("NavigateUri"); navigateUriAttr.InnerText = assetPath; newEnhancedOverlayInfo.Attributes.Append(navigateUriAttr);
                XmlAttribute controlTypeAttr = doc.CreateAttribute("ControlType"); controlTypeAttr.InnerText = "WebBrowser";  newEnhancedOverlayInfo.Attributes.Append(controlTypeAttr);
                XmlAttribute overlayInfoIdAttr = doc.CreateAttribute("EnhancedOverlayinfoID"); overlayInfoIdAttr.InnerText = lastOverlayId; newEnhancedOverlayInfo.Attributes.Append(overlayInfoIdAttr);
                XmlAttribute visualStateAttr = doc.CreateAttribute("VisualState"); visualStateAttr.InnerText = "Visible"; newEnhancedOverlayInfo.Attributes.Append(visualStateAttr);
                // Relies on the list element being the root's first child, which the creating
                // branch guarantees. Load drops insignificant whitespace by default, so no text
                // node comes before it.
                doc.DocumentElement.FirstChild.AppendChild(newEnhancedOverlayInfo);
                // Rewrites the whole file, indented and without a byte-order mark.
                XmlTextWriter xtw = new XmlTextWriter(assetTempDir + "KNFB/EnhancedContent/OverlayContent.xml",
                    utf8WithoutBom);
                xtw.Formatting = Formatting.Indented;
                doc.Save(xtw);
                xtw.Flush();
                xtw.Close();
            }
        }

        /// <summary>
        /// Works like MapAssetToBlio but for VideoContent.xml. Entries are Videoinfo elements under
        /// Videoinfos/VideoinfosList, and the page goes in a Page attribute. CoverImageUri carries
        /// the preview image path, or is empty when there is none.
        /// </summary>
        private void MapVideoToBlio(Asset theAsset, string assetPath, string previewImage)
        {
            uint pageNo = 0;
            uint.TryParse(theAsset.pageIndex, out pageNo); // SST-4804: Use ZERO-based PageNo
            if (pageNo >= 1)
            {
                pageNo--;
            }
            double displayRegionLeft = 0;
            double displayRegionTop = 0;
            double.TryParse(theAsset.x, out displayRegionLeft);
            double.TryParse(theAsset.y, out displayRegionTop);
            double displayRegionX = Math.Round(displayRegionLeft * 1.3333333333333333);
            double displayRegionY = Math.Round(displayRegionTop * 1.3333333333333333);
            double displayRegionWidth_pt = 0;
            double.TryParse(theAsset.width, out displayRegionWidth_pt);
            double displayRegionWidth = Math.Round(displayRegionWidth_pt * 1.3333333333333333);
            double displayRegionHeight_pt = 0;
            double.TryParse(theAsset.height, out displayRegionHeight_pt);
            double displayRegionHeight = Math.Round(displayRegionHeight_pt * 1.3333333333333333);

            string lastVideoId = "";
            UTF8Encoding utf8WithoutBom = new UTF8Encoding(false);//Otherwise File.Copy will fail.
            if (File.Exists(assetTempDir + "KNFB/EnhancedContent/VideoContent.xml") == false)
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.Encoding = utf8WithoutBom;
                using (XmlWriter writer = XmlWriter.Create(assetTempDir + "KNFB/EnhancedContent/VideoContent.xml", settings))
                {
                    writer.WriteProcessingInstruction("xml", "version=\"1.0\"");
                    writer.WriteStartElement("Videoinfos");
                    writer.WriteStartElement("VideoinfosList");
                    writer.WriteStartElement("Videoinfo");
                    writer.WriteStartAttribute("Page"); writer.WriteString(pageNo.ToString()); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("DisplayRegionLeft"); writer.WriteString(displayRegionX.ToString()); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("DisplayRegionTop"); writer.WriteString(displayRegionY.ToString()); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("DisplayRegionWidth"); writer.WriteString(displayRegionWidth.ToString()); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("DisplayRegionHeight"); writer.WriteString(displayRegionHeight.ToString()); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("NavigateUri"); writer.WriteString(assetPath); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("VideoinfoID"); writer.WriteString("0"); writer.WriteEndAttribute();
                    writer.WriteStartAttribute("CoverImageUri"); writer.WriteString(previewImage); writer.WriteEndAttribute();
                    writer.Flush();
                    writer.Close();
                }
            }
            else
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(assetTempDir + "KNFB/EnhancedContent/VideoContent.xml");
                // The ID equals the existing entry count, so with one Videoinfo already present
                // the new entry gets 1.
                lastVideoId = doc.GetElementsByTagName("Videoinfo").Count.ToString();
                XmlElement newVideoInfo = doc.CreateElement("Videoinfo");
                XmlAttribute pageNoAttr = doc.CreateAttribute("Page"); pageNoAttr.InnerText = pageNo.ToString(); newVideoInfo.Attributes.Append(pageNoAttr);
                XmlAttribute displayRegionLeftAttr = doc.CreateAttribute("DisplayRegionLeft"); displayRegionLeftAttr.InnerText = displayRegionX.ToString(); newVideoInfo.Attributes.Append(displayRegionLeftAttr);
                XmlAttribute displayRegionTopAttr = doc.CreateAttribute("DisplayRegionTop"); displayRegionTopAttr.InnerText = displayRegionY.ToString(); newVideoInfo.Attributes.Append(displayRegionTopAttr);
                XmlAttribute displayRegionWidthAttr = doc.CreateAttribute("DisplayRegionWidth"); displayRegionWidthAttr.InnerText = displayRegionWidth.ToString(); newVideoInfo.Attributes.Append(displayRegionWidthAttr);
                XmlAttribute displayRegionHeightAttr = doc.CreateAttribute("DisplayRegionHeight"); displayRegionHeightAttr.InnerText = displayRegionHeight.ToString(); newVideoInfo.Attributes.Append(displayRegionHeightAttr);
                XmlAttribute navigateUriAttr = doc.CreateAttribute("NavigateUri"); navigateUriAttr.InnerText = assetPath; newVideoInfo.Attributes.Append(navigateUriAttr);
                XmlAttribute videoinfoIdAttr = doc.CreateAttribute("VideoinfoID"); videoinfoIdAttr.InnerText = lastVideoId; newVideoInfo.Attributes.Append(videoinfoIdAttr);
                XmlAttribute coverImageUriAttr = doc.CreateAttribute("CoverImageUri"); coverImageUriAttr.InnerText = previewImage; newVideoInfo.Attributes.Append(coverImageUriAttr);
                doc.DocumentElement.FirstChild.AppendChild(newVideoInfo);
                XmlTextWriter xtw = new XmlTextWriter(assetTempDir + "KNFB/EnhancedContent/VideoContent.xml",
                    utf8WithoutBom);
                xtw.Formatting = Formatting.Indented;
                doc.Save(xtw);
                xtw.Flush();
                xtw.Close();
            }
        }

        /// <summary>
        /// Removes any leftover baseTempDir, creates the VideoAssets and OverlayAssets folders, and
        /// copies the application's Templates folder into OverlayAssets without its ePub and Video
        /// subfolders. Returns 0 on success, 9 if the old folder cannot be deleted, 7 if Templates
        /// is missing, and 10 if creating or copying fails. The SlideViewer.html and
        /// HtmlViewer.html files that CollectAssets reads are expected to arrive through this copy.
        /// </summary>
        private uint SetupAssetTempDir()
        {
            //There shouldn't be any existing asset temp directory. If it exists for some unknown reason, we will delete it.
            if (Directory.Exists(baseTempDir) == true)
            {//Clean up existing temporary directory.
                try
                {
                    FileUtility.DeleteDirectory(baseTempDir);
                }
                catch (Exception)
                {
                    return 9;
                }
            }
            //Create new asset temp directory and copy templates in place.
            try
            {
                // CreateDirectory also builds missing parent folders, so this creates assetTempDir
                // and the whole chain beneath it.
                Directory.CreateDirectory(assetTempDir + "KNFB/EnhancedContent/VideoAssets");
                Directory.CreateDirectory(assetTempDir + "KNFB/EnhancedContent/OverlayAssets");
                if (Directory.Exists(AssetList.appDir + "Templates") == true)
                {
                    try
                    {
                        FileUtility.CopyDirectory(AssetList.appDir + "Templates", assetTempDir + "KNFB/EnhancedContent/OverlayAssets", false);
                        if (Directory.Exists(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/ePub"))
                        {
                            Directory.Delete(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/ePub", true);
                        }
                        if (Directory.Exists(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Video"))
                        {
                            Directory.Delete(assetTempDir + "KNFB/EnhancedContent/OverlayAssets/Video", true);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e.Message);
                        return 10;
                    }

                }
                else
                {
                    return 7;
                }
            }
            catch (Exception)
            {
                return 10;
            }
            return 0;
        }

        /// <summary>
        /// Deletes the shared temp root, not just this run's folder, and does nothing if the root
        /// is already gone.
        /// </summary>
        private void TearDownAssetTempDir()
        {
            if (Directory.Exists(baseTempDir))
            {
                FileUtility.DeleteDirectory(baseTempDir);
            }
        }

        /// <summary>
        /// Copies from source's current position to its end in 4096-byte chunks. A Read that
        /// returns 0 ends the loop, and each Write writes only the bytes just read.
        /// </summary>
        private static void CopyStream(Stream source, Stream target)
        {
            const int bufSize = 0x1000;
            byte[] buf = new byte[bufSize];
            int bytesRead = 0;
            while ((bytesRead = source.Read(buf, 0, bufSize)) > 0)
            {
                target.Write(buf, 0, bytesRead);
            }
        }
        #endregion
    }

    /// <summary>
    /// One asset entry as mapped from XML. Type, ExportParentFolder, PageIndex, X, Y, Width,
    /// Height, PreviewImage and ID are attributes, and each Path child element adds one entry to
    /// path. All values stay strings until the mapping methods parse them. Type is matched ignoring
    /// case against video, slideshow, url and embedded html. Video, url and embedded html use only
    /// the first path, while slideshow uses every path, each a folder or an image file.
    /// </summary>
    public class Asset
    {
        // XmlAttributes
        [XmlAttribute("Type")]
        public string type;
        /// <summary>
        /// Only the text true, in any case, has an effect. Null or any other value copies just the
        /// HTML file.
        /// </summary>
        [XmlAttribute("ExportParentFolder")]
        public string exportParentFolder;
        // XmlElements
        [XmlElement("Path")]
        public string[] path;
        /// <summary>
        /// Page number as text, which the mapping methods store zero-based.
        /// </summary>
        [XmlAttribute("PageIndex")]
        public string pageIndex;
        /// <summary>
        /// X, Y, Width and Height are scaled by 4/3 and rounded when they are written.
        /// </summary>
        [XmlAttribute("X")]
        public string x;
        [XmlAttribute("Y")]
        public string y;
        [XmlAttribute("Width")]
        public string width;
        [XmlAttribute("Height")]
        public string height;
        /// <summary>
        /// Path of the cover image, read only for video assets.
        /// </summary>
        [XmlAttribute("PreviewImage")]
        public string previewImage;
        [XmlAttribute("ID")]
        public string boxID;
        public Asset() { }
        /// <summary>
        /// Sets each field from its matching parameter; box goes into boxID.
        /// </summary>
        public Asset(string type, string exportParentFolder, string[] path, string pageIndex, string x, string y, string width, string height, string previewImage, string box)
        {
            this.type = type;
            this.exportParentFolder = exportParentFolder;
            this.path = path;
            this.pageIndex = pageIndex;
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
            this.previewImage = previewImage;
            this.boxID = box;
        }
    }
}
