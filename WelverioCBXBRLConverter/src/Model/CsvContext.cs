/*
 * Holds one context row read from CSV and derives typed values as its text is set: Period fills
 * Date1 and Date2, while Scenario and Segment build Diwen.Xbrl objects from the schema text given
 * to the constructor.
 */
using System;
using System.Linq;
using Diwen.Xbrl;

namespace Welverio.CB.XBRL_Converter.Model
{
  public class CsvContext
  {
    private string _xmlSchemas;
    public CsvContext(string __xmlSchemas)
    {
      _xmlSchemas = __xmlSchemas;

    }

    string _context_ID;
    public string Context_ID
    {
      get { return _context_ID; }
      set { _context_ID = value; }
    }

    string _identifier;
    public string Identifier
    {
      get { return _identifier; }
      set
      {

        _identifier = value;
      }
    }

    string _period;
    public string Period
    {
      get { return _period; }
      set
      {

        _period = value;
        // Split always yields at least one part, so Date1 is set on every call; "A,B" sets Date1
        // from A and Date2 from B, while a value without a comma leaves Date2 as it was. Parsing
        // uses the current culture, and an empty or unreadable part throws after _period is
        // already stored.
        string[] tmpP = value.Split(',');
        if (tmpP.Count() > 0)
        {
          Date1 = Convert.ToDateTime(tmpP[0]);
        }
        if (tmpP.Count() > 1)
        {
          Date2 = Convert.ToDateTime(tmpP[1]);
        }
      }


    }

    string _scenario;
    public string Scenario
    {
      get { return _scenario; }
      set
      {

        _scenario = value;
        // A null or empty value is stored as text but leaves ScenarioCl unchanged; the Segment
        // setter treats SegmentObj the same way.
        if (!string.IsNullOrEmpty(value))
        {
          ScenarioCl = Diwen.Xbrl.Scenario.GetObj(value, _xmlSchemas);
        }
      }
    }

    string _scheme;
    public string Scheme
    {
      get { return _scheme; }
      set
      {
        _scheme = value;

      }

    }

    string _segment;
    public string Segment
    {
      get { return _segment; }
      set
      {
        _segment = value;
        if (!string.IsNullOrEmpty(value))
        {
          _segmentObj = Diwen.Xbrl.Segment.getObj(value, _xmlSchemas);
        }

      }

    }


    DateTime? date1;
    public DateTime? Date1
    {
      get { return date1; }
      set { date1 = value; }

    }
    DateTime? date2;
    public DateTime? Date2
    {
      get { return date2; }
      set { date2 = value; }

    }


    Diwen.Xbrl.Scenario _scenarioCl;
    public Diwen.Xbrl.Scenario ScenarioCl
    {
      get { return _scenarioCl; }
      set { _scenarioCl = value; }
    }

    Diwen.Xbrl.Segment _segmentObj;
    public Diwen.Xbrl.Segment SegmentObj
    {
      get { return _segmentObj; }
      set { _segmentObj = value; }
    }


  }
}
