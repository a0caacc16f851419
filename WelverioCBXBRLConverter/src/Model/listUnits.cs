/*
 * Keeps the full catalogue of units, loaded from and saved to Config/UnitsFullList.xml beside the
 * executing assembly. It moves units between that catalogue and the units of the package open in
 * the main view model. The package is looked up through the service locator on every access, so
 * ListUnitsSelect and Package are null while no package is open. UnitsGo also adds the unit to, or
 * removes it from, the package's XBRL instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Diwen.Xbrl;
using CommonInfrastructure;
using CommonServiceLocator;
using Welverio.CB.XBRL_Converter.ViewModel;

namespace Welverio.CB.XBRL_Converter.Model
{
    [Serializable]
    public class listUnits
    {
        private ObservableCollection<Unit> _listUnitsAll;


        public static listUnits LoadObj(PackageModel _pM)
        {
            string _path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "Config", "UnitsFullList.xml");

            // A missing file yields an empty catalogue rather than an error, while a malformed
            // file makes Deserialize throw.
            if (File.Exists(_path))
            {
                XmlSerializer xmlFormat = new XmlSerializer(typeof (listUnits));
                using (FileStream fStream = new FileStream(_path, FileMode.Open))
                {
                    XmlReader reader = XmlReader.Create(fStream);
                    return (listUnits) xmlFormat.Deserialize(reader);
                }
            }
            return new listUnits();
        }


        /// <summary>
        /// Requires an open package, since Package and the selected list are dereferenced without
        /// null checks.
        /// </summary>
        public void UnitsGo(Unit u, bool flAddPackage, bool IsAutoCreate = false)
        {
            ObservableCollection<Unit> fromList = flAddPackage ? ListUnitsAll : ListUnitsSelect;
            ObservableCollection<Unit> toList = flAddPackage ? ListUnitsSelect : ListUnitsAll;

            if (flAddPackage)
            {
                // Interactive adds first call SetRubUnitForNull on the main view model, and
                // automatic creation skips that call.
                if (!IsAutoCreate)
                {
                    var _mView = ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel;
                    _mView.SetRubUnitForNull();
                }
                if (!Package.XBRLInstance.Units.Contains(u.Measure))
                {
                    Package.XBRLInstance.Units.Add(u);
                }
            }
            else
            {
                if (Package.XBRLInstance.Units.Contains(u.Measure))
                {
                    Package.XBRLInstance.Units.Remove(u.Measure);
                }
            }

            // The unit moved is the first one in the source list with the same Measure, which need
            // not be u itself. If none matches, the lists stay as they were even though the XBRL
            // instance has already changed.
            if ((from f in fromList where f.Measure == u.Measure select f).Count() > 0)
            {
                Unit ut = (from f in fromList where f.Measure == u.Measure select f).First();
                if (ut != null)
                {
                    fromList.Remove(ut);
                    // Inserts before the first item whose Id compares greater or equal, which
                    // keeps an Id-sorted list sorted. For example, with Ids EUR and USD, RUB goes
                    // to index 1. If no Id is larger, the unit is appended.
                    int i = 0;
                    foreach (Unit item in toList)
                    {
                        if (String.Compare(item.Id, ut.Id) >= 0)
                            break;
                        i++;
                    }
                    toList.Insert(i, ut);
                }
            }
        }


        public void SaveObj()
        {
            string _path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "Config", "UnitsFullList.xml");
            XmlSerializer xmlFormat = new XmlSerializer(typeof (listUnits));
            // FileMode.Create overwrites any existing catalogue file.
            using (Stream fStream = new FileStream(_path, FileMode.Create, FileAccess.Write))
            {
                xmlFormat.Serialize(fStream, this);
            }
        }


        public ObservableCollection<Unit> ListUnitsAll
        {
            // Created lazily, so this getter never returns null.
            get { return _listUnitsAll ?? (_listUnitsAll = new ObservableCollection<Unit>()); }
            set { _listUnitsAll = value; }
        }

        public ObservableCollection<Unit> ListUnitsSelect
        {
            get
            {
                if(Package != null)
                    return Package.Units;
                return null;
            }
        }

        public PackageModel Package
        {
            get
            {
                var _mView = ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel;
                if (_mView != null && _mView.Package != null)
                {
                    return _mView.Package;
                }
                return null;
            }
        }
    }
}
