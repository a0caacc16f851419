/*
 * Holds update settings that are read from and written back to an XML file beside the running
 * assembly through XmlSerializer. LoadObj deserializes the file and remembers its name in a
 * private field, which XmlSerializer skips, so SaveObj writes to the same file; an instance must
 * therefore come from LoadObj before SaveObj is called.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace Welverio.CB.XBRL_Converter.Model
{
  public class ConfigUpdateProg
  {
    public static ConfigUpdateProg LoadObj()
    {
      return LoadObj("configUpdateProg.xml");
    }

    /// <summary>
    /// Returns null when the file is missing. Because Path.Combine returns its second argument when
    /// that argument is rooted, an absolute name bypasses the assembly folder.
    /// </summary>
    public static ConfigUpdateProg LoadObj(string name)
    {
      var folderData = Path.Combine(
     Path.GetDirectoryName(
         Assembly.GetExecutingAssembly().Location),  name);
      ConfigUpdateProg response = null;
      if (File.Exists(folderData))
      {
        XmlSerializer s = new XmlSerializer(typeof(ConfigUpdateProg));
        using (FileStream fs = new FileStream(folderData, FileMode.Open))
        {
          XmlReader xmlReader = XmlReader.Create(fs);
          response = (ConfigUpdateProg)s.Deserialize(xmlReader);

          response._nameConf = name;
        }
      }
      return response;
    }

    public void SaveObj()
    {
      var folderData = Path.Combine(
    Path.GetDirectoryName(
        Assembly.GetExecutingAssembly().Location), _nameConf);


      XmlSerializer s = new XmlSerializer(typeof(ConfigUpdateProg));

      // With the empty default name the combined path is the assembly folder itself, which cannot
      // be opened as a file; otherwise FileMode.Create replaces the whole file.
      using (FileStream fs = new FileStream(folderData, FileMode.Create, FileAccess.Write))
      {
        s.Serialize(fs, this);
      }
    }

    /// <summary>
    /// File name relative to the assembly folder, empty until LoadObj sets it; XmlSerializer
    /// ignores it because it is private.
    /// </summary>
    private string _nameConf = "";
    private int _ver;
    private string _arhiv;
    private DateTime? _dateAutoUpdate;
    private bool _isLoadForDate;
    private bool _isUpdateNow;
    private bool _flagDeleteAllSerialized;


    private bool _isAutoUpdateTaxonom;
    private bool _isAutoUpdateProgramm;
    private string _urlFileTaxonomForAutoUpdate;
    private string _urlFileTaxonomForLocalUpdate;
    private string _urlFileProgrammInfoForAutoUpdate;
    private string _urlFileProgrammInfoForLocalUpdate;

    #region Taxonomy Members

    /// <summary>
    /// Each public property below wraps one private field with no checks or change notification,
    /// and XmlSerializer writes each as an element of the same name.
    /// </summary>
    public int Ver { get { return _ver; } set { _ver = value; } }

    public string Arhiv { get { return _arhiv; } set { _arhiv = value; } }

    public DateTime? DateAutoUpdate { get { return _dateAutoUpdate; } set { _dateAutoUpdate = value; } }

    public bool IsLoadForDate { get { return _isLoadForDate; } set { _isLoadForDate = value; } }

    public bool IsUpdateNow { get { return _isUpdateNow; } set { _isUpdateNow = value; } }
    public bool FlagDeleteAllSerialized { get { return _flagDeleteAllSerialized; } set { _flagDeleteAllSerialized = value; } }

    public bool IsAutoUpdateTaxonom { get { return _isAutoUpdateTaxonom; } set { _isAutoUpdateTaxonom = value; } }

    public bool IsAutoUpdateProgramm { get { return _isAutoUpdateProgramm; } set { _isAutoUpdateProgramm = value; } }

    public string UrlFileTaxonomForAutoUpdate { get { return _urlFileTaxonomForAutoUpdate; } set { _urlFileTaxonomForAutoUpdate = value; } }

    public string UrlFileTaxonomForLocalUpdate { get { return _urlFileTaxonomForLocalUpdate; } set { _urlFileTaxonomForLocalUpdate = value; } }

    public string UrlFileProgrammInfoForAutoUpdate { get { return _urlFileProgrammInfoForAutoUpdate; } set { _urlFileProgrammInfoForAutoUpdate = value; } }

    public string UrlFileProgrammInfoForLocalUpdate { get { return _urlFileProgrammInfoForLocalUpdate; } set { _urlFileProgrammInfoForLocalUpdate = value; } }
    #endregion


  }
}
