// Stand-in for ZipStorer, the third-party zip class that XpsUtility and EpubPackager call but that the
// first commit does not hold and no package registry here serves. It has only the members those two
// files call, and hands the zip work to SharpZipLib.
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;

namespace System.IO.Compression
{
    public class ZipStorer
    {
        /// <summary>
        /// Only Store is declared here; ZipStorer also has Deflate.
        /// </summary>
        public enum Compression : ushort
        {
            Store = 0
        }

        public struct ZipFileEntry
        {
            public string FilenameInZip;
        }

        public bool EncodeUTF8 = false;

        private ICSharpCode.SharpZipLib.Zip.ZipFile zipFile; // Open: the archive read or changed
        private ZipOutputStream zipOutput; // Create: a new archive, its entries in the order they are added

        public static ZipStorer Create(string filename, string comment)
        {
            ZipStorer zip = new ZipStorer();
            zip.zipOutput = new ZipOutputStream(new FileStream(filename, FileMode.Create, FileAccess.ReadWrite));
            zip.zipOutput.SetComment(comment);
            return zip;
        }

        public static ZipStorer Open(string filename, FileAccess access)
        {
            ZipStorer zip = new ZipStorer();
            zip.zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(filename);
            if (access != FileAccess.Read)
            {
                zip.zipFile.BeginUpdate();
            }
            return zip;
        }

        public void AddFile(Compression method, string pathname, string filenameInZip, string comment)
        {
            ZipEntry entry = new ZipEntry(filenameInZip.Replace('\\', '/'));
            entry.CompressionMethod = (CompressionMethod)method; // Store is Stored (0)
            entry.IsUnicodeText = this.EncodeUTF8;
            entry.DateTime = File.GetLastWriteTime(pathname);
            entry.Comment = comment;
            if (this.zipOutput == null)
            {
                this.zipFile.Add(new StaticDiskDataSource(pathname), entry);
                return;
            }
            byte[] data = File.ReadAllBytes(pathname);
            Crc32 crc = new Crc32();
            crc.Update(data);
            entry.Size = data.Length;
            entry.Crc = crc.Value;
            this.zipOutput.PutNextEntry(entry);
            this.zipOutput.Write(data, 0, data.Length);
            this.zipOutput.CloseEntry();
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            List<ZipFileEntry> entries = new List<ZipFileEntry>();
            foreach (ZipEntry entry in this.zipFile)
            {
                ZipFileEntry zfe = new ZipFileEntry();
                zfe.FilenameInZip = entry.Name;
                entries.Add(zfe);
            }
            return entries;
        }

        public bool ExtractFile(ZipFileEntry zfe, string filename)
        {
            ZipEntry entry = this.zipFile.GetEntry(zfe.FilenameInZip);
            if (entry == null || !entry.IsFile)
            {
                return false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(filename));
            using (Stream input = this.zipFile.GetInputStream(entry))
            using (FileStream output = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                input.CopyTo(output);
            }
            return true;
        }

        /// <summary>
        /// Entries are only marked here and leave the file when Close commits the update, and true
        /// always comes back; ZipStorer rewrites the archive inside RemoveEntries and returns false
        /// if that fails.
        /// </summary>
        public static bool RemoveEntries(ref ZipStorer zip, List<ZipFileEntry> zfes)
        {
            foreach (ZipFileEntry zfe in zfes)
            {
                zip.zipFile.Delete(zip.zipFile.GetEntry(zfe.FilenameInZip)); // by entry, as deleting by name misses a folder entry
            }
            return true;
        }

        public void Close()
        {
            if (this.zipOutput != null)
            {
                this.zipOutput.Close();
                return;
            }
            if (this.zipFile.IsUpdating)
            {
                this.zipFile.CommitUpdate();
            }
            this.zipFile.Close();
        }
    }
}
