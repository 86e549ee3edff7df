/*
 * Gives the shape of a .jsconfig XML document for XmlSerializer: JsConfig is the root, holding
 * CrmServer, JsDirectory, Version and Namespace as attributes and an Entities array of per-entity
 * settings. Each entity can carry id lists of attributes, tabs, sections and left navs, and
 * GetEntity finds an entity's settings by name.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.ComponentModel;

namespace JSModelGenerator
{
    public class JsConfig
    {
        [XmlAttribute]
        public string CrmServer { get; set; }

        [XmlAttribute]
        public string JsDirectory { get; set; }

        /// <summary>
        /// DefaultValue only lets XmlSerializer omit 0.2 when writing; it does not assign the
        /// property, so a document without this attribute reads as 0.
        /// </summary>
        [DefaultValue(typeof(decimal), "0.2")]
        [XmlAttribute]
        public decimal Version { get; set; }

        [XmlAttribute]
        public string Namespace { get; set; }

        /// <summary>
        /// With no XmlArrayItem, each child is named after its type, as in
        /// &lt;Entities&gt;&lt;Entity .../&gt;&lt;/Entities&gt;; the other arrays follow the same
        /// rule.
        /// </summary>
        [XmlArray]
        public Entity[] Entities { get; set; }

        /// <summary>
        /// Compares names ignoring case and returns the first match, or null when nothing matches
        /// or the Entities element was absent.
        /// </summary>
        public Entity GetEntity(string entityName)
        {
            if (Entities != null)
            {
                return Entities.Where(x => String.Equals(x.EntityName, entityName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            }
            else
            {
                return null;
            }
        }
    }

    public class Entity
    {
        /// <summary>
        /// XmlSerializer runs this constructor before reading attributes, so each IncludeAll flag
        /// stays true unless the document sets it to false.
        /// </summary>
        public Entity()
        {
            IncludeAllAttributes = true;
            IncludeAllLeftNavs = true;
            IncludeAllSections = true;
            IncludeAllTabs = true;
        }

        [XmlAttribute]
        public string EntityName { get; set; }

        [XmlAttribute]
        public string FormName { get; set; }

        [XmlAttribute]
        public string FileName { get; set; }

        [XmlArray]
        public Attribute[] Attributes { get; set; }

        [XmlArray]
        public Tab[] Tabs { get; set; }

        [XmlArray]
        public Section[] Sections { get; set; }

        [XmlArray]
        public LeftNav[] LeftNavs { get; set; }

        [XmlAttribute]
        public bool IncludeAllAttributes { get; set; }

        [XmlAttribute]
        public bool IncludeAllTabs { get; set; }

        [XmlAttribute]
        public bool IncludeAllSections { get; set; }

        [XmlAttribute]
        public bool IncludeAllLeftNavs { get; set; }
    }

    public class Attribute
    {
        [XmlAttribute]
        public string Id { get; set; }
    }

    public class Tab
    {
        [XmlAttribute]
        public string Id { get; set; }
    }

    public class Section
    {
        [XmlAttribute]
        public string Id { get; set; }
    }

    public class LeftNav
    {
        [XmlAttribute]
        public string Id { get; set; }
    }
}
