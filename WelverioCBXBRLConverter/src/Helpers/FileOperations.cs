/*
 * Stages file copies and deletions in two static lists and carries them out only when
 * CopyDeleteFileNatural runs. Alongside this, helpers move a file at once, test an exception's
 * code, create a missing settings file, and check or replace forbidden characters in file names.
 * CopyFile and DelFile only record work; CopyDeleteFileNatural performs every queued copy, then
 * every queued deletion, and empties both lists. Because the lists are static, every caller in the
 * process shares one pending set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Welverio.CB.XBRL_Converter.Helpers
{
    public static class FileOperations
    {
        /// <summary>
        /// Each character of this verbatim string counts as forbidden in a file name; the doubled
        /// quote stands for a single quote character.
        /// </summary>
        private static string PROHIBITED_SIGNS = @"*|<>?/"":\\";

        /// <summary>
        /// Pending copies, at most one per source full path; CopyFile keeps the first directory
        /// given for a file.
        /// </summary>
        private static List<FileCopyItem> _listAddFileCopyItem = new List<FileCopyItem>();

        private static List<string> _listDelFileCopyItem = new List<string>();

        /// <summary>
        /// Moves at once rather than staging: returns the new path, or null when the source is
        /// missing or File.Move throws, which includes a destination that already exists.
        /// </summary>
        public static string MoveFile(FileInfo file, string directory)
        {
            string sourceFile = file.FullName;
            string fileName = Path.GetFileName(file.FullName);

            string destFile;
            if (File.Exists(sourceFile))
            {
                try
                {
                    File.Move(sourceFile, Path.Combine(directory, fileName));
                    destFile = Path.Combine(directory, fileName);
                }
                catch (Exception)
                {
                    destFile = null;
                }
            }
            else
            {
                return null;
            }

            return destFile;
        }

        public static string CopyFile(FileInfo file, string directory)
        {
            var match = _listAddFileCopyItem.FirstOrDefault(f => f.File.FullName == file.FullName);
            // A file already queued keeps its earlier target, yet the returned path uses this
            // call's directory.
            if (match == null)
            {
                _listAddFileCopyItem.Add(new FileCopyItem { File = file, Directory = directory });
            }
            // A file attached again after its removal is no longer deleted by the save.
            _listDelFileCopyItem.Remove(Path.Combine(directory, Path.GetFileName(file.FullName)));

            // The path is returned before any copy happens; the file appears there only after
            // CopyDeleteFileNatural.
            return Path.Combine(directory, Path.GetFileName(file.FullName));
        }

        public static void CopyDeleteFileNatural()
        {
            // Copies run before deletions, so a path queued by DelFile after its copy was queued
            // is first written and then removed.
            foreach (var f in _listAddFileCopyItem)
            {
                string sourceFile = f.File.FullName;
                string fileName = Path.GetFileName(f.File.FullName);
                if (File.Exists(sourceFile))
                {
                    try
                    {
                        // Without overwrite, an existing destination makes File.Copy throw; that
                        // error, like any copy failure, is ignored and the old file stays.
                        File.Copy(sourceFile, Path.Combine(f.Directory, fileName));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // Both lists are cleared even when items failed, so failed copies or deletions are not
            // retried.
            _listAddFileCopyItem.Clear();
            foreach (var f in _listDelFileCopyItem)
            {
                if (File.Exists(f))
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            _listDelFileCopyItem.Clear();
        }

        public static void DelFile(string filePath)
        {
            if (!_listDelFileCopyItem.Contains(filePath))
            {
                _listDelFileCopyItem.Add(filePath);
            }
        }

        public static bool IsDiskFull(Exception ex)
        {
            // Keeps the low 16 bits of the HRESULT; for example 0x80070070 becomes 0x70 and the
            // method returns true.
            int hrCode = Marshal.GetHRForException(ex) & 0x0000FFFF;
            return hrCode == 39 || hrCode == 0x70;
        }

        public static bool CheckExistsCustomSettingsConfigurationFile(bool needCreate)
        {
            return CheckExistsCustomSettingsConfigurationFile(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Config", "CustomSettings.config"), needCreate);
        }

        public static bool CheckExistsCustomSettingsConfigurationFile(string filePath, bool needCreate)
        {
            // The result reports whether the file existed before this call, so it is false even
            // when the file has just been created.
            bool exists = File.Exists(filePath);
            if (!exists & needCreate)
            {
                XDocument doc = XDocument.Parse(Welverio.CB.XBRL_Converter.Properties.Resources.CustomSettings);
                doc.Save(filePath);

                // After writing the default content from the embedded resource, the section is
                // checked and the configuration section reloaded so later reads see the new file.
                Welverio.CB.XBRL_Converter.Model.CustomSettingsController.CheckCustomSettingsSection(true);
                System.Configuration.ConfigurationManager.RefreshSection("customSettingsGroup/CustomSettings");
            }

            return exists;
        }

        public static bool CheckingFilenameForForbiddenCharacters(string fileName)
        {
            return CheckingFilenameForForbiddenCharacters(fileName, string.Empty);
        }

        public static bool CheckingFilenameForForbiddenCharacters(string fileName, string extension)
        {
            // A null or blank name is reported as free of forbidden characters.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return true;
            }
            if (!string.IsNullOrWhiteSpace(extension) && fileName.EndsWith(extension))
            {
                // Replace removes every occurrence of the extension, not only the trailing one:
                // "a.x.x" with ".x" becomes "a".
                fileName = fileName.Replace(extension, string.Empty);
            }
            foreach (char item in PROHIBITED_SIGNS)
            {
                if (fileName.Contains(item))
                {
                    return false;
                }
            }
            return true;
        }

        public static string ReplaceForbiddenCharactersInFilename(string fileName, string substitution)
        {
            return ReplaceForbiddenCharactersInFilename(fileName, string.Empty, substitution);
        }

        public static string ReplaceForbiddenCharactersInFilename(string fileName, string extension, string substitution)
        {
            string result = string.Empty;
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                if (!string.IsNullOrWhiteSpace(extension) && fileName.EndsWith(extension))
                {
                    // The extension is dropped and not added back, so "a?b.txt" with ".txt" and
                    // "_" returns "a_b"; a null or blank name returns an empty string.
                    fileName = fileName.Replace(extension, string.Empty);
                }
                int countCharFileName = fileName.Length;
                int countProhibitedChar = PROHIBITED_SIGNS.Length;
                char chFileName;
                char chProhibited;
                System.Text.StringBuilder sbResult = new System.Text.StringBuilder();
                bool add = true;
                for (int ifilename = 0; ifilename < countCharFileName; ifilename++)
                {
                    chFileName = fileName[ifilename];
                    for (int iprohibited = 0; iprohibited < countProhibitedChar; iprohibited++)
                    {
                        chProhibited = PROHIBITED_SIGNS[iprohibited];
                        if (chProhibited.Equals(chFileName))
                        {
                            // The substitution may have any length; an empty one simply deletes
                            // the forbidden character.
                            sbResult.Append(substitution);
                            add = false;
                            break;
                        }
                    }
                    if (add)
                    {
                        sbResult.Append(chFileName);
                    }
                    else
                    {
                        add = true;
                    }
                }
                result = sbResult.ToString();
            }
            return result;
        }
    }
}
