namespace PackageHelper
{
    // The export options that EpubPackager reads; Program sets them by name from the command line.
    public class ePubSettings
    {
        /// <summary>
        /// Program truncates this to uint, so 3.0 gives 3 and 2.5 gives 2. The uint fields stay 0
        /// unless the command line sets them.
        /// </summary>
        public double version = 3.0;
        public uint mExportAsType;          // ExportContext: 0 unnamed, 1 ePub, 2 Kindle, 3 Blio
        public uint mExportAsFixedLayout;   // 0 reflowable, 1 pre-paginated
        public uint mRenditionOrientation;  // PageOrientationType
        public uint mRenditionSpread;       // PageLayoutOptionType
        public uint mOriginalHRes;
        public uint mOriginalVRes;
        public string mTOCPath;             // a css file, copied as toc.css
    }
}
