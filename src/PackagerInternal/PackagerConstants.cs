/*
 * Holds shared constants: a content file name prefix and the content and stylesheet file
 * extensions.
 */
namespace PackagerInternal
{
    static class PackagerConstants
    {
        public const string kContentFilePrefix = "Flow_";
        public const string kContentFileExtension = "xhtml";

        public const string kCSSFileExtension = "css";
    }
}
