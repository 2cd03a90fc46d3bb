/*
 * Loads one XHTML page into an XmlDocument, lists the id of the box around each video or audio
 * element, rewrites the src of the element of a given tag inside a given box, and writes the page
 * back over the same file. The box id comes from walking up from the element to the first element,
 * itself included, that has an id. Changes stay in memory until Save is called.
 */
using System.Collections;
using System.Text;
using System.Xml;

namespace ePubHTMLParser
{
    // Reads one XHTML page, finds its media boxes and points their media at new paths.
    class HTMLParser
    {
        private string path;
        private XmlDocument document;

        public HTMLParser(string path)
        {
            this.path = path;
            this.document = new XmlDocument();
            this.document.XmlResolver = null; // no DTD is fetched
            this.document.PreserveWhitespace = true;
            // A page that is not well-formed XML makes Load throw, so no parser is built.
            this.document.Load(path);
        }

        public string[] VideoBoxes()
        {
            return this.BoxesHolding("video");
        }

        public string[] AudioBoxes()
        {
            return this.BoxesHolding("audio");
        }

        /// <summary>
        /// The path parameter is the new src value, not the page file, which stays in the field;
        /// kImage maps to img, and any other type, or a box without such a tag, gives false.
        /// </summary>
        public bool UpdateSourcePathForBoxIDOfType(string path, string boxID, eMediaType type)
        {
            string tagName;
            switch (type)
            {
                case eMediaType.kAudio:
                    tagName = "audio";
                    break;
                case eMediaType.kVideo:
                    tagName = "video";
                    break;
                case eMediaType.kImage:
                    tagName = "img";
                    break;
                default:
                    return false;
            }
            XmlElement element = this.ElementOfBox(tagName, boxID);
            if (element == null)
            {
                return false;
            }
            element.SetAttribute("src", path);
            return true;
        }

        public void UpdateVideoTagAttributesForBoxID(Hashtable parms, string boxID)
        {
            XmlElement video = this.ElementOfBox("video", boxID);
            if (video == null)
            {
                return;
            }
            // Only the kElementSource key has an effect, setting src; other keys are skipped.
            foreach (DictionaryEntry parm in parms)
            {
                if ((ePropertyNames)parm.Key == ePropertyNames.kElementSource)
                {
                    video.SetAttribute("src", (string)parm.Value);
                }
            }
        }

        public void Save()
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = new UTF8Encoding(false);
            // Overwrites the file the page was loaded from, in UTF-8 without a byte order mark.
            using (XmlWriter writer = XmlWriter.Create(this.path, settings))
            {
                this.document.Save(writer);
            }
        }

        // The box of an element is the element itself, or its nearest ancestor, that has an id.
        private static string BoxOf(XmlElement element)
        {
            XmlNode node = element;
            while (node is XmlElement)
            {
                if (((XmlElement)node).HasAttribute("id"))
                {
                    return ((XmlElement)node).GetAttribute("id");
                }
                node = node.ParentNode;
            }
            return null;
        }

        private string[] BoxesHolding(string tagName)
        {
            ArrayList boxes = new ArrayList();
            // Kept in document order; a box holding two such elements is listed twice, and
            // elements with no id up their chain are left out.
            foreach (XmlElement element in this.document.GetElementsByTagName(tagName))
            {
                string box = BoxOf(element);
                if (box != null)
                {
                    boxes.Add(box);
                }
            }
            return (string[])boxes.ToArray(typeof(string));
        }

        private XmlElement ElementOfBox(string tagName, string boxID)
        {
            // Only the first match in document order is returned, so a second element in the same
            // box is never updated; a null boxID matches the first element that has no box.
            foreach (XmlElement element in this.document.GetElementsByTagName(tagName))
            {
                if (BoxOf(element) == boxID)
                {
                    return element;
                }
            }
            return null;
        }
    }
}
