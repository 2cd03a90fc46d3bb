/*
 * Runs one of two commands chosen by the first argument: epub reads name=value settings and drives
 * an EpubPackager through its steps in a fixed order, and blio loads an AssetList from the source
 * folder's AssetList.xml and has it embed assets using the given XPS file. Both give the folders a
 * trailing separator and stop on a nonzero InitializeComponents status. Main's result is the exit
 * code: 0 after all steps, 1 for bad arguments or settings, 2 for a missing or unreadable
 * AssetList.xml.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using PackagerInternal;

namespace PackageHelper
{
    public class Program
    {
        private const string Usage = "usage: PackageHelper.exe epub SOURCE_DIR DEST_DIR DEST_FILE [name=value ...]"
            + " | blio SOURCE_DIR DEST_DIR DEST_FILE XPS_FILE";

        public static int Main(string[] args)
        {
            // blio needs exactly five arguments, while epub takes four or more; a rejected epub
            // setting falls through to the usage text and exit code 1.
            if (args.Length >= 4 && args[0] == "epub")
            {
                ePubSettings settings = ReadSettings(args);
                if (settings != null)
                {
                    return ExportEpub(args, settings);
                }
            }
            else if (args.Length == 5 && args[0] == "blio")
            {
                return EmbedInBlio(args);
            }
            Console.Error.WriteLine(Usage);
            return 1;
        }

        // name=value arguments after the fourth set the ePubSettings field of that name; null if one is not such a field or value
        private static ePubSettings ReadSettings(string[] args)
        {
            ePubSettings settings = new ePubSettings();
            for (int i = 4; i < args.Length; i++)
            {
                // A count of 2 splits at the first '=' only, so "mTOCPath=a=b.css" keeps "a=b.css"
                // as the value, and an argument without '=' gives one piece and is rejected.
                string[] pair = args[i].Split(new char[] { '=' }, 2);
                FieldInfo field = typeof(ePubSettings).GetField(pair[0]);
                if (pair.Length != 2 || field == null)
                {
                    return null;
                }
                try
                {
                    // Invariant culture parses "version=2.5" with a dot in any locale; a value
                    // that does not fit the field, such as "mOriginalHRes=-1", throws and gives
                    // null.
                    field.SetValue(settings, Convert.ChangeType(pair[1], field.FieldType, CultureInfo.InvariantCulture));
                }
                catch (Exception)
                {
                    return null;
                }
            }
            return settings;
        }

        private static int ExportEpub(string[] args, ePubSettings settings)
        {
            EpubPackager packager = new EpubPackager();
            packager.sourceDir = WithSeparator(args[1]);
            packager.destDir = WithSeparator(args[2]);
            packager.destFileName = args[3];
            uint status = packager.InitializeComponents();
            // A nonzero status becomes the exit code before any file step runs; exceptions from
            // the later steps are not caught and leave Main.
            if (status != 0)
            {
                return (int)status;
            }
            // The cast truncates: 3.0 gives 3, and 2.5 would give 2.
            packager.CreateEPubStructure((uint)settings.version);
            packager.CopyResources(settings);
            packager.CreateTableOfContents((uint)settings.version);
            packager.CreateBookCover();
            packager.CreateContentOPF(settings);
            packager.GenerateEpubFile();
            packager.DeleteComponents();
            return 0;
        }

        private static int EmbedInBlio(string[] args)
        {
            string sourceDir = WithSeparator(args[1]);
            if (!File.Exists(sourceDir + "AssetList.xml"))
            {
                return 2;
            }
            AssetList assetList;
            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(AssetList));
                using (TextReader reader = new StreamReader(sourceDir + "AssetList.xml", new UTF8Encoding(false)))
                {
                    assetList = (AssetList)xs.Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                // Any load failure, file or XML, gets the same code 2 as a missing file.
                Console.Error.WriteLine(e.Message);
                return 2;
            }
            assetList.sourceDir = sourceDir;
            assetList.destDir = WithSeparator(args[2]);
            assetList.destFileName = args[3];
            uint status = assetList.InitializeComponents();
            if (status != 0)
            {
                return (int)status;
            }
            assetList.CollectAssets();
            assetList.EmbedDataInBlioPackage(args[4]);
            assetList.DeleteComponents();
            return 0;
        }

        private static string WithSeparator(string dir)
        {
            // Adds the separator only when it is missing, so "/tmp/book" becomes "/tmp/book/" and
            // "/tmp/book/" stays; callers then join names by plain concatenation.
            return dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? dir : dir + Path.DirectorySeparatorChar;
        }
    }
}
