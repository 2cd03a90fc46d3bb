/*
 * Tests the blio command end to end: each test writes a book folder and a small XPS zip into new
 * temporary folders, runs Program.Main with the blio arguments, and reads every entry of the
 * written out.xps into a name-to-bytes dictionary. MakeSource and MakeXps build the inputs, Embed
 * runs the command and asserts exit code 0, and Under, Text and Overlays pick entries, decode them
 * as UTF-8 and parse the overlay list. Images come from System.Drawing, except one TIFF written by
 * hand. Temporary folders are left in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace PackageHelper.Tests
{
    public class BlioTests
    {
        /// <summary>
        /// Folder inside the package where the book's own files are expected; the enhanced content
        /// sits one level below it.
        /// </summary>
        private const string KNFB = "Documents/1/Other/KNFB/";
        private const string Enhanced = KNFB + "EnhancedContent/";

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        /// <summary>
        /// Every image is 20 pixels high, filled with one color, and 24-bit with no alpha channel,
        /// so a TIFF saved this way is opaque, unlike AlphaTiff.
        /// </summary>
        private static void SaveImage(string path, int width, ImageFormat format)
        {
            using (Bitmap bitmap = new Bitmap(width, 20, PixelFormat.Format24bppRgb))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.SteelBlue);
                }
                bitmap.Save(path, format);
            }
        }

        // A 1x1 RGBA TIFF with tag 338, ExtraSamples, which libgdiplus does not write.
        private static byte[] AlphaTiff()
        {
            int[,] tags = { { 256, 3, 1, 1 }, { 257, 3, 1, 1 }, { 258, 3, 4, 134 }, { 259, 3, 1, 1 }, { 262, 3, 1, 2 },
                            { 273, 4, 1, 142 }, { 277, 3, 1, 4 }, { 278, 3, 1, 1 }, { 279, 4, 1, 4 }, { 338, 3, 1, 2 } };
            MemoryStream tiff = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(tiff);
            writer.Write(new byte[] { 0x49, 0x49, 42, 0 });
            writer.Write(8);
            writer.Write((short)10);
            // Each row is written as two 16-bit and two 32-bit values, 12 bytes, so after the
            // 10-byte head the ten rows end at offset 130, the zero int follows, and the 12
            // trailing bytes start at 134.
            for (int i = 0; i < 10; i++)
            {
                writer.Write((short)tags[i, 0]);
                writer.Write((short)tags[i, 1]);
                writer.Write(tags[i, 2]);
                writer.Write(tags[i, 3]);
            }
            writer.Write(0);
            writer.Write(new byte[] { 8, 0, 8, 0, 8, 0, 8, 0, 255, 0, 0, 128 });
            return tiff.ToArray();
        }

        private static void AddEntry(ZipArchive zip, string name, byte[] data)
        {
            // CreateEntry uses the archive's default compression, so entry data such as the page
            // is stored compressed, which the damaged-page test depends on.
            using (Stream stream = zip.CreateEntry(name).Open())
            {
                stream.Write(data, 0, data.Length);
            }
        }

        // An XPS with its content types in two pieces (or one part), one TIFF under Resources/ (with a folder entry, as zip tools write) and one page naming it.
        private static string MakeXps(string folder, string image, byte[] tiff, string page, bool onePartTypes = false)
        {
            string xps = Path.Combine(folder, "book.xps");
            string head = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"tif\" ContentType=\"image/tiff\" />";
            string tail = "<Default Extension=\"fpage\" ContentType=\"application/vnd.ms-package.xps-fixedpage+xml\" /></Types>";
            using (ZipArchive zip = ZipFile.Open(xps, ZipArchiveMode.Create))
            {
                // The two pieces split one XML document between them; neither is well-formed
                // alone, so they must be joined in piece order.
                if (onePartTypes)
                {
                    AddEntry(zip, "[Content_Types].xml", System.Text.Encoding.UTF8.GetBytes(head + tail));
                }
                else
                {
                    AddEntry(zip, "[Content_Types].xml/[0].piece", System.Text.Encoding.UTF8.GetBytes(head));
                    AddEntry(zip, "[Content_Types].xml/[1].last.piece", System.Text.Encoding.UTF8.GetBytes(tail));
                }
                // A data-less entry whose name ends in a slash, standing for the folder.
                zip.CreateEntry("Resources/");
                AddEntry(zip, "Resources/" + image, tiff);
                // The page names the image by its absolute part name, which the output is expected
                // to change when the image changes format.
                AddEntry(zip, "Documents/1/Pages/" + page, System.Text.Encoding.UTF8.GetBytes(
                    "<FixedPage><Path><Path.Fill><ImageBrush ImageSource=\"/Resources/" + image + "\"/></Path.Fill></Path></FixedPage>"));
            }
            return xps;
        }

        private static byte[] OpaqueTiff(string folder)
        {
            // Saved into the book folder and read back; being 24-bit, it has no alpha.
            string path = Path.Combine(folder, "opaque.tif");
            SaveImage(path, 20, ImageFormat.Tiff);
            return File.ReadAllBytes(path);
        }

        // A book folder with the given assets ({0} stands for the folder), metadata, spine art, contents and thumbnails.
        private static string MakeSource(string assets)
        {
            string source = NewFolder();
            File.WriteAllText(Path.Combine(source, "clip.mp4"), "not really a video");
            SaveImage(Path.Combine(source, "poster.png"), 20, ImageFormat.Png);
            Directory.CreateDirectory(Path.Combine(source, "slides"));
            SaveImage(Path.Combine(source, "slides", "a.png"), 20, ImageFormat.Png);
            SaveImage(Path.Combine(source, "slides", "b.png"), 20, ImageFormat.Png);
            // string.Format puts the folder in for each {0}, so asset text must hold no other
            // braces.
            File.WriteAllText(Path.Combine(source, "AssetList.xml"), "<AssetList>" + string.Format(assets, source) + "</AssetList>");
            File.WriteAllText(Path.Combine(source, "Metadata.xml"), "<Metadata><SpineDepth>#SPINEDEPTH#</SpineDepth></Metadata>");
            File.WriteAllText(Path.Combine(source, "TableOfContents.xml"), "<TableOfContents/>");
            string spineArt = Path.Combine(source, "SpineArt.jpg");
            // 48 pixels wide, which with the 96 dots an inch set below matches the SpineDepth of
            // 0.5 the tests expect.
            SaveImage(spineArt, 48, ImageFormat.Jpeg);
            byte[] jpeg = File.ReadAllBytes(spineArt);
            jpeg[13] = 1;   // libgdiplus writes no density into the JFIF header: give it 96 dots an inch
            jpeg[15] = 96;
            jpeg[17] = 96;
            File.WriteAllBytes(spineArt, jpeg);
            Directory.CreateDirectory(Path.Combine(source, "Thumbnails"));
            // These two are expected back as Documents/1/Metadata/1.jpg and 2.jpg in the package.
            SaveImage(Path.Combine(source, "Thumbnails", "1.jpg"), 20, ImageFormat.Jpeg);
            SaveImage(Path.Combine(source, "Thumbnails", "2.jpg"), 20, ImageFormat.Jpeg);
            return source;
        }

        // Runs the blio command and returns the names and contents of the package it wrote.
        private static Dictionary<string, byte[]> Embed(string source, string xps)
        {
            string dest = NewFolder();
            // The destination is a new folder each time, and the XPS path goes last as the fifth
            // argument.
            Assert.Equal(0, Program.Main(new string[] { "blio", source, dest, "out.xps", xps }));
            Dictionary<string, byte[]> parts = new Dictionary<string, byte[]>();
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(dest, "out.xps")))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    MemoryStream data = new MemoryStream();
                    using (Stream stream = entry.Open())
                    {
                        stream.CopyTo(data);
                    }
                    // Add throws on a repeated key, so a package with duplicate entry names fails
                    // here.
                    parts.Add(entry.FullName, data.ToArray());
                }
            }
            return parts;
        }

        private static string Text(Dictionary<string, byte[]> parts, string name)
        {
            return System.Text.Encoding.UTF8.GetString(parts[name]);
        }

        private static XmlNodeList Overlays(Dictionary<string, byte[]> parts)
        {
            XmlDocument overlays = new XmlDocument();
            overlays.LoadXml(Text(parts, Enhanced + "OverlayContent.xml"));
            // Document order; the tests rely on it following the asset order in AssetList.xml.
            return overlays.SelectNodes("//EnhancedOverlayinfo");
        }

        private static List<string> Under(Dictionary<string, byte[]> parts, string folder)
        {
            List<string> names = new List<string>();
            foreach (string name in parts.Keys)
            {
                if (name.StartsWith(folder))
                {
                    names.Add(name);
                }
            }
            // Sorted with the default comparer, so expected lists are written in that order.
            names.Sort();
            return names;
        }

        /// <summary>
        /// Each asset is an AssetList.xml fragment; {0} is filled with the book folder by
        /// MakeSource, and the Url asset has none, so its text works in any folder.
        /// </summary>
        private const string Video = "<Asset Type=\"video\" PageIndex=\"2\" X=\"72\" Y=\"36\" Width=\"144\" Height=\"108\" PreviewImage=\"{0}/poster.png\"><Path>{0}/clip.mp4</Path></Asset>";
        private const string Slideshow = "<Asset Type=\"slideshow\" PageIndex=\"3\" X=\"0\" Y=\"0\" Width=\"75\" Height=\"75\"><Path>{0}/slides</Path></Asset>";
        private const string Url = "<Asset Type=\"url\" PageIndex=\"1\" X=\"0\" Y=\"0\" Width=\"300\" Height=\"150\"><Path>http://example.com/birds</Path></Asset>";
        private const string MissingVideo = "<Asset Type=\"video\" PageIndex=\"1\"><Path>{0}/missing.mp4</Path></Asset>";

        [Fact]
        public void EmbedsEnhancedContentInXps()
        {
            string source = MakeSource(Video + Slideshow + Url);
            Dictionary<string, byte[]> parts = Embed(source, MakeXps(source, "image1.tif", OpaqueTiff(source), "1.fpage"));

            // The opaque TIFF must come back as a JPEG with the same base name, and the Resources/
            // folder entry must be gone, as Under would list it too.
            Assert.Equal(new List<string> { "Resources/image1.jpg" }, Under(parts, "Resources/"));
            Assert.Contains("/Resources/image1.jpg", Text(parts, "Documents/1/Pages/1.fpage"));
            XmlDocument types = new XmlDocument();
            // The output holds three content-type pieces where the input had two; joined in order
            // they form one document.
            types.LoadXml(Text(parts, "[Content_Types].xml/[0].piece") + Text(parts, "[Content_Types].xml/[1].piece")
                + Text(parts, "[Content_Types].xml/[2].last.piece"));
            XmlNamespaceManager names = new XmlNamespaceManager(types.NameTable);
            names.AddNamespace("t", "http://schemas.openxmlformats.org/package/2006/content-types");
            // tif stays declared but now as image/jpeg, and each listed extension needs its own
            // Default entry.
            Assert.Equal("image/jpeg", types.SelectSingleNode("//t:Default[@Extension='tif']/@ContentType", names).Value);
            foreach (string extension in new string[] { "xml", "jpg", "jpeg", "png", "mp4", "html" })
            {
                Assert.NotNull(types.SelectSingleNode("//t:Default[@Extension='" + extension + "']", names));
            }

            Assert.Equal("<Metadata><SpineDepth>0.5</SpineDepth></Metadata>", Text(parts, KNFB + "Metadata.xml").Trim());
            Assert.Contains(KNFB + "TableOfContents.xml", parts.Keys);
            Assert.Contains(KNFB + "SpineArt.jpg", parts.Keys);
            Assert.Contains(KNFB + "PageNumbers.xml", parts.Keys);
            Assert.Equal(new List<string> { "Documents/1/Metadata/1.jpg", "Documents/1/Metadata/2.jpg" }, Under(parts, "Documents/1/Metadata/"));

            XmlDocument videos = new XmlDocument();
            videos.LoadXml(Text(parts, Enhanced + "VideoContent.xml"));
            XmlElement video = (XmlElement)videos.SelectSingleNode("//Videoinfo");
            // Each expected value is the asset's times 4/3 (72, 36, 144 and 108 become 96, 48, 192
            // and 144), and PageIndex 2 becomes Page 1.
            Assert.Equal("1 96 48 192 144", video.GetAttribute("Page") + " " + video.GetAttribute("DisplayRegionLeft") + " "
                + video.GetAttribute("DisplayRegionTop") + " " + video.GetAttribute("DisplayRegionWidth") + " " + video.GetAttribute("DisplayRegionHeight"));
            // NavigateUri is relative to the enhanced content folder, and the clip's bytes must
            // arrive unchanged.
            Assert.Equal("not really a video", Text(parts, Enhanced + video.GetAttribute("NavigateUri")));
            Assert.Contains(Enhanced + video.GetAttribute("CoverImageUri"), parts.Keys);

            XmlNodeList overlayList = Overlays(parts);
            // The slideshow and url assets give overlays and the video does not, so two are
            // expected, slideshow first.
            Assert.Equal(2, overlayList.Count);
            string slideshow = Text(parts, Enhanced + ((XmlElement)overlayList[0]).GetAttribute("NavigateUri"));
            List<string> slides = Under(parts, Enhanced + "OverlayAssets/Slideshow/");
            // Only .png files are counted, and each slide's file name must appear in the slideshow
            // page.
            slides.RemoveAll(name => !name.EndsWith(".png"));
            Assert.Equal(2, slides.Count);
            foreach (string slide in slides)
            {
                Assert.Contains(slide.Substring((Enhanced + "OverlayAssets/Slideshow/").Length), slideshow);
            }
            Assert.Contains("http://example.com/birds", Text(parts, Enhanced + ((XmlElement)overlayList[1]).GetAttribute("NavigateUri")));
        }

        [Fact]
        public void TiffWithAlphaBecomesPng()
        {
            string source = MakeSource(Url);
            Dictionary<string, byte[]> parts = Embed(source, MakeXps(source, "image1.tif", AlphaTiff(), "1.fpage"));
            Assert.Equal(new List<string> { "Resources/image1.png" }, Under(parts, "Resources/"));
            // The input's tif Default sits in the first piece, and the new type must appear there.
            Assert.Contains("ContentType=\"image/png\"", Text(parts, "[Content_Types].xml/[0].piece"));
        }

        [Fact]
        public void SecondPackageKeepsOnlyItsOwnParts()
        {
            string first = MakeSource(Url);
            // A first run in the same process with a different image and page name; nothing of it
            // may reach the second package.
            Embed(first, MakeXps(first, "image1.tif", AlphaTiff(), "1.fpage"));
            string second = MakeSource(Url);
            Dictionary<string, byte[]> parts = Embed(second, MakeXps(second, "image2.tif", OpaqueTiff(second), "2.fpage"));
            Assert.Equal(new List<string> { "Resources/image2.jpg" }, Under(parts, "Resources/"));
            Assert.Equal(new List<string> { "Documents/1/Pages/2.fpage" }, Under(parts, "Documents/1/Pages/"));
            // Three content-type pieces, as after a single run.
            Assert.Equal(3, Under(parts, "[Content_Types].xml/").Count);
        }

        [Fact]
        public void AssetWithMissingPathIsSkipped()
        {
            string source = MakeSource(MissingVideo + Url);
            Dictionary<string, byte[]> parts = Embed(source, MakeXps(source, "image1.tif", OpaqueTiff(source), "1.fpage"));
            // A video whose file is missing leaves no VideoContent.xml, while the url asset still
            // gives its one overlay.
            Assert.DoesNotContain(Enhanced + "VideoContent.xml", parts.Keys);
            Assert.Equal(1, Overlays(parts).Count);
        }

        [Fact]
        public void NoUsableAssetLeavesEnhancedContentOut()
        {
            string source = MakeSource(MissingVideo);
            Dictionary<string, byte[]> parts = Embed(source, MakeXps(source, "image1.tif", OpaqueTiff(source), "1.fpage"));
            // With no asset left, nothing is written under the enhanced folder, yet the book's own
            // files still are.
            Assert.Empty(Under(parts, Enhanced));
            Assert.Contains(KNFB + "Metadata.xml", parts.Keys);
        }

        [Fact]
        public void ListedSlidesAreWrittenWhenTheLastPathIsMissing()
        {
            // Here the slideshow lists its slides one Path each instead of naming a folder, and
            // the last path does not exist.
            string source = MakeSource("<Asset Type=\"slideshow\" PageIndex=\"3\"><Path>{0}/slides/a.png</Path><Path>{0}/slides/b.png</Path>"
                + "<Path>{0}/slides/gone.png</Path></Asset>");
            Dictionary<string, byte[]> parts = Embed(source, MakeXps(source, "image1.tif", OpaqueTiff(source), "1.fpage"));
            string slideshow = Text(parts, Enhanced + ((XmlElement)Overlays(parts)[0]).GetAttribute("NavigateUri"));
            Assert.DoesNotContain("#IMAGENAMES#", slideshow);
            // The placeholder must be replaced and hold exactly the two slides that exist.
            Assert.Equal(2, Regex.Matches(slideshow, "<img ").Count);
        }

        [Fact]
        public void OnePartContentTypesIsRewrittenAndKept()
        {
            string source = MakeSource(Video);
            Dictionary<string, byte[]> parts = Embed(source, MakeXps(source, "image1.tif", OpaqueTiff(source), "1.fpage", true));
            XmlDocument types = new XmlDocument();
            // A single-part input keeps one [Content_Types].xml in the output rather than pieces.
            types.LoadXml(Text(parts, "[Content_Types].xml"));
            XmlNamespaceManager names = new XmlNamespaceManager(types.NameTable);
            names.AddNamespace("t", "http://schemas.openxmlformats.org/package/2006/content-types");
            Assert.Equal("image/jpeg", types.SelectSingleNode("//t:Default[@Extension='tif']/@ContentType", names).Value);
            Assert.Equal("video/mp4", types.SelectSingleNode("//t:Default[@Extension='mp4']/@ContentType", names).Value);
        }

        [Fact]
        public void EmbeddingAgainDeclaresEachFileTypeOnce()
        {
            string source = MakeSource(Video);
            string xps = MakeXps(source, "image1.tif", OpaqueTiff(source), "1.fpage", true);
            Embed(source, xps);
            string types = Text(Embed(source, xps), "[Content_Types].xml");   // the package was changed in place: embed into it again
            foreach (string extension in new string[] { "tif", "xml", "jpg", "png", "mp4" })
            {
                // Assert.Single fails on zero matches as well as on two, so each type must be
                // declared exactly once after the second run.
                Assert.Single(Regex.Matches(types, "Extension=\"" + extension + "\""));
            }
        }

        [Fact]
        public void FlowFolderIsFoundBelowAFolderEndingInFlow()
        {
            // The book folder itself is named CashFlow, ending in Flow, and holds a Flow
            // subfolder; only that subfolder's file may appear under the KNFB Flow path.
            string source = Path.Combine(MakeSource(Url), "CashFlow");
            Directory.CreateDirectory(Path.Combine(source, "Flow"));
            File.WriteAllText(Path.Combine(source, "Flow", "Flow_0.xml"), "<Flow/>");
            // Only AssetList.xml is copied in; Metadata.xml, the spine art and the rest stay in
            // the parent folder, and the run must still return 0.
            File.Copy(Path.Combine(Directory.GetParent(source).FullName, "AssetList.xml"), Path.Combine(source, "AssetList.xml"));
            Dictionary<string, byte[]> parts = Embed(source, MakeXps(source, "image1.tif", OpaqueTiff(source), "1.fpage"));
            Assert.Equal(new List<string> { KNFB + "Flow/Flow_0.xml" }, Under(parts, KNFB + "Flow"));
        }

        [Fact]
        public void FontsInAResourcesFolderAreKept()
        {
            string source = MakeSource(Url);
            string xps = MakeXps(source, "image1.tif", OpaqueTiff(source), "1.fpage");
            // Adds a font part to the finished XPS, in a Resources subfolder next to the image.
            using (ZipArchive zip = ZipFile.Open(xps, ZipArchiveMode.Update))
            {
                AddEntry(zip, "Resources/Fonts/font.odttf", System.Text.Encoding.UTF8.GetBytes("font data"));
            }
            Dictionary<string, byte[]> parts = Embed(source, xps);
            // The font must pass through with its bytes while the TIFF beside it is converted.
            Assert.Equal(new List<string> { "Resources/Fonts/font.odttf", "Resources/image1.jpg" }, Under(parts, "Resources/"));
            Assert.Equal("font data", Text(parts, "Resources/Fonts/font.odttf"));
        }

        [Fact]
        public void DamagedPageStopsTheJobBeforeThePackageChanges()
        {
            string source = MakeSource(Url);
            string xps = MakeXps(source, "image1.tif", OpaqueTiff(source), "1.fpage");
            byte[] bytes = File.ReadAllBytes(xps);
            // ASCII decoding maps each byte to one character, so the index of the first match, the
            // entry's local header, is a byte offset; the data is taken to start right after the
            // name.
            int data = System.Text.Encoding.ASCII.GetString(bytes).IndexOf("Documents/1/Pages/1.fpage") + "Documents/1/Pages/1.fpage".Length;
            for (int i = 0; i < 8; i++)
            {
                bytes[data + i] ^= 0xFF;   // the page's compressed data no longer inflates
            }
            File.WriteAllBytes(xps, bytes);
            // The failure comes out as an exception from Main, not as an exit code.
            Assert.ThrowsAny<Exception>(() => Program.Main(new string[] { "blio", source, NewFolder(), "out.xps", xps }));
            using (ZipArchive zip = ZipFile.OpenRead(xps))
            {
                // Reading the XPS again finds the page entry and the original TIFF still there, so
                // the package was not rewritten.
                Assert.NotEqual(0, zip.GetEntry("Documents/1/Pages/1.fpage").Length);
                Assert.NotNull(zip.GetEntry("Resources/image1.tif"));
            }
        }
    }
}
