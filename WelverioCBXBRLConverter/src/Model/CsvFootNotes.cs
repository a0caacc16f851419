/*
 * Holds one footnote row read from CSV as plain text: each property is a string over its own
 * field, with no parsing, conversion or validation, so empty or null cells pass through unchanged
 * and no interpretation, such as resolving context or unit references, is done here.
 */
using System;

namespace Welverio.CB.XBRL_Converter.Model
{
  public class CsvFootNotes
    {
        #region CVS - parameters

        string _footnote_No;
        public string Footnote_No
        {
            get { return _footnote_No; }
            set { _footnote_No = value; }
        }

        string _content;
        public string Content
        {
            get { return _content; }
            set { _content = value; }
        }

        string _language;
        public string Language
        {
            get { return _language; }
            set { _language = value; }
        }

        string _extendedLinkRole;
        public string ExtendedLinkRole
        {
            get { return _extendedLinkRole; }
            set { _extendedLinkRole = value; }
        }

        string _locatorRole;
        public string LocatorRole
        {
            get { return _locatorRole; }
            set { _locatorRole = value; }
        }

        string _element_URI;
        public string Element_URI
        {
            get { return _element_URI; }
            set { _element_URI = value; }
        }

        string _element_Name;
        public string Element_Name
        {
            get { return _element_Name; }
            set { _element_Name = value; }
        }

        string _value;
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        /// <summary>
        /// Keeps the context reference as raw text; unlike CsvValues, no CsvContext object is
        /// attached here.
        /// </summary>
        string _context;
        public string Context
        {
            get { return _context; }
            set { _context = value; }
        }

        /// <summary>
        /// Likewise the unit stays text, with no resolved unit object alongside it.
        /// </summary>
        string _unit;
        public string Unit
        {
            get { return _unit; }
            set { _unit = value; }
        }

        string _tuple;
        public string Tuple
        {
            get { return _tuple; }
            set { _tuple = value; }
        }
        #endregion

    }
}
