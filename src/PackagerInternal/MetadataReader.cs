/*
 * XmlSerializer shape of a book metadata document whose root is Metadata. Each single child
 * element is a small class holding one string attribute, and Subject may repeat. Property names
 * differ from element names in places: BookTitle reads the Edition element's Name attribute, and
 * ContentGeneratorName reads ProductName. Elements absent from the XML leave their properties
 * null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Collections;

namespace PackagerInternal
{
    [XmlRoot("Metadata")]
    public class MetaDataReader
    {
        private Edition bookTitle;
        private Identifier bookIdentifier;
        private Contributor bookCreator;
        private Description bookDescription;
        private Language bookLanguage;
        private Publisher bookPublisher;
        private ProductName contentGeneratorName;
        private StoryDirection storyDirection;
        /// <summary>
        /// Backs BookSubjects. It is created empty in the constructor, so the getter returns an
        /// empty array rather than null when no Subject elements are present.
        /// </summary>
        private ArrayList bookSubjectList;

        public MetaDataReader()
        {
            this.bookSubjectList = new ArrayList();
        }

        [XmlElement("Edition")]
        public Edition BookTitle
        {
            get { return this.bookTitle; }
            set { this.bookTitle = value; }
        }

        [XmlElement("Identifier")]
        public Identifier BookIdentifier
        {
            get { return this.bookIdentifier; }
            set { this.bookIdentifier = value; }
        }

        [XmlElement("Contributor")]
        public Contributor BookCreator
        {
            get { return this.bookCreator; }
            set { this.bookCreator = value; }
        }

        [XmlElement("Description")]
        public Description BookDescription
        {
            get { return this.bookDescription; }
            set { this.bookDescription = value; }
        }
        
        [XmlElement("Language")]
        public Language BookLanguage
        {
            get { return this.bookLanguage; }
            set { this.bookLanguage = value; }
        }

        [XmlElement("Publisher")]
        public Publisher BookPublisher
        {
            get { return this.bookPublisher; }
            set { this.bookPublisher = value; }
        }

        [XmlElement("StoryDirection")]
        public StoryDirection StoryDirection
        {
            get { return this.storyDirection; }
            set { this.storyDirection = value; }
        }

        [XmlElement("ProductName")]
        public ProductName ContentGeneratorName
        {
            get { return this.contentGeneratorName; }
            set { this.contentGeneratorName = value; }
        }

        /// <summary>
        /// Each Subject element, in document order, becomes one entry.
        /// </summary>
        [XmlElement("Subject")]
        public Subject[] BookSubjects
        {
            get
            {
                // The getter hands out a copy, so editing the returned array leaves the stored
                // list unchanged.
                Subject[] subjects = new Subject[this.bookSubjectList.Count];
                this.bookSubjectList.CopyTo(subjects);
                return subjects;
            }
            set
            {
                // Null is ignored so the existing subjects stay. Otherwise the list is cleared and
                // refilled, dropping earlier entries.
                if (value == null) return;
                Subject[] subjects = value;
                this.bookSubjectList.Clear();
                foreach (Subject c in subjects)
                    this.bookSubjectList.Add(c);
            }
        }
    }

    [XmlType("Edition")]
    public class Edition
    {
        private string name;

        [XmlAttribute("Name")]
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }
    }

    [XmlType("Identifier")]
    public class Identifier
    {
        private string isbn;

        /// <summary>
        /// The ISBN attribute is kept as raw text, and no format check is made.
        /// </summary>
        [XmlAttribute("ISBN")]
        public string ISBN
        {
            get { return this.isbn; }
            set { this.isbn = value; }
        }        
    }
    
    [XmlType("Contributor")]
    public class Contributor
    {
        private string author;

        [XmlAttribute("Author")]
        public string Author
        {
            get { return this.author; }
            set { this.author = value; }
        }
    }

    /// <summary>
    /// Description and Language both read an attribute named Text, but they are separate types
    /// mapped to different elements.
    /// </summary>
    [XmlType("Description")]
    public class Description
    {
        private string text;

        [XmlAttribute("Text")]
        public string Text
        {
            get { return this.text; }
            set { this.text = value; }
        }
    }
    [XmlType("Language")]
    public class Language
    {
        private string text;

        [XmlAttribute("Text")]
        public string Text
        {
            get { return this.text; }
            set { this.text = value; }
        }
    }
    /// <summary>
    /// Publisher and ProductName share the Name attribute shape of Edition but map to their own
    /// elements.
    /// </summary>
    [XmlType("Publisher")]
    public class Publisher
    {
        private string name;

        [XmlAttribute("Name")]
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }
    }
    [XmlType("ProductName")]
    public class ProductName
    {
        private string name;

        [XmlAttribute("Name")]
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }
    }

    [XmlType("Subject")]
    public class Subject
    {
        private string keywords;

        /// <summary>
        /// The private field is named keywords but holds the single Keyword attribute string as
        /// given, without splitting.
        /// </summary>
        [XmlAttribute("Keyword")]
        public string Keyword
        {
            get { return this.keywords; }
            set { this.keywords = value; }
        }
    }

    [XmlType("StoryDirection")]
    public class StoryDirection
    {
        private string type;

        /// <summary>
        /// Type is kept as free text, and no set of allowed values is enforced here.
        /// </summary>
        [XmlAttribute("Type")]
        public string Type
        {
            get { return this.type; }
            set { this.type = value; }
        }
    }

}
