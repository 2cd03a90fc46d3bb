/*
 * XmlSerializer shape for a MediaTypes list of Media elements, each pairing a Suffix attribute
 * with a Type attribute.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Collections;

namespace PackagerInternal
{
    [XmlRoot("MediaTypes")]
    public class MediaTypes
    {
        private ArrayList mediaTypeList;
        public MediaTypes()
        {
            this.mediaTypeList = new ArrayList();
        }
        [XmlElement("Media")]
        public Media[] Items
        {
            get
            {
                // Returns a fresh copy of the list, so changing the returned array does not alter
                // the stored items.
                Media[] types = new Media[this.mediaTypeList.Count];
                this.mediaTypeList.CopyTo(types);
                return types;
            }
            set
            {
                // A null assignment is ignored and keeps the current items. Any other array
                // replaces them all.
                if (value == null) return;
                Media[] types = value;
                this.mediaTypeList.Clear();
                foreach (Media c in types)
                    this.mediaTypeList.Add(c);
            }
        }
    }

    [XmlType("Media")]
    public class Media
    {
        private string suffix;
        private string type;

        [XmlAttribute("Suffix")]
        public string Suffix
        {
            get { return this.suffix; }
            set { this.suffix = value; }
        }

        [XmlAttribute("Type")]
        public string Type
        {
            get { return this.type; }
            set { this.type = value; }
        }
    }

}
