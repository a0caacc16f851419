/*
 * XML-serializable settings model: domain identifiers carrying a selection flag, axes that group
 * those domains, and two identified containers that hold domain lists or axis lists in
 * string-keyed dictionaries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Welverio.CB.XBRL_Converter.Model
{
    [Serializable]
    public class DomainInfo //Domain
    {
        /// <summary>
        /// Индентификатор
        /// </summary>
        [XmlAttribute]
        public string Id { get; set; }
        /// <summary>
        /// Признак выбора
        /// </summary>
        [XmlAttribute]
        [DefaultValue(true)]
        public bool IsSelected { get; set; }

        /// <summary>
        /// Matches DefaultValue(true): XmlSerializer omits the attribute when it is true, and a
        /// missing attribute reads back as true.
        /// </summary>
        public DomainInfo()
        {
            IsSelected = true;
        }
    }

    [Serializable]
    public class AxisFilter //Axis
    {
        [XmlAttribute]
        public string Id { get; set; }

        /// <summary>
        /// XmlElement writes each DomainInfo as a repeated Members element directly under the axis,
        /// with no wrapping element.
        /// </summary>
        [XmlElement]
        public List<DomainInfo> Members { get; set; }
    }

    [Serializable]
    public class EPInfo
    {
        /// <summary>
        /// Индентификатор
        /// </summary>
        [XmlAttribute]
        public string Id { get; set; }

        public SerializableDictionary<string, List<DomainInfo>> AcisList { get; set; }
    }

    [Serializable]
    public class EPCustomInfo
    {
        /// <summary>
        /// Индентификатор
        /// </summary>
        [XmlAttribute]
        public string Id { get; set; }

        public SerializableDictionary<string, List<AxisFilter>> DocumentList { get; set; }
    }
}
