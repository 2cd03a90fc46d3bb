/*
 * Builds an EPUB package from an exported source folder. It prepares a temporary working folder
 * and copies pages, stylesheets, images and interactive media into an output tree. It then writes
 * the container files, package document and navigation file, zips the tree and copies the archive
 * to the destination. The steps share state through fields: sourceDir, destDir and destFileName
 * are read but never set here, and InitializeComponents fills the static folder paths, the asset
 * list and the media-type table. Later steps read files that earlier steps left under
 * epubTempDir/output, so CreateEPubStructure must precede any writing there and GenerateEpubFile
 * must finish before DeleteComponents removes the temporary folder.
 */
using System;
using System.IO.Compression;
using System.Windows.Forms;
using System.Xml;
using System.Collections;
using System.IO;
using System.Text;
using System.Reflection;
using System.Globalization;
using System.Xml.Serialization;
using PackageHelper;

namespace PackagerInternal
{
    /// <summary>
    /// Every file path is built by plain string concatenation, so the folder fields must end with a
    /// separator, e.g. sourceDir "in/" plus "AssetList.xml" gives "in/AssetList.xml".
    /// </summary>
    class EpubPackager
    {
        /// <summary>
        /// Folder of the executing assembly with "/" appended; MediaTypes.xml and the
        /// Templates/ePub files are read relative to it.
        /// </summary>
        public static string appDir;

        /// <summary>
        /// Static, so every instance shares the same temporary root; SetupEpubTempDir and
        /// TearDownEpubTempDir delete it whole, including any other instance's working folder
        /// inside it.
        /// </summary>
        public static string baseTempDir;
        /// <summary>
        /// Per-run working folder under baseTempDir. InitializeComponents does not create it; it
        /// comes into existence when CreateEPubStructure creates output/META-INF and output/OEBPS
        /// beneath it, since Directory.CreateDirectory also creates missing parents.
        /// </summary>
        public static string epubTempDir;


        /// <summary>
        /// Exported book folder that AssetList.xml, OEBPS/Metadata.xml, pages, stylesheets, images
        /// and navigation files are read from.
        /// </summary>
        public string sourceDir;
        /// <summary>
        /// Folder the finished archive is copied into; it is joined directly with destFileName.
        /// </summary>
        public string destDir;
        /// <summary>
        /// GenerateEpubFile uses only the file-name part of this value for the temporary zip, but
        /// the full value for the final copy.
        /// </summary>
        public string destFileName;

        /// <summary>
        /// Interactive media entries from AssetList.xml, each tying a boxID to an array of file
        /// paths; CollectInteractiveAssetsToPath replaces the array with entries whose paths point
        /// into the package images folder.
        /// </summary>
        private Asset[] qxpAssets;

        /// <summary>
        /// Maps a file extension to its media type; lookups pass Path.GetExtension(...).ToLower(),
        /// which keeps the leading dot, so a key only matches when stored as lowercase with its
        /// dot, e.g. ".png".
        /// </summary>
        private Hashtable mimeHash;
        public EpubPackager()
        {
        }

        /// <summary>
        /// Values of ePubSettings.mRenditionSpread; the left- and right-facing choices make
        /// CreateContentOPF alternate page-spread properties in the spine.
        /// </summary>
        enum PageLayoutOptionType : ushort
        {
                    kAutoPage = 0,
                    kSinglePage,
                    kLeftFacingPage,
                    kRightFacingPage
        };
        enum MaxVideoSize: int
        {
            MAX_WIDTH_PORTRAIT = 548,
            MAX_HEIGHT_PORTRAIT = 800
        }


        /// <summary>
        /// Values of ePubSettings.mRenditionOrientation, mapped to the rendition:orientation meta;
        /// any other value falls back to auto.
        /// </summary>
        enum PageOrientationType : ushort
        {
                    kAuto = 0,
                    kLandscape,
                    kPortriat
        };

        /// <summary>
        /// Values of ePubSettings.mExportAsType; kEpub enables the svg property on the cover item
        /// and kKindle adds an original-resolution meta.
        /// </summary>
        enum ExportContext : ushort
        {
            kUnnamed = 0,
            kEpub,
            kKindle,
            kBlio
        };


        /// <summary>
        /// Prepares a run and reports problems as a status code instead of throwing: 0 on success,
        /// 8 if the folder paths cannot be computed, 10 if the temporary root cannot be created, 3
        /// if MediaTypes.xml is missing beside the assembly, 2 if sourceDir has no readable
        /// AssetList.xml. On success qxpAssets and mimeHash are ready for CopyResources and
        /// CreateContentOPF.
        /// </summary>
        public uint	InitializeComponents()
        {

            try
            {
                //Get Installation path/current image path
                appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/";

                // Fixed folder under the system temp path, so every run on the machine uses the
                // same root.
                baseTempDir = Path.GetTempPath() + "QuarkEpubTemp" + "/";
                // GetRandomFileName returns eight characters, a dot and three more; only the part
                // before the dot is kept, so each run writes into its own subfolder.
                epubTempDir = baseTempDir + Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + "/";
            }
            catch (System.Exception)
            {
                // Any exception from the path calls ends here, before any folder is touched.
                return 8;
            }

            // Clears whatever an earlier run left in the temporary root before the resource checks
            // below; a failed delete is ignored, a failed create returns 10.
            uint status = SetupEpubTempDir();
            if (status != 0)
                return status;

            //Check if appdir contains needed resource files
            if (!File.Exists(appDir + "MediaTypes.xml"))
                return 3;

            // Stays empty unless the asset list exists; the else branch returns before it could be
            // used empty.
            string assetListPath = "";
            //Check if current image contains all needed resource files 
            if (File.Exists(sourceDir + "AssetList.xml"))
            {
                assetListPath = sourceDir + "AssetList.xml";
            }
            else
            {
                return 2;
            }

            //Read XML
            System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(AssetList));
            AssetList assetList;

            // A malformed or unreadable list is written to standard error and mapped to status 2,
            // the same code as a missing file.
            try
            {
                // UTF-8 without a byte order mark is the fallback decoding; this StreamReader
                // constructor still honours a byte order mark if the file has one.
                System.Text.UTF8Encoding utf8Encoder = new System.Text.UTF8Encoding(false);
                using (TextReader tw = new StreamReader(assetListPath, utf8Encoder))
                {
                    assetList = (AssetList)xs.Deserialize(tw);
                }
            }
            catch (System.Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }

            // The deserialized list receives the folder paths, but only its Items are kept by this
            // class.
            assetList.sourceDir = sourceDir;
            assetList.destDir = destDir;

            // Echoes the destination name recorded in the asset list to standard output; this
            // class's destFileName is not set from it.
            Console.WriteLine(assetList.destFileName);

            // Stored before the media table is built, so qxpAssets is set whenever 0 is returned.
            qxpAssets = assetList.Items;

            // Runs last, so the media-type table is built only once both resource files were
            // found.
            PopulateMimeTable();
            return 0;
        }

        /// <summary>
        /// Removes the whole temporary root, including the output tree and the temporary zip, so it
        /// must come after GenerateEpubFile has copied the archive out.
        /// </summary>
        public void DeleteComponents()
        {
            TearDownEpubTempDir();
        }
        /// <summary>
        /// Fills mimeHash from MediaTypes.xml, one entry per Media item keyed by its Suffix. A
        /// missing file leaves the table empty. A read error, a null Items array or a duplicate
        /// suffix (Hashtable.Add throws on an existing key) stops the loop and keeps only the
        /// entries added so far.
        /// </summary>
        private void PopulateMimeTable()
        {
            // A fresh table each call, so entries never carry over from a previous initialization.
            mimeHash = new Hashtable();

         
            if (!File.Exists(appDir + "MediaTypes.xml"))
                return;

            System.Xml.Serialization.XmlSerializer xs;
            MediaTypes mediaTypes;
            try
            {
                System.Text.UTF8Encoding utf8Encoder = new System.Text.UTF8Encoding(false);
                xs = new System.Xml.Serialization.XmlSerializer(typeof(MediaTypes));
                using (TextReader tw = new StreamReader(appDir + "MediaTypes.xml", utf8Encoder))
                {
                    mediaTypes = (MediaTypes)xs.Deserialize(tw);
                }


                if (mediaTypes == null)
                    return;

                Media[] types = mediaTypes.Items;
                for (int i = 0, len = types.Length; i < len; ++i)
                {
                    // Stored exactly as written in the file, with no case change; see the lookup
                    // rule on mimeHash.
                    mimeHash.Add(types[i].Suffix, types[i].Type);  
                }
            }
            catch (System.Exception)
            {
                mediaTypes = new MediaTypes();
            }
        }

        /// <summary>
        /// Resets baseTempDir by deleting it if present, ignoring deletion errors, then recreating
        /// it empty. Returns 10 only when creation fails, 0 otherwise.
        /// </summary>
        private uint SetupEpubTempDir()
        {
            // Deleting first means stale output from an earlier run, or another instance's working
            // folder, never survives into this one.
            if (Directory.Exists(baseTempDir))
            {
                try
                {
                    FileUtility.DeleteDirectory(baseTempDir);
                }
                catch (System.Exception)
                {
                }
            }
            try
            {
                Directory.CreateDirectory(baseTempDir);
            }
            catch (System.Exception)
            {
                return 10;
            }

            return 0;
        }

        /// <summary>
        /// Deletes baseTempDir if present and swallows any error, so cleanup never throws.
        /// </summary>
        private void TearDownEpubTempDir()
        {

            if (Directory.Exists(baseTempDir))
            {
                try
                {
                    FileUtility.DeleteDirectory(baseTempDir);
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Places cover.xhtml and a cover image in the output tree. The page comes from
        /// sourceDir/OEBPS when present, otherwise from the bundled template. Both copies
        /// overwrite, and output/OEBPS/images must already exist, which CopyResources creates.
        /// </summary>
        public void CreateBookCover()
        {
            // cover.jpg wins over cover.gif, which wins over this cover.png default.
            string cover_image = "cover.png";
            if (File.Exists(sourceDir + "OEBPS/cover.xhtml"))
            {
                File.Copy(sourceDir + "OEBPS/cover.xhtml", epubTempDir + "output/OEBPS/cover.xhtml", true);
            }
            else
            {
                File.Copy(appDir + "Templates/ePub/cover.xhtml", epubTempDir + "output/OEBPS/cover.xhtml", true);
            }


            // The same order is used in CreateContentOPF to name the cover file in the manifest,
            // so the two selections must change together.
            if (File.Exists(sourceDir + "OEBPS/images/cover.jpg"))
            {
                cover_image = "cover.jpg";
            }
            else if (File.Exists(sourceDir + "OEBPS/images/cover.gif"))
            {
                cover_image = "cover.gif";
            }

            // The chosen file is copied only when it exists and ImageUtility.IsImageFile accepts
            // it.
            if (File.Exists(sourceDir + "OEBPS/images/" + cover_image)
                && ImageUtility.IsImageFile(sourceDir + "OEBPS/images/" + cover_image))
            {
                File.Copy(sourceDir + "OEBPS/images/" + cover_image, epubTempDir + "output/OEBPS/images/" + cover_image, true);
            }
            else
            {
                // The template is always copied as cover.png, whatever name was chosen above.
                File.Copy(appDir + "Templates/ePub/cover.png", epubTempDir + "output/OEBPS/images/cover.png", true);
            }
        }

        /// <summary>
        /// Creates the fixed parts of the container: the META-INF and OEBPS folders, the mimetype
        /// file, META-INF/container.xml and, for versions below 3, a display-options file. Each
        /// file is written only when it does not already exist, so calling this again leaves
        /// earlier output untouched.
        /// </summary>
        public void CreateEPubStructure(uint ePubVersion)
        {
            //Create folder structure
            try
            {
                // Creating these also creates epubTempDir and output; errors are ignored here and
                // surface later when files are written.
                Directory.CreateDirectory(epubTempDir + "output" + "/" + "META-INF");
                Directory.CreateDirectory(epubTempDir + "output" + "/" + "OEBPS");
            }
            catch (System.Exception)
            {
            }

            //Copy files
            if (!File.Exists(epubTempDir + "output" + "/" + "mimetype"))
            {
                // File.CreateText writes UTF-8 without a byte order mark and Write adds no
                // newline, so the file holds exactly the media-type string that readers check for.
                using (TextWriter writer = File.CreateText(epubTempDir + "output" + "/" + "mimetype"))
                {
                    writer.Write("application/epub+zip");
                    writer.Flush();
                    writer.Close();
                }
            }

            // Points readers at OEBPS/content.opf, the file CreateContentOPF writes; the two paths
            // must agree.
            if (!File.Exists(epubTempDir + "output" + "/" + "META-INF" + "/" + "container.xml"))
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.Encoding = new System.Text.UTF8Encoding();
          
                using (XmlWriter writer = XmlWriter.Create(epubTempDir + "output" + "/" + "META-INF" + "/" + "container.xml", settings))
                {
                    writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
                    writer.WriteStartElement("container", "urn:oasis:names:tc:opendocument:xmlns:container");
                    writer.WriteAttributeString("version", "1.0");


                    writer.WriteStartElement("rootfiles");
                    writer.WriteStartElement("rootfile");
                    writer.WriteAttributeString("full-path", "OEBPS/content.opf");
                    writer.WriteAttributeString("media-type", "application/oebps-package+xml");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.Flush();
                    writer.Close();
                }
            }
            // For version 3 and above the same specified-fonts setting is instead written as a
            // meta property in content.opf.
            if (ePubVersion < 3 && !File.Exists(epubTempDir + "output" + "/" + "META-INF" + "/" + "com.apple.ibooks.display-options.xml"))
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.Encoding = new System.Text.UTF8Encoding();
           

                using (XmlWriter writer = XmlWriter.Create(epubTempDir + "output" + "/" + "META-INF" + "/" + "com.apple.ibooks.display-options.xml", settings))
                {
                    writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
                    writer.WriteStartElement("display_options");
                    writer.WriteStartElement("platform");
                    writer.WriteAttributeString("name", "*");
                    writer.WriteStartElement("option");
                    writer.WriteAttributeString("name", "specified-fonts");
                    writer.WriteString("true");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.Flush();
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// Writes OEBPS/content.opf: metadata from Metadata.xml with fixed defaults, a manifest of
        /// every file under output/OEBPS, a spine, and a guide. It does nothing if the file already
        /// exists. It must run after pages, images, cover and navigation files are in place,
        /// because the manifest and several conditions are read from what is on disk.
        /// </summary>
        public void CreateContentOPF(ePubSettings ePubsetting)
        {
            if (!File.Exists(epubTempDir + "output" + "/" + "OEBPS" + "/" + "content.opf"))
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.Encoding = new System.Text.UTF8Encoding();
         

                // Default page direction; replaced below only when Metadata.xml is read.
                string ePubDirection = "ltr";
                System.Xml.Serialization.XmlSerializer xs;
                MetaDataReader metaData;
                try
                {
                    xs = new System.Xml.Serialization.XmlSerializer(typeof(MetaDataReader));
                    using (TextReader tw = new StreamReader(sourceDir + "OEBPS" + "/" + "Metadata.xml"))
                    {
                        metaData = (MetaDataReader)xs.Deserialize(tw);
                    }

                    if (metaData != null)
                    {
                        // Only the exact value HORIZONTAL yields ltr; any other value, including a
                        // null Type, yields rtl. A null StoryDirection throws into the catch
                        // before this assignment, leaving ltr.
                        ePubDirection = (metaData.StoryDirection.Type == "HORIZONTAL") ? "ltr" : "rtl";
                    }
                }
                catch (System.Exception)
                {
                    // Any read or parse failure falls back to an empty metadata object, so the
                    // code below still has an object to read.
                    metaData = new MetaDataReader();
                }

                // Cast without range checks; a value outside the enum matches none of the context
                // comparisons below.
                ExportContext expContext = (ExportContext)ePubsetting.mExportAsType;

                using (XmlWriter writer = XmlWriter.Create(epubTempDir + "output" + "/" + "OEBPS" + "/" + "content.opf", settings))
                {
                    writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
                    writer.WriteStartElement("package", "http://www.idpf.org/2007/opf");
                    writer.WriteStartAttribute("version");
                    // One decimal place with invariant culture, so 3 becomes "3.0" and the
                    // separator is a dot under every locale.
                    writer.WriteString(ePubsetting.version.ToString("0.0",CultureInfo.InvariantCulture));
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("unique-identifier");
                    // Must match the id of the dc:identifier element below, which every branch
                    // writes as bookid.
                    writer.WriteString("bookid");
                    writer.WriteEndAttribute();
                    // Declares the vocabularies that the version 3 meta properties further down
                    // use.
                    if (ePubsetting.version >= 3)
                    {
                        writer.WriteAttributeString("prefix", "rendition: http://www.idpf.org/vocab/rendition/#  ibooks: http://vocabulary.itunes.apple.com/rdf/ibooks/vocabulary-extensions-1.0/");
                    }

                    writer.WriteStartElement("metadata");
                    writer.WriteAttributeString("xmlns", "dc", null, "http://purl.org/dc/elements/1.1/");
                    writer.WriteAttributeString("xmlns", "opf", null, "http://www.idpf.org/2007/opf");
                    if (metaData != null)
                    {
                        // Each field follows this pattern: the value is written as given when it
                        // is non-null and not blank after trimming, otherwise a fixed default is
                        // written, so every dc element appears in this branch.
                        if (metaData.BookTitle != null && (metaData.BookTitle.Name != null && metaData.BookTitle.Name.Trim() != ""))
                        {
                            writer.WriteStartElement("dc", "title", "http://purl.org/dc/elements/1.1/");
                            writer.WriteString(metaData.BookTitle.Name);
                            writer.WriteEndElement();
                        }
                        else
                        {
                            writer.WriteStartElement("dc", "title", "http://purl.org/dc/elements/1.1/");
                            writer.WriteString("ePub made using QuarkXPress");
                            writer.WriteEndElement();
                        }

                        if (metaData.BookCreator != null && (metaData.BookCreator.Author != null && metaData.BookCreator.Author.Trim() != ""))
                        {
                            writer.WriteStartElement("dc", "creator", "http://purl.org/dc/elements/1.1/");
                            writer.WriteString(metaData.BookCreator.Author);
                            writer.WriteEndElement();
                        }
                        else
                        {
                            writer.WriteStartElement("dc", "creator", "http://purl.org/dc/elements/1.1/");
                            writer.WriteString("Author: QuarkXPress");
                            writer.WriteEndElement();
                        }

                        if (metaData.BookIdentifier != null && (metaData.BookIdentifier.ISBN != null && metaData.BookIdentifier.ISBN.Trim() != ""))
                        {
                            writer.WriteStartElement("dc", "identifier", "http://purl.org/dc/elements/1.1/");
                            writer.WriteStartAttribute("id");
                            writer.WriteString("bookid");
                            writer.WriteEndAttribute();
                            // The opf:scheme attribute is written only for versions below 3.
                            if (ePubsetting.version < 3)
                            {
                                writer.WriteStartAttribute("opf", "scheme", "http://www.idpf.org/2007/opf");
                                writer.WriteString("ISBN");
                                writer.WriteEndAttribute();
                            }
                            writer.WriteString(metaData.BookIdentifier.ISBN);
                            writer.WriteEndElement();
                        }
                        else
                        {
                            writer.WriteStartElement("dc", "identifier", "http://purl.org/dc/elements/1.1/");
                            writer.WriteStartAttribute("id");
                            writer.WriteString("bookid");
                            writer.WriteEndAttribute();
                            if (ePubsetting.version < 3)
                            {
                                writer.WriteStartAttribute("opf", "scheme", "http://www.idpf.org/2007/opf");
                                writer.WriteString("ISBN");
                                writer.WriteEndAttribute();
                            }
                            writer.WriteString("111-1-11-111111-1");
                            writer.WriteEndElement();
                        }

                        if (metaData.BookPublisher != null && (metaData.BookPublisher.Name != null && metaData.BookPublisher.Name.Trim() != ""))
                        {
                            writer.WriteStartElement("dc", "publisher", "http://purl.org/dc/elements/1.1/");
                            writer.WriteString(metaData.BookPublisher.Name);
                            writer.WriteEndElement();
                        }
                        else
                        {
                            writer.WriteStartElement("dc", "publisher", "http://purl.org/dc/elements/1.1/");
                            writer.WriteString("Publisher: QuarkXPress");
                            writer.WriteEndElement();
                        }

                        if (metaData.BookDescription != null && (metaData.BookDescription.Text != null && metaData.BookDescription.Text.Trim() != ""))
                        {
                            writer.WriteStartElement("dc", "description", "http://purl.org/dc/elements/1.1/");
                            writer.WriteString(metaData.BookDescription.Text);
                            writer.WriteEndElement();
                        }
                        else
                        {
                            writer.WriteStartElement("dc", "description", "http://purl.org/dc/elements/1.1/");
                            writer.WriteString("This is a sample book created using QuarkXPress");
                            writer.WriteEndElement();
                        }

                        if (metaData.BookLanguage != null && (metaData.BookLanguage.Text != null && metaData.BookLanguage.Text.Trim() != ""))
                        {
                            writer.WriteStartElement("dc", "language", "http://purl.org/dc/elements/1.1/");
                            writer.WriteString(metaData.BookLanguage.Text);
                            writer.WriteEndElement();
                        }
                        else
                        {
                            writer.WriteStartElement("dc", "language", "http://purl.org/dc/elements/1.1/");
                            writer.WriteString("en");
                            writer.WriteEndElement();
                        }

                        // Keywords are trimmed before writing and blank or null entries are
                        // skipped; the three default subjects are added only when none were
                        // written.
                        bool subjectAdded = false; //If not, then add default subjects
                        foreach (Subject subject in metaData.BookSubjects)
                        {
                            if (subject != null && (subject.Keyword != null && subject.Keyword.Trim() != ""))
                            {
                                writer.WriteStartElement("dc", "subject", "http://purl.org/dc/elements/1.1/");
                                writer.WriteString(subject.Keyword.Trim());
                                writer.WriteEndElement();
                                subjectAdded = true;
                            }
                        }
                        if (!subjectAdded)
                        {
                                writer.WriteStartElement("dc", "subject", "http://purl.org/dc/elements/1.1/");
                                writer.WriteString("epub");
                                writer.WriteEndElement();

                                writer.WriteStartElement("dc", "subject", "http://purl.org/dc/elements/1.1/");
                                writer.WriteString("ebook");
                                writer.WriteEndElement();

                                writer.WriteStartElement("dc", "subject", "http://purl.org/dc/elements/1.1/");
                                writer.WriteString("QuarkXPress");
                                writer.WriteEndElement();
                        }
                    }
                    else
                    {
                        // Reached only when the deserializer returned null; writes the same
                        // defaults, with all default subjects in a single element.
                        writer.WriteStartElement("dc", "title", "http://purl.org/dc/elements/1.1/");
                        writer.WriteString("ePub made using QuarkXPress");
                        writer.WriteEndElement();

                        writer.WriteStartElement("dc", "creator", "http://purl.org/dc/elements/1.1/");
                        writer.WriteString("Author: QuarkXPress");
                        writer.WriteEndElement();

                        writer.WriteStartElement("dc", "identifier", "http://purl.org/dc/elements/1.1/");
                        writer.WriteStartAttribute("id");
                        writer.WriteString("bookid");
                        writer.WriteEndAttribute();
                        if (ePubsetting.version < 3)
                        {
                            writer.WriteStartAttribute("opf", "scheme", "http://www.idpf.org/2007/opf");
                            writer.WriteString("ISBN");
                            writer.WriteEndAttribute();
                        }
                        writer.WriteString("111-1-11-111111-1");
                        writer.WriteEndElement();

                        writer.WriteStartElement("dc", "publisher", "http://purl.org/dc/elements/1.1/");
                        writer.WriteString("Publisher: QuarkXPress");
                        writer.WriteEndElement();

                        writer.WriteStartElement("dc", "description", "http://purl.org/dc/elements/1.1/");
                        writer.WriteString("This is a sample book created using QuarkXPress");
                        writer.WriteEndElement();

                        writer.WriteStartElement("dc", "language", "http://purl.org/dc/elements/1.1/");
                        writer.WriteString("en");
                        writer.WriteEndElement();

                        writer.WriteStartElement("dc", "subject", "http://purl.org/dc/elements/1.1/");
                        writer.WriteString("epub, ebooks, quark, xpress");
                        writer.WriteEndElement();
                    }

                    // Modification time in UTC to the second.
                    if (ePubsetting.version > 2)
                    {
                        writer.WriteStartElement("meta");
                        writer.WriteStartAttribute("property");
                        writer.WriteString("dcterms:modified");
                        writer.WriteEndAttribute();
                        writer.WriteString(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)); //Format: 2011-01-01T12:00:00Z
                        writer.WriteEndElement();
                    }
                    // Refers to the manifest item with id cover-image, written further down.
                    writer.WriteStartElement("meta");
                    writer.WriteStartAttribute("name");
                    writer.WriteString("cover");
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("content");
                    writer.WriteString("cover-image");
                    writer.WriteEndAttribute();
                    writer.WriteEndElement();

                    //Dealing with ePub3 changes

                    //Identify ExportContext - Kindle, ePub3 or ePub2
                    if (ePubsetting.version >= 3)
                    {                      

                        // A nonzero mExportAsFixedLayout means pre-paginated; zero means
                        // reflowable.
                        writer.WriteStartElement("meta");
                        writer.WriteStartAttribute("property");
                        writer.WriteString("rendition:layout");
                        writer.WriteEndAttribute();
                        writer.WriteString((ePubsetting.mExportAsFixedLayout != 0) ? "pre-paginated" : "reflowable");
                        writer.WriteEndElement();

                        // Orientation 1 gives landscape and 2 gives portrait; 0 or any other value
                        // gives auto.
                        writer.WriteStartElement("meta");
                        writer.WriteStartAttribute("property");
                        writer.WriteString("rendition:orientation");
                        writer.WriteEndAttribute();
                        switch ((PageOrientationType)ePubsetting.mRenditionOrientation)
                        {
                            case PageOrientationType.kLandscape:
                                writer.WriteString("landscape");
                                break;
                            case PageOrientationType.kPortriat:
                                writer.WriteString("portrait");
                                break;
                            case PageOrientationType.kAuto:
                            default:
                                writer.WriteString("auto");
                                break;
                        }
                        writer.WriteEndElement();

                        // Only value 1 (kSinglePage) turns spreads off; auto, left- and
                        // right-facing all give auto.
                        writer.WriteStartElement("meta");
                        writer.WriteStartAttribute("property");
                        writer.WriteString("rendition:spread");
                        writer.WriteEndAttribute();
                        if (ePubsetting.mRenditionSpread == 1) //1 is single page..
                        {
                            writer.WriteString("none");
                        }
                        else
                        {
                            writer.WriteString("auto");
                        }
                        writer.WriteEndElement();

                        writer.WriteStartElement("meta");
                        writer.WriteStartAttribute("property");
                        writer.WriteString("ibooks:specified-fonts");
                        writer.WriteEndAttribute();
                       writer.WriteString("true");
                        writer.WriteEndElement();   
                        
                        // Resolution written as width, "x" and height with no spaces, e.g.
                        // mOriginalHRes 1024 and mOriginalVRes 768 give "1024x768".
                        if (expContext == ExportContext.kKindle)
                        {
                            writer.WriteStartElement("meta");
                            writer.WriteAttributeString("name", "original-resolution");

                            string origResolution = ePubsetting.mOriginalHRes.ToString();
                            origResolution += "x";
                            origResolution += ePubsetting.mOriginalVRes.ToString();

                            writer.WriteAttributeString("content", origResolution);
                            writer.WriteEndElement();
                        }

                    }

                    // Uses the generator name from Metadata.xml when present; otherwise a fixed
                    // name.
                    string generatorName = ((metaData.ContentGeneratorName != null) && (metaData.ContentGeneratorName.Name != null))
                                                    ? metaData.ContentGeneratorName.Name
                                                    : "QuarkXPress";
                    writer.WriteStartElement("meta");
                    writer.WriteAttributeString("name", "generator");
                    writer.WriteAttributeString("content", generatorName);
                    writer.WriteEndElement();

                    // Closes metadata; the manifest follows.
                    writer.WriteEndElement();

                    // The id ncx here must match the toc attribute the spine is given below.
                    writer.WriteStartElement("manifest");
                    writer.WriteStartElement("item");
                    writer.WriteStartAttribute("id");
                    writer.WriteString("ncx");
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("href");
                    writer.WriteString("toc.ncx");
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("media-type");
                    writer.WriteString("application/x-dtbncx+xml");
                    writer.WriteEndAttribute();
                    writer.WriteEndElement();

                    // Listed explicitly; the directory scan below skips cover.xhtml so it is not
                    // listed twice.
                    writer.WriteStartElement("item");
                    writer.WriteStartAttribute("id");
                    writer.WriteString("cover");
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("href");
                    writer.WriteString("cover.xhtml");
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("media-type");
                    writer.WriteString("application/xhtml+xml");
                    writer.WriteEndAttribute();
                    // The svg property is added only for versions above 2 in the kEpub context
                    // with reflowable layout.
                    if ((ePubsetting.version > 2)
                        && ((expContext == ExportContext.kEpub)
                        && (ePubsetting.mExportAsFixedLayout == 0)))
                    {
                        writer.WriteAttributeString("properties", "svg");
                    }

                    writer.WriteEndElement();

                    // Both flags stay false below version 3 or for auto and single-page spreads,
                    // which disables blank pages and spread properties.
                    bool isDefaultLeftPage = false;
                    bool isBlankPageRequired = false;

                    // The same setting that chose rendition:spread above is read here as a page
                    // layout option.
                    PageLayoutOptionType pageSpread = (PageLayoutOptionType) ePubsetting.mRenditionSpread;
                    if (ePubsetting.version >= 3)
                    {
                        if (pageSpread == PageLayoutOptionType.kLeftFacingPage)
                        {
                            isBlankPageRequired = true;
                            isDefaultLeftPage = false;
                        }
                        else if (pageSpread == PageLayoutOptionType.kRightFacingPage)
                        {
                            isBlankPageRequired = true;
                            isDefaultLeftPage = true;
                        }
                    }

                    // Same selection order as in CreateBookCover, so the manifest names the file
                    // that was copied.
                    string cover_image = "cover.png";

                    if (File.Exists(sourceDir + "OEBPS/images/cover.jpg"))
                    {
                        cover_image = "cover.jpg";
                    }
                    else if (File.Exists(sourceDir + "OEBPS/images/cover.gif"))
                    {
                        cover_image = "cover.gif";
                    }

                    // Looked up by lowercase extension with its dot, e.g. ".jpg"; null when the
                    // table has no entry for it.
                    string cover_media_type = mimeHash[Path.GetExtension(sourceDir + "OEBPS/images/" + cover_image).ToLower()] as string;

                    //Write item for cover image
                    writer.WriteStartElement("item");
                    // Id cover-image is what the cover meta in metadata refers to.
                    writer.WriteStartAttribute("id");
                    writer.WriteString("cover-image");
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("href");
                    writer.WriteString("images/" + cover_image);
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("media-type");
                    writer.WriteString(cover_media_type);
                    writer.WriteEndAttribute();
                    writer.WriteEndElement();

                    //nav
               
                    if(File.Exists(epubTempDir + "output" + "/" + "OEBPS" + "/" + "nav.xhtml"))
                    {
                        // Listed whenever nav.xhtml has been copied in; the nav property marks it
                        // as the navigation document for versions above 2.
                        writer.WriteStartElement("item");
                        writer.WriteAttributeString("id", "nav");
                        writer.WriteAttributeString("href", "nav.xhtml");
                        writer.WriteAttributeString("media-type", "application/xhtml+xml");
                        if (ePubsetting.version > 2)
                        {
                            writer.WriteAttributeString("properties", "nav");
                        }
                        writer.WriteEndElement();
                    }

                    // Only the right-facing case needs a blank page item; blankpage.xhtml itself
                    // is created later, while the spine is written.
                    if (isDefaultLeftPage && isBlankPageRequired)
                    {
                        writer.WriteStartElement("item");
                        writer.WriteStartAttribute("id");
                        writer.WriteString("blankpage");
                        writer.WriteEndAttribute();
                        writer.WriteStartAttribute("href");
                        writer.WriteString("blankpage.xhtml");
                        writer.WriteEndAttribute();
                        writer.WriteStartAttribute("media-type");
                        writer.WriteString("application/xhtml+xml");
                        writer.WriteEndAttribute();
                        writer.WriteEndElement();
                    }

                    // Every file under output/OEBPS at this moment, including subfolders such as
                    // images; files added afterwards are not listed.
                    string[] allFiles = Directory.GetFiles(epubTempDir + "output" + "/" + "OEBPS", "*", SearchOption.AllDirectories);
                    int numberOfPages = 0;
                    // Each file gets one manifest item unless it is in the exclusion list below.
                    foreach (string file in allFiles)
                    {
                        string fileName = Path.GetFileName(file).ToLower();
                        // Non-page files get a random id, so ids differ between runs but stay
                        // distinct within one.
                        string idString =   "navpoint-" + 
                                            Path.GetFileNameWithoutExtension(Path.GetRandomFileName());

                        string href = FileUtility.GetRelativePath(file, "" + epubTempDir + "output" + "/" + "OEBPS" + "/");
                        
                        // The name and prefix are both lowercased for this match. A matching file
                        // is counted as a page and its id becomes its file name without extension,
                        // so the spine can refer to it by prefix plus index.
                        if (fileName.StartsWith(PackagerConstants.kContentFilePrefix.ToLower()) && fileName.EndsWith(PackagerConstants.kContentFileExtension))
                        {
                            numberOfPages++;
                            idString = Path.GetFileNameWithoutExtension(file);
                        }

                        // These files are listed with fixed ids above or do not belong in the
                        // manifest, so they are skipped to avoid duplicates.
                        if (   fileName != "toc.ncx" 
                            && fileName != "nav.xhtml"
                            && fileName != "cover.xhtml" 
                            && fileName != "cover.png"
                            && fileName != "cover.jpg"
                            && fileName != "cover.gif"
                            && fileName != "content.opf")
                        {
                            writer.WriteStartElement("item");
                            // Extensions missing from the table get application/octet-stream.
                            string currentMimeType = mimeHash[Path.GetExtension(file).ToLower()] as string;
                            writer.WriteAttributeString("id", idString);
                            writer.WriteAttributeString("href", href);
                            writer.WriteStartAttribute("media-type");
                            if (currentMimeType == null)
                                currentMimeType = "application/octet-stream";    
                      
                            writer.WriteString(currentMimeType);
                            writer.WriteEndAttribute();
                            // Content pages in versions above 2 are marked scripted, plus svg when
                            // FileUtility.FindInFile finds "<svg" in the file.
                            if ((ePubsetting.version > 2) 
                                        && fileName.StartsWith(PackagerConstants.kContentFilePrefix.ToLower()) 
                                        && fileName.EndsWith(PackagerConstants.kContentFileExtension))
                            {
                                if (FileUtility.FindInFile(file, "<svg")){
                                    writer.WriteAttributeString("properties", "svg scripted");       
                                } else {
                                    writer.WriteAttributeString("properties", "scripted");  
                                }
                            }                         
                            writer.WriteEndElement();
                        }
                    }
                    writer.WriteEndElement();

                    // The toc attribute names the ncx manifest item.
                    writer.WriteStartElement("spine");
                    writer.WriteStartAttribute("toc");
                    writer.WriteString("ncx");
                    writer.WriteEndAttribute();
                    // Direction from Metadata.xml, only for versions above 2.
                    if (ePubsetting.version > 2)
                    {
                        writer.WriteAttributeString("page-progression-direction", ePubDirection);
                    }

                    // The cover page always comes first in reading order.
                    writer.WriteStartElement("itemref");
                    writer.WriteStartAttribute("idref");
                    writer.WriteString("cover");
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("linear");
                    writer.WriteString("yes");
                    writer.WriteEndAttribute();
                    writer.WriteEndElement();

                    
                    //Include table of contents (nav.xhtml)
                    if (ePubsetting.mExportAsFixedLayout == 0 
                        && File.Exists(epubTempDir + "output" + "/" + "OEBPS" + "/" + "nav.xhtml"))
                    {                        
                        // Added only for reflowable layout and outside the linear reading order;
                        // in fixed layout nav stays in the manifest but not the spine.
                        writer.WriteStartElement("itemref");
                        writer.WriteAttributeString("idref", "nav");
                        writer.WriteAttributeString("linear", "no");                        
                        writer.WriteEndElement();
                    }

                    // True only for a right-facing spread in version 3 or above.
                    if (isBlankPageRequired && isDefaultLeftPage)
                    {
                        // Written now, after the manifest scan, so the scan did not list it
                        // alongside the explicit blankpage item.
                        CreateHTMLFile(ePubsetting, false);
                        writer.WriteStartElement("itemref");
                        writer.WriteStartAttribute("idref");
                        writer.WriteString("blankpage");
                        writer.WriteEndAttribute();
                        writer.WriteEndElement();
                    }

                    // Pages are referenced as the content prefix plus 0 to numberOfPages-1, so
                    // content files must be numbered contiguously from 0 for every idref to match
                    // a manifest id.
                    for (int i = 0; i < numberOfPages; ++i)
                    {
                        writer.WriteStartElement("itemref");
                        writer.WriteStartAttribute("idref");
                        writer.WriteString(PackagerConstants.kContentFilePrefix + i.ToString());
                        writer.WriteEndAttribute();

                        // Alternates spread sides. With a right-facing start, page 0 is right,
                        // page 1 left, page 2 right; with a left-facing start, page 0 is left and
                        // page 1 right.
                        if (isBlankPageRequired)
                        {
                            writer.WriteStartAttribute("properties");
                            writer.WriteString(isDefaultLeftPage ? "rendition:spread-both page-spread-right" : "rendition:spread-both page-spread-left");
                            isDefaultLeftPage = !isDefaultLeftPage;
                            writer.WriteEndAttribute();
                        }

                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();

                    // Closes the spine's sibling order: guide comes last in the package.
                    writer.WriteStartElement("guide");
                    writer.WriteStartElement("reference");
                    writer.WriteStartAttribute("href");
                    writer.WriteString("cover.xhtml");
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("type");
                    writer.WriteString("cover");
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("title");
                    writer.WriteString("Cover");
                    writer.WriteEndAttribute();
                    writer.WriteEndElement();

                    // The toc reference is added only when nav.xhtml exists.
                    if (File.Exists(epubTempDir + "output" + "/" + "OEBPS" + "/" + "nav.xhtml"))
                    {
                        writer.WriteStartElement("reference");
                        writer.WriteAttributeString("href", "nav.xhtml");
                        writer.WriteAttributeString("type", "toc");
                        writer.WriteAttributeString("title", "Table Of Contents");
                        writer.WriteEndElement();                        
                    }

                    writer.WriteEndElement();

                    writer.Flush();
                    writer.Close();
                }
            }

        }   //content.opf

 
        /// <summary>
        /// Zips the output tree into a temporary archive, then copies it to destDir plus
        /// destFileName, overwriting any existing file. Every entry is stored without compression
        /// and entry names use backslashes.
        /// </summary>
        public void GenerateEpubFile()
        {
            // Inside epubTempDir but outside output, so the archive is never packed into itself.
            string tempZipFilePath = epubTempDir + Path.GetFileName(destFileName);
            ZipStorer zp = ZipStorer.Create(tempZipFilePath, "");
            zp.EncodeUTF8 = true;
            try
            {
                // The mimetype entry goes first and uncompressed, as the EPUB container format
                // requires.
                zp.AddFile(ZipStorer.Compression.Store, epubTempDir + "output" + "/" + "mimetype", "mimetype", "");

                // Only plain files directly in META-INF; subfolders fail the File.Exists check and
                // are skipped.
                foreach (string currentFile in Directory.GetFileSystemEntries(epubTempDir + "output/META-INF"))
                {
                    if (File.Exists(currentFile))
                    {
                        zp.AddFile(ZipStorer.Compression.Store, currentFile, "META-INF" + "\\" + Path.GetFileName(currentFile), "");
                    }
                }

                // Only files directly in OEBPS; the images subtree is added by CopyImagesDir
                // below.
                foreach (string currentFile in Directory.GetFileSystemEntries(epubTempDir + "output/OEBPS"))
                {
                    if (File.Exists(currentFile))
                    {
                        zp.AddFile(ZipStorer.Compression.Store, currentFile, "OEBPS" + "\\" + Path.GetFileName(currentFile), "");
                    }
                }

                // Needs output/OEBPS/images to exist, since Directory.GetFileSystemEntries throws
                // for a missing folder; CopyResources creates it.
                CopyImagesDir(zp, epubTempDir + "output" + "/" + "OEBPS" + "/" + "images");
            }
            finally
            {
                // The archive is closed even when adding fails; the exception then propagates and
                // the copy below is skipped.
                zp.Close();
            }
            // Runs only after the archive is closed, so the copied file is complete.
            File.Copy(tempZipFilePath, destDir + destFileName, true);
        }

        /// <summary>
        /// Adds every file under sourceDirectory to the archive, descending into subfolders.
        /// </summary>
        private void CopyImagesDir(ZipStorer zip, string sourceDirectory)
        {
            string[] allFiles = Directory.GetFileSystemEntries(sourceDirectory);
            // Fallback prefix, kept when the marker below is not found.
            string basePath = "OEBPS\\images\\";
            // Entry names start at the "OEBPS/images" part of the path, so the archive gets no
            // temporary-folder prefix.
            int index = sourceDirectory.IndexOf("OEBPS/images");
            try
            {
                // If the marker is missing, IndexOf returns -1 and Substring throws; the empty
                // catch then keeps the fallback prefix.
                basePath = sourceDirectory.Substring(index);                
                if (basePath[basePath.Length - 1] != Path.DirectorySeparatorChar)
                    basePath = basePath + Path.DirectorySeparatorChar;
                   
            }
            catch (System.Exception)
            {
            }

            // Subfolders recurse with their own path, so nested files keep their folder in the
            // entry name.
            foreach (string currentFile in allFiles)
            {
                if (Directory.Exists(currentFile))
                {
                    CopyImagesDir(zip, currentFile);
                }
                else if (File.Exists(currentFile))
                {
                    zip.AddFile(ZipStorer.Compression.Store, currentFile, basePath + Path.GetFileName(currentFile), "");
                }
            }
        }

 
        // Interactive media assets
        private void CollectInteractiveAssetsToPath(string path) {
            // Copies each distinct interactive media file into the images folder under a new
            // random name and rewrites asset entries to point there; returns at once when there
            // are no assets. For example, a path ending movie.mp4 with random part abcd1234 is
            // copied to path plus "/qabcd1234.mp4" and referenced as "images/qabcd1234.mp4".
            if (qxpAssets == null || qxpAssets.GetLength(0) < 1)
            {
                return;
            }
            // maintain a list of the assets on each interactive object so we can change the HTML up link, now that we've reset the image path
            Hashtable assetToInteractiveObjectMap = new Hashtable();
            // Every path of every asset in order, duplicates included.
            ArrayList assetListTotal = new ArrayList();
            
            foreach (Asset asset in qxpAssets) {
                string[] list = asset.path;
                
                // Keyed by boxID; a repeated boxID overwrites the earlier entry.
                assetToInteractiveObjectMap[asset.boxID] = list;

                //add the complete asset list to collective list (for deduping purposes.)
                foreach (String item in list)
                {
                  assetListTotal.Add(item);
                }
            }
            ICollection keys = assetToInteractiveObjectMap.Keys;
 
            //Remove duplicate entries in list..
            ArrayList tmp = new ArrayList();
            // Keeps the first occurrence of each path in its original order, so a file shared by
            // several boxes is copied once.
            for (int i = 0; i < assetListTotal.Count; i++)
            {
                if (!tmp.Contains(assetListTotal[i]))
                {
                    tmp.Add(assetListTotal[i]);
                }
            }
            
			// Typed copy of the deduplicated list, iterated below.
			string[] deDupedAssetList = (string[])(tmp.ToArray(typeof(string)));
 
 
            // A new list holding the same Asset entries; it replaces qxpAssets at the end.
            ArrayList updatedAssets = new ArrayList(qxpAssets);
            foreach (string asset in deDupedAssetList) {
                // Keeps the "q" prefix and the original extension; an extensionless asset gets a
                // name with no dot.
                string newName = Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
                string ext = Path.GetExtension(asset);
                StringBuilder sb = new StringBuilder(path);
                sb.Append("/q" + newName);
                if (ext.Length > 0) {
                    sb.Append(ext);
                }
                // A missing source file is not copied, but references to it are still rewritten
                // below. File.Copy without overwrite throws if the target already exists.
                if (File.Exists(asset)) {
                    File.Copy(asset, sb.ToString());
                }
                
                // Each box whose list contains this path gets a rewritten list.
                foreach (string interactiveBoxKey in keys) {
                    
                    // Built from the map entry, which holds the paths as read from the asset list.
                    ArrayList originalAssetArray = new ArrayList((string[])assetToInteractiveObjectMap[interactiveBoxKey]);
                    bool wasFound = false;
                    for (int i=0; i<originalAssetArray.Count;i++) {
                        string val = (string)originalAssetArray[i];
                        if (val.Equals(asset)) {
                            StringBuilder assetPathSB = new StringBuilder("images/");
                            assetPathSB.Append(Path.GetFileName(sb.ToString()));
                            originalAssetArray[i] = assetPathSB.ToString();
                            wasFound = true;
                        }
                    }
                    // The rewritten list is written back to every updatedAssets entry with this
                    // boxID.
                    if (wasFound) {
                        //now need to save this change back into the updatedAssets array (which is then used as qxpAssets array).
                        for (int i=0; i<updatedAssets.Count;i++) {
                            Asset anAsset = (Asset)updatedAssets[i];
                            if (anAsset.boxID.Equals(interactiveBoxKey)) {
                                anAsset.path = (string[])(originalAssetArray.ToArray(typeof(string)));
                            }
                        }
                    }   
                }
            }
            // From here on AssetPathsForBoxID returns the rewritten paths.
            qxpAssets = (Asset[])(updatedAssets.ToArray(typeof(Asset)));
        }
        /// <summary>
        /// Returns the path array of the first asset whose boxID equals boxID; null for a null or
        /// empty id, or when no asset matches.
        /// </summary>
        private string[] AssetPathsForBoxID(string boxID) {
            if (boxID == null || boxID.Length < 1) {
                return null;
            }
            foreach(Asset asset in qxpAssets) {
                if (asset.boxID.Equals(boxID)) {
                    return asset.path;
                }
            }
            return null;
            
        }
        /// <summary>
        /// Points each box in boxes at its first asset path through the parser. Returns false when
        /// there are no boxes; otherwise the AND of the non-video updates, so video boxes never
        /// turn the result false. Boxes without assets are skipped.
        /// </summary>
        private bool UpdateHTMLForBoxesOfType(ePubHTMLParser.HTMLParser html, string[] boxes, ePubHTMLParser.eMediaType type) {
            if (boxes == null || boxes.GetLength(0) < 1) {
                return false;
            }
            bool retValue = true;
            foreach (string box in boxes) {
                string[] assets = AssetPathsForBoxID(box);
                if (assets != null && assets.GetLength(0) > 0) {
             
                    // Video tags are updated through an attribute table whose source entry holds
                    // the first path.
                    if (type == ePubHTMLParser.eMediaType.kVideo) {
                        //special case.. need source 
					    Hashtable parms = new Hashtable();
                        parms.Add(ePubHTMLParser.ePropertyNames.kElementSource, assets[0]);
					    html.UpdateVideoTagAttributesForBoxID(parms, box);
                    } else {
                        // The result accumulates with AND, so one failed box makes the whole call
                        // return false.
                        retValue &= html.UpdateSourcePathForBoxIDOfType(assets[0], box, type);
                    }
                }
            }
            return retValue;
        }
        /// <summary>
        /// Opens the page, rewrites video boxes then audio boxes, and saves it. It must run after
        /// CollectInteractiveAssetsToPath so the paths written are the copied images/ ones.
        /// </summary>
        private void UpdateInteractiveAssetsInFileAtPath(string newFilePath) {
            ePubHTMLParser.HTMLParser html = new ePubHTMLParser.HTMLParser(newFilePath);
            string[] videoBoxes = html.VideoBoxes();
            UpdateHTMLForBoxesOfType(html, videoBoxes,ePubHTMLParser.eMediaType.kVideo);
            
            string[] audioBoxes = html.AudioBoxes();
            UpdateHTMLForBoxesOfType(html, audioBoxes,ePubHTMLParser.eMediaType.kAudio);
    
            // Changes made by the two updates are written back to the page only here.
            html.Save();
        }        
        
        /// <summary>
        /// Fills output/OEBPS with the source images, the renamed interactive media, content pages
        /// and stylesheets from sourceDir/OEBPS, and the stylesheet at mTOCPath as toc.css.
        /// </summary>
        public void CopyResources(ePubSettings ePubsetting)
        {
            //Create images folder & copy images into the directory
            if (!Directory.Exists(epubTempDir + "output" + "/" + "OEBPS" + "/" + "images"))
            {
                // Created first so both the image copy and the media copy have a target.
                Directory.CreateDirectory(epubTempDir + "output" + "/" + "OEBPS" + "/" + "images");
            }
            // The exported images are copied first, so the renamed media copied next land beside
            // them.
            FileUtility.CopyDirectory(sourceDir + "OEBPS/images", epubTempDir + "output" + "/" + "OEBPS" + "/" + "images", false);
            CollectInteractiveAssetsToPath(epubTempDir + "output" + "/" + "OEBPS" + "/" + "images");
            
            // copy flow units and stylesheets to output/OEBPS            
            if(Directory.Exists(sourceDir + "OEBPS"))
            {
                // Only entries directly in sourceDir/OEBPS; other files there are left out.
                foreach (string fileName in Directory.GetFileSystemEntries(sourceDir + "OEBPS"))
                {
                    String filePart = Path.GetFileName(fileName);
                    // Pages matching the content prefix and extension are copied, overwriting any
                    // earlier copy.
                    if (filePart.StartsWith(PackagerConstants.kContentFilePrefix) && filePart.EndsWith(PackagerConstants.kContentFileExtension))
                    {
                        String newPath = epubTempDir + "output" + "/" + "OEBPS" + "/" + Path.GetFileName(fileName);
                        File.Copy(fileName, newPath, true);
                        // Only reflowable output has its pages rewritten to the renamed media
                        // paths.
                        if (ePubsetting.mExportAsFixedLayout==0) { //Non fixed layout requires updates
                            this.UpdateInteractiveAssetsInFileAtPath(newPath); 
                        }
                    }
                    else if (filePart.EndsWith(PackagerConstants.kCSSFileExtension))
                    {
                        String newPath = epubTempDir + "output" + "/" + "OEBPS" + "/" + Path.GetFileName(fileName);
                        File.Copy(fileName, newPath, true);
                    }
                }
            }
            // Copied only if mTOCPath names an existing file; an existing toc.css is overwritten.
            if (File.Exists(ePubsetting.mTOCPath))
            {
                File.Copy(ePubsetting.mTOCPath, epubTempDir + "output/OEBPS/toc.css", true);
            }
        }

        /// <summary>
        /// Provides the navigation files. It copies nav.xhtml if the source has one, then copies
        /// toc.ncx and returns if the source has one, otherwise writes a minimal toc.ncx. It must
        /// run before CreateContentOPF, which checks for nav.xhtml when building the manifest,
        /// spine and guide.
        /// </summary>
        public void CreateTableOfContents(uint version)
        {
            if (File.Exists(sourceDir + "OEBPS/nav.xhtml"))
            {
                File.Copy(sourceDir + "OEBPS/nav.xhtml", epubTempDir + "output/OEBPS/nav.xhtml", true);
            }
            
            // A source toc.ncx wins and no file is generated.
            if (File.Exists(sourceDir + "OEBPS/toc.ncx"))
            {
                File.Copy(sourceDir + "OEBPS/toc.ncx", epubTempDir + "output/OEBPS/toc.ncx", true);
                return;
            }
            
            // Fallback NCX: fixed dtb:uid, depth 1, zero page counts, a fixed title and a single
            // nav point to cover.xhtml with play order 1.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = new System.Text.UTF8Encoding();
            using (XmlWriter writer = XmlWriter.Create(epubTempDir + "output" + "/" + "OEBPS" + "/" + "toc.ncx", settings))
            {
                
                writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
                writer.WriteStartElement("ncx", "http://www.daisy.org/z3986/2005/ncx/");
                writer.WriteStartAttribute("version");
                writer.WriteString("2005-1");
                writer.WriteEndAttribute();
                writer.WriteStartElement("head");
                writer.WriteStartElement("meta");
                writer.WriteStartAttribute("name");
                writer.WriteString("dtb:uid");
                writer.WriteEndAttribute();
                writer.WriteStartAttribute("content");
                writer.WriteString("urn:uuid:0cc33cbd-94e2-49c1-909a-72ae16bc2658");
                writer.WriteEndAttribute();
                writer.WriteEndElement();
                writer.WriteStartElement("meta");
                writer.WriteStartAttribute("name");
                writer.WriteString("dtb:depth");
                writer.WriteEndAttribute();
                writer.WriteStartAttribute("content");
                writer.WriteString("1");
                writer.WriteEndAttribute();
                writer.WriteEndElement();
                writer.WriteStartElement("meta");
                writer.WriteStartAttribute("name");
                writer.WriteString("dtb:totalPageCount");
                writer.WriteEndAttribute();
                writer.WriteStartAttribute("content");
                writer.WriteString("0");
                writer.WriteEndAttribute();
                writer.WriteEndElement();
                writer.WriteStartElement("meta");
                writer.WriteStartAttribute("name");
                writer.WriteString("dtb:maxPageNumber");
                writer.WriteEndAttribute();
                writer.WriteStartAttribute("content");
                writer.WriteString("0");
                writer.WriteEndAttribute();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("docTitle");
                writer.WriteStartElement("text");
                    writer.WriteString("Hello World: My First EPUB");
                writer.WriteEndElement();
                writer.WriteEndElement();
                // The map holds only the cover entry; content pages get no nav points here.
                writer.WriteStartElement("navMap");
                writer.WriteStartElement("navPoint");
                writer.WriteStartAttribute("id");
                writer.WriteString("cover");
                writer.WriteEndAttribute();
                writer.WriteStartAttribute("playOrder");
                writer.WriteString("1");
                writer.WriteEndAttribute();
                writer.WriteStartElement("navLabel");
                writer.WriteStartElement("text");
                    writer.WriteString("Book Cover");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("content");
                writer.WriteStartAttribute("src");
                writer.WriteString("cover.xhtml");
                writer.WriteEndAttribute();
                writer.WriteEndElement();     

                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.Flush();
                writer.Close();
            }
        }
                
        /// <summary>
        /// Writes OEBPS/blankpage.xhtml, always under that name, overwriting any existing file.
        /// With addCover true the body holds an img whose src is the literal "#COVERIMAGE#";
        /// CreateContentOPF calls it with false, giving an empty body.
        /// </summary>
        public void CreateHTMLFile(ePubSettings ePubsetting, bool addCover)
        {
            
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = new System.Text.UTF8Encoding();
 
            // The same name CreateContentOPF lists in its manifest and spine.
            using (XmlWriter writer = XmlWriter.Create(epubTempDir + "output" + "/" + "OEBPS" + "/" + "blankpage.xhtml", settings))
            {
               
                writer.WriteStartElement("html", "http://www.w3.org/1999/xhtml");
            
                writer.WriteStartElement("head");
                    writer.WriteStartElement("title");
                    writer.WriteString("Cover");
                    writer.WriteEndElement();

                    writer.WriteStartElement("style");
                    writer.WriteAttributeString("type", "text/css");
                    writer.WriteString("img { max-width: 100%; }");
                    writer.WriteEndElement();

                    // Viewport sized from the original resolution, e.g. 1024 and 768 give
                    // "width=1024,height=768".
                    writer.WriteStartElement("meta");
                    writer.WriteAttributeString("name", "viewport");
                    string viewportStr = "width=";
                    viewportStr += ePubsetting.mOriginalHRes.ToString();
                    viewportStr += ",height=";
                    viewportStr += ePubsetting.mOriginalVRes.ToString();

                    writer.WriteAttributeString("content", viewportStr);
                    writer.WriteEndElement();
                
                writer.WriteEndElement();

                writer.WriteStartElement("body");
                if (addCover)
                {
                    writer.WriteStartElement("div");
                    writer.WriteAttributeString("id", "cover-image");

                    writer.WriteStartElement("img");
                    writer.WriteAttributeString("src", "#COVERIMAGE#");
                    writer.WriteAttributeString("alt", "Epub cover");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();

                writer.WriteEndElement();
                writer.Flush();
                writer.Close();
            }
        }
    }
}
