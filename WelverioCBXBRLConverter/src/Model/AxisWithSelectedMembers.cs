/*
 * Saves and loads a list of axis selections, each an axis short name with the names of its chosen
 * members, as XML through XmlSerializer. SaveItems always writes into a Config folder beside the
 * running assembly, and LoadItem reads a local path or first downloads a web file into that same
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;

namespace Welverio.CB.XBRL_Converter.Model
{
  [Serializable]
  public class AxisWithSelectedMembers
  {
    /// <summary>
    /// New instances get an empty member list, so Members is usable without a null check.
    /// </summary>
    public AxisWithSelectedMembers()
    {
      Members = new List<string>();
    }

    #region Serialize

    public static void SaveItems(List<AxisWithSelectedMembers> itm, string fileName)
    {
      var folderData = Path.Combine(
    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Config");

      if (!Directory.Exists(folderData))
      {
        Directory.CreateDirectory(folderData);
      }
      var file = Path.Combine(folderData, fileName);
      XmlSerializer s = new XmlSerializer(typeof(List<AxisWithSelectedMembers>));

      using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write))
      {
        s.Serialize(fs, itm);
      }
    }

    public static List<AxisWithSelectedMembers> LoadItem(string fileName)
    {
      List<AxisWithSelectedMembers> response = new List<AxisWithSelectedMembers>();
      try
      {
        // The prefix test ignores case, so http and https addresses both download; a name under
        // three characters makes Substring throw and ends in the error box.
        if (fileName.Substring(0, 3).ToUpper() == "HTT")
        {
          var proxy = System.Net.WebRequest.DefaultWebProxy;
          proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
          System.Net.WebClient webClient = new System.Net.WebClient() { Proxy = proxy };

          var folderData = Path.Combine(
          Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Config");

          if (!Directory.Exists(folderData))
          {
            Directory.CreateDirectory(folderData);
          }

          var tmpFile = fileName.Split('/').Last();
          var tmpFile1 = Path.Combine(folderData, tmpFile);

          webClient.DownloadFile(fileName, tmpFile1);
          fileName = tmpFile1;
        }

        // A local path is used as given, so a relative one resolves against the working directory,
        // not the Config folder; a missing file returns an empty list with no message.
        if (File.Exists(fileName))
        {
          XmlSerializer s = new XmlSerializer(typeof(List<AxisWithSelectedMembers>));

          using (FileStream fs = new FileStream(fileName, FileMode.Open))
          {

            XmlReader xmlReader = XmlReader.Create(fs);
            response = (List<AxisWithSelectedMembers>)s.Deserialize(xmlReader);
            return response;
          }
        }
        else
        { return response; }
      }
      catch (Exception ex)
      {
        // Any failure, from download through deserialization, shows a modal error box and returns
        // the empty list.
        MessageBox.Show(string.Format("Не смог загрузить файл {0} ; Ошибка : {1}", fileName, ex.ToString()), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      return response;
    }
    #endregion

    #region AxisWithSelectedMembers Implemetation Members
    /// <summary>
    /// Содержит short name Axis
    /// </summary>
    public string AxisId { get; set; }
    public List<string> Members { get; set; }
    #endregion
  }
}
