/*
 * Declares two internal enums, one naming element properties and one naming media kinds, including
 * kUnknown.
 */
using System.Windows.Forms;


namespace ePubHTMLParser
{
    enum ePropertyNames
    {
        kElementHeight,
        kElementWidth,
        kElementSizeType,
        kElementSource,
        kElementPoster
    }

    enum eMediaType
    {
        kAudio,
        kVideo,
        kImage,
        kSlideShow,
        kUnknown
    }
}
