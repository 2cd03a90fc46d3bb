/*
 * Tests the epub command end to end: MakeBook writes a small book into a new temporary folder,
 * Export runs Program.Main with epub, the folder as both source and destination and any name=value
 * settings, and the tests then open book.epub with ZipArchive and check content.opf, the pages and
 * the entries through namespace-aware XPath. Settings are passed as the strings a command line
 * would give. The cover image is taken from the Templates folder next to the assembly that holds
 * Program, so that folder must be present there.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using Xunit;

namespace PackageHelper.Tests
{
    public class EpubTests
    {
        /// <summary>
        /// Each entry here is expected in content.opf: the Edition name as dc:title, the
        /// Contributor as dc:creator, the ISBN as dc:identifier and the two keywords as subjects.
        /// </summary>
        private const string Metadata = "<Metadata><Edition Name=\"Birds of Winter\"/><Identifier ISBN=\"978-3-16-148410-0\"/>"
            + "<Contributor Author=\"Ann Author\"/><StoryDirection Type=\"HORIZONTAL\"/>"
            + "<Subject Keyword=\"birds\"/><Subject Keyword=\"winter\"/></Metadata>";

        // A book folder: two pages, the second with a video box, a css, an image, and an asset list whose video the test wrote.
        private static string MakeBook(bool withMetadata)
        {
            string source = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string oebps = Directory.CreateDirectory(Path.Combine(source, "OEBPS")).FullName;
            Directory.CreateDirectory(Path.Combine(oebps, "images"));
            File.WriteAllText(Path.Combine(source, "clip.mp4"), "not really a video");
            // The asset's ID matches the div id in Flow_1.xhtml, the box whose video src the
            // export is expected to rewrite.
            File.WriteAllText(Path.Combine(source, "AssetList.xml"),
                "<AssetList><Asset Type=\"video\" ID=\"box1\"><Path>" + Path.Combine(source, "clip.mp4") + "</Path></Asset></AssetList>");
            File.WriteAllText(Path.Combine(oebps, "Flow_0.xhtml"),
                "<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>0</title></head><body><p>First</p></body></html>");
            File.WriteAllText(Path.Combine(oebps, "Flow_1.xhtml"),
                "<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>1</title></head><body><div id=\"box1\"><video src=\"old.mp4\"/></div></body></html>");
            File.WriteAllText(Path.Combine(oebps, "book.css"), "p { color: black; }");
            // The template cover is copied in so that images/ holds a real PNG.
            File.Copy(Path.Combine(Templates, "ePub", "cover.png"), Path.Combine(oebps, "images", "bird.png"));
            if (withMetadata)
            {
                File.WriteAllText(Path.Combine(oebps, "Metadata.xml"), Metadata);
            }
            return source;
        }

        private static readonly string Templates = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "Templates");

        // Runs the epub command on a new book and returns the path of the .epub.
        private static string Export(bool withMetadata, params string[] settings)
        {
            string source = MakeBook(withMetadata);
            string[] args = new string[4 + settings.Length];
            args[0] = "epub";
            args[1] = source;
            // Source and destination are the same folder, so book.epub is written into the folder
            // being packaged.
            args[2] = source;
            args[3] = "book.epub";
            settings.CopyTo(args, 4);
            Assert.Equal(0, Program.Main(args));
            return Path.Combine(source, "book.epub");
        }

        private static XmlDocument Load(ZipArchive epub, string name)
        {
            XmlDocument doc = new XmlDocument();
            // GetEntry gives null for a missing name, so a missing part fails the test with a null
            // reference here.
            using (Stream stream = epub.GetEntry(name).Open())
            {
                doc.Load(stream);
            }
            return doc;
        }

        private static XmlNamespaceManager Names(XmlDocument doc)
        {
            XmlNamespaceManager names = new XmlNamespaceManager(doc.NameTable);
            // XPath 1.0 has no default namespace, so these prefixes are needed to match elements
            // of the OPF, Dublin Core and XHTML namespaces.
            names.AddNamespace("opf", "http://www.idpf.org/2007/opf");
            names.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
            names.AddNamespace("x", "http://www.w3.org/1999/xhtml");
            return names;
        }

        private static string Text(XmlDocument doc, string xpath)
        {
            XmlNode node = doc.SelectSingleNode(xpath, Names(doc));
            // Null for a missing node lets tests assert that something is left out.
            return node == null ? null : node.InnerText;
        }

        private static string Spine(XmlDocument opf)
        {
            StringBuilder spine = new StringBuilder();
            foreach (XmlElement itemref in opf.SelectNodes("//opf:spine/opf:itemref", Names(opf)))
            {
                spine.Append(itemref.GetAttribute("idref")).Append(' ');
            }
            // Idrefs joined by single spaces in spine order, such as "cover Flow_0 Flow_1".
            return spine.ToString().Trim();
        }

        [Fact]
        public void ExportsBookAsEpub()
        {
            string epubPath = Export(true, "version=3");
            byte[] bytes = File.ReadAllBytes(epubPath);
            // A zip local header has 30 fixed bytes before its name, so bytes 30 to 37 hold the
            // first entry's name and bytes 8 and 9 its method; the sum is 0 only when both are
            // zero, meaning stored.
            Assert.Equal("mimetype", Encoding.ASCII.GetString(bytes, 30, 8)); // the first local header's name
            Assert.Equal(0, bytes[8] + bytes[9]);                             // and its method: stored
            using (ZipArchive epub = ZipFile.OpenRead(epubPath))
            {
                XmlDocument opf = Load(epub, "OEBPS/content.opf");
                Assert.Equal("Birds of Winter", Text(opf, "//dc:title"));
                Assert.Equal("Ann Author", Text(opf, "//dc:creator"));
                Assert.Equal("978-3-16-148410-0", Text(opf, "//dc:identifier"));
                // Under version=3 the identifier carries no opf:scheme; the version 2 test expects
                // one.
                Assert.Null(Text(opf, "//dc:identifier/@opf:scheme"));
                Assert.Equal("birds winter", Text(opf, "//dc:subject[1]") + " " + Text(opf, "//dc:subject[2]"));
                Assert.Equal("reflowable", Text(opf, "//opf:meta[@property='rendition:layout']"));
                Assert.Equal("application/xhtml+xml", Text(opf, "//opf:item[@id='Flow_0' and @href='Flow_0.xhtml']/@media-type"));
                Assert.Equal("application/xhtml+xml", Text(opf, "//opf:item[@id='Flow_1' and @href='Flow_1.xhtml']/@media-type"));
                Assert.Equal("text/css", Text(opf, "//opf:item[@href='book.css']/@media-type"));
                Assert.Equal("image/png", Text(opf, "//opf:item[@href='images/bird.png']/@media-type"));
                string video = Text(opf, "//opf:item[@media-type='video/mp4']/@href");
                // The video gets a new name under images/ starting with q; its full name is not
                // checked, only that the manifest and the page agree on it.
                Assert.StartsWith("images/q", video);
                Assert.EndsWith(".mp4", video);
                // The cover page comes first in the spine, ahead of the two flows in order.
                Assert.Equal("cover Flow_0 Flow_1", Spine(opf));

                XmlDocument page = Load(epub, "OEBPS/Flow_1.xhtml");
                Assert.Equal(video, Text(page, "//x:div[@id='box1']/x:video/@src"));
                using (StreamReader reader = new StreamReader(epub.GetEntry("OEBPS/" + video).Open()))
                {
                    Assert.Equal("not really a video", reader.ReadToEnd());
                }
                Assert.NotNull(epub.GetEntry("META-INF/container.xml"));
                Assert.NotNull(epub.GetEntry("OEBPS/toc.ncx"));
                Assert.NotNull(epub.GetEntry("OEBPS/cover.xhtml"));
                // The cover image must be the template's, compared by length.
                Assert.Equal(new FileInfo(Path.Combine(Templates, "ePub", "cover.png")).Length,
                    epub.GetEntry("OEBPS/images/cover.png").Length);
            }
        }

        private static XmlDocument Opf(string epubPath)
        {
            using (ZipArchive epub = ZipFile.OpenRead(epubPath))
            {
                return Load(epub, "OEBPS/content.opf");
            }
        }

        [Fact]
        public void Version2NamesIsbnSchemeAndLeavesOutRendition()
        {
            // The setting 2 comes back as the package version "2.0".
            XmlDocument opf = Opf(Export(true, "version=2"));
            Assert.Equal("2.0", Text(opf, "/opf:package/@version"));
            Assert.Equal("ISBN", Text(opf, "//dc:identifier/@opf:scheme"));
            Assert.Null(Text(opf, "//opf:meta[@property='rendition:layout']"));
        }

        [Fact]
        public void FixedLayoutIsPrePaginatedAndLeavesPagesAsTheyWere()
        {
            // With this setting the box's video src is not rewritten and stays old.mp4.
            string epubPath = Export(true, "mExportAsFixedLayout=1");
            Assert.Equal("pre-paginated", Text(Opf(epubPath), "//opf:meta[@property='rendition:layout']"));
            using (ZipArchive epub = ZipFile.OpenRead(epubPath))
            {
                Assert.Equal("old.mp4", Text(Load(epub, "OEBPS/Flow_1.xhtml"), "//x:video/@src"));
            }
        }

        [Fact]
        public void RightFacingSpreadOpensWithBlankPage()
        {
            // With mRenditionSpread=3 a blank page follows the cover and the flows then alternate
            // right and left, each with rendition:spread-both.
            string epubPath = Export(true, "mRenditionSpread=3");
            XmlDocument opf = Opf(epubPath);
            Assert.Equal("blankpage.xhtml", Text(opf, "//opf:item[@id='blankpage']/@href"));
            Assert.Equal("cover blankpage Flow_0 Flow_1", Spine(opf));
            Assert.Equal("rendition:spread-both page-spread-right", Text(opf, "//opf:itemref[@idref='Flow_0']/@properties"));
            Assert.Equal("rendition:spread-both page-spread-left", Text(opf, "//opf:itemref[@idref='Flow_1']/@properties"));
            using (ZipArchive epub = ZipFile.OpenRead(epubPath))
            {
                Assert.NotNull(epub.GetEntry("OEBPS/blankpage.xhtml"));
            }
        }

        [Fact]
        public void KindleNamesOriginalResolution()
        {
            // mExportAsType=2 with both resolutions gives a meta whose content joins HRes and VRes
            // with an x, 600 and 800 making "600x800".
            XmlDocument opf = Opf(Export(true, "mExportAsType=2", "mOriginalHRes=600", "mOriginalVRes=800"));
            Assert.Equal("600x800", Text(opf, "//opf:meta[@name='original-resolution']/@content"));
        }

        [Fact]
        public void WithoutMetadataTakesDefaults()
        {
            // Without Metadata.xml the title, creator and identifier fall back to fixed defaults,
            // and three subjects are written.
            XmlDocument opf = Opf(Export(false));
            Assert.Equal("ePub made using QuarkXPress", Text(opf, "//dc:title"));
            Assert.Equal("Author: QuarkXPress", Text(opf, "//dc:creator"));
            Assert.Equal("111-1-11-111111-1", Text(opf, "//dc:identifier"));
            Assert.Equal(3, opf.SelectNodes("//dc:subject", Names(opf)).Count);
        }
    }
}
