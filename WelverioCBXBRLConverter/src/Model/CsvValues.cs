/*
 * Holds one fact row read from CSV: the raw columns as strings, plus objects resolved for it such
 * as unit, scenario, segment, locator, period and context element. A string indexer reads and
 * writes any public property by name through reflection, and the parser reference and CsvContext
 * are marked XmlIgnore so XmlSerializer leaves them out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Diwen.Xbrl;
using TaxonomyReader;

namespace Welverio.CB.XBRL_Converter.Model
{
  public class CsvValues
  {
    /// <summary>
    /// Gives XmlSerializer the parameterless constructor it requires and leaves CsvParser null.
    /// </summary>
    public CsvValues() : this(null) { }
    public CsvValues(ParseCSV csvParser) { CsvParser = csvParser; }

    public bool IsMemberTyped { get; set; }

    [XmlIgnore]
    public ParseCSV CsvParser { get; set; }

    #region CVS - parameters
    string _element_Label;
    public string Element_Label
    {
      get { return _element_Label; }
      set { _element_Label = value; }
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
    /// Kept as text, not converted to a boolean.
    /// </summary>
    string _nil;
    public string Nil
    {
      get { return _nil; }
      set { _nil = value; }
    }

    string _context;
    public string Context
    {
      get { return _context; }
      set { _context = value; }
    }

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

    string _precision;
    public string Precision
    {
      get { return _precision; }
      set { _precision = value; }
    }

    string _decimals;
    public string Decimals
    {
      get { return _decimals; }
      set { _decimals = value; }
    }

    string _lang;
    public string Lang
    {
      get { return _lang; }
      set { _lang = value; }
    }

    /// <summary>
    /// The name match is exact and case-sensitive over public properties, so this["Value"] returns
    /// Value but this["value"] returns null; an unknown key reads as null and a write to it is
    /// silently dropped.
    /// </summary>
    public object this[string key]
    {
      get
      {
        var propInfo = GetType().GetProperties().FirstOrDefault(x => x.Name == key);
        if (propInfo == null) return null;
        return propInfo.GetValue(this, null);
      }
      set
      {
        // A value of the wrong type, for example a string assigned to IsFindNode, makes SetValue
        // throw ArgumentException.
        var propInfo = GetType().GetProperties().FirstOrDefault(x => key == x.Name);
        if (propInfo == null) return;
        propInfo.SetValue(this, value, null);
      }
    }


    bool isFindNode;
    public bool IsFindNode
    {
      get { return isFindNode; }
      set { isFindNode = value; }
    }

    CsvContext _csvContext;
    [XmlIgnore]
    public CsvContext CsvContext
    {
      get { return _csvContext; }
      set { _csvContext = value; }
    }

    Diwen.Xbrl.Unit _unitObj;
    public Diwen.Xbrl.Unit UnitObj
    {
      get { return _unitObj; }
      set { _unitObj = value; }
    }

    Diwen.Xbrl.Scenario _scenarioObj;
    public Diwen.Xbrl.Scenario ScenarioObj
    {
      get { return _scenarioObj; }
      set { _scenarioObj = value; }
    }

    Diwen.Xbrl.Segment _segmentObj;
    public Diwen.Xbrl.Segment SegmentObj
    {
      get { return _segmentObj; }
      set { _segmentObj = value; }
    }

    Loc _locator;
    public Loc Locator
    {
      get { return _locator; }
      set { _locator = value; }
    }

    /// <summary>
    /// Left null until assigned; nothing here creates the list.
    /// </summary>
    List<string> _typedNodeId;
    public List<string> TypedNodeId
    {
      get { return _typedNodeId; }
      set { _typedNodeId = value; }
    }

    public TaxonomyReader.ContextElement ContextElement { get; set; }
    #endregion

    /// <summary>
    /// This class keeps no raw period column, so the period exists only as this resolved object.
    /// </summary>
    Diwen.Xbrl.Period _period;
    public Diwen.Xbrl.Period Period
    {
      get { return _period; }
      set { _period = value; }
    }

    string _key;
    public string Key
    {
      get { return _key; }
      set { _key = value; }
    }

    string _keyPathWithoutDate;
    public string KeyPathWithoutDate
    {
      get { return _keyPathWithoutDate; }
      set { _keyPathWithoutDate = value; }
    }

    int _numberString;
    /// <summary>
    /// Для проверки разных типов одного элемента
    /// </summary>
    public int NumberString
    {
      get { return _numberString; }
      set { _numberString = value; }
    }

    /// <summary>
    /// Существует запись для BEGIN
    /// </summary>
    public bool ExistForBegin { get; set; }

    /// <summary>
    /// Существует запись для END
    /// </summary>
    public bool ExistForEnd { get; set; }

    /// <summary>
    /// Существует запись для данного периода
    /// </summary>
    public bool ExistForPeriod { get; set; }
  }
}
