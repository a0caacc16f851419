/*
 * Defines a configuration section that stores taxonomy versions for automatic update. The section
 * carries an actual version number, an auto-update flag, a URL and a collection of version
 * descriptions keyed by their integer Version. Each description records a date range, comments, an
 * archive string and Actual/Complete flags, and can check the disk for the unpacked taxonomy's
 * entry point. Collection lookups either scan the stored order directly or first copy the entries
 * into a list sorted by DateBegin and then Version, so order-dependent results such as GetActual
 * follow that sort.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace Welverio.CB.XBRL_Converter.Config
{
   [ConfigurationCollection(typeof(TaxonomyDescription), AddItemName = "TaxonomyDescription")]
   public class TaxonomyDescriptionCollection : ConfigurationElementCollection
   {
      /// <summary>
      /// Создание новой конфигурации такономии
      /// </summary>
      /// <returns>Описание конфигурации такономии</returns>
      protected override ConfigurationElement CreateNewElement()
      {
         return new TaxonomyDescription();
      }

      protected override object GetElementKey(ConfigurationElement element)
      {
         // Version is the element key, so Remove and GetUnitInfo identify entries by version
         // number alone.
         return ((TaxonomyDescription)(element)).Version;
      }

      /// <summary>
      /// Добавление описания конфигурации к коллекции
      /// </summary>
      /// <param name="cfg">Описание конфигурации для добавления</param>
      /// <returns>Описание конфигурации</returns>
      public TaxonomyDescription Add(TaxonomyDescription cfg)
      {
         // A null argument adds a fresh default element, whose Version is 0, and that element is
         // returned for the caller to fill in.
         if (cfg == null)
            cfg = (TaxonomyDescription)CreateNewElement();
         BaseAdd(cfg);
         return cfg;
      }

      public new void Remove(TaxonomyDescription cfg)
      {
         // Removal goes by key, so any element with the same Version is removed, not just this
         // instance.
         BaseRemove(cfg.Version);
      }

      public TaxonomyDescription GetUnitInfo(int key)
      {
         // Scans in stored order; with Version as the key there is at most one match, and null is
         // returned when none exists.
         return this.OfType<TaxonomyDescription>().Where(svc => svc.Version == key).SingleOrDefault();
      }
      public TaxonomyDescription this[int idx]
      {
         get { return (TaxonomyDescription)BaseGet(idx); }
      }

      /// <summary>
      /// Получение действующей версии такономии
      /// </summary>
      /// <returns>Описание действующей версии такономии</returns>
      public TaxonomyDescription GetActual()
      {
         // Because the list is sorted first, when several entries are flagged Actual the one with
         // the earliest DateBegin (then lowest Version) wins; null if none is flagged.
         return ToCollection().FirstOrDefault(p => p.Actual);
      }

      /// <summary>
      /// Конвертирует коллекцию версий в коллекцию отсортированных элементов
      /// </summary>
      /// <returns>Отсортированная коллекция версий системы</returns>
      public ObservableCollection<TaxonomyDescription> ToCollection()
      {
         // Builds a new list on each call, so adding to or removing from the returned collection
         // does not change the configuration collection, though the elements themselves are
         // shared.
         var list = new List<TaxonomyDescription>();
         for (int i = 0; i < Count; i++)
            list.Add((TaxonomyDescription)BaseGet(i));

         // List.Sort uses TaxonomyDescription.CompareTo: earlier DateBegin first, equal dates
         // ordered by Version.
         list.Sort();

         return new ObservableCollection<TaxonomyDescription>(list);
      }

      /// <summary>
      /// Получение описания версии такономии по её версии
      /// </summary>
      /// <returns>Описание версии такономии</returns>
      public TaxonomyDescription ByVersion(int ver)
      {
         // Returns the same entry as GetUnitInfo for a given version, but pays for a full copy and
         // sort first.
         return ToCollection().FirstOrDefault(p => p.Version == ver);
      }
   }

   //Описание конфигурации
   /// <summary>
   /// Описывает конфигурацию системы
   /// </summary>
   [ReadOnly(false)]
   public class TaxonomyDescription : ConfigurationElement, IComparable<TaxonomyDescription>
   {
      [ConfigurationProperty("Version",
          DefaultValue = 0,
          IsKey = true,
                IsRequired = true)]
      public int Version
      {
         get { return (int)this["Version"]; }
         set { this["Version"] = value; }
      }

      [ConfigurationProperty("DateBegin",
          DefaultValue = "2017-01-01T00:00:00",
          IsKey = false,
                IsRequired = true)]
      public DateTime DateBegin
      {
         get { return (DateTime)this["DateBegin"]; }
         set { this["DateBegin"] = value; }
      }

      [ConfigurationProperty("DateEnd",
          DefaultValue = "2017-01-01T00:00:00",
          IsKey = false,
                IsRequired = true)]
      public DateTime DateEnd
      {
         get { return (DateTime)this["DateEnd"]; }
         set { this["DateEnd"] = value; }
      }

      [ConfigurationProperty("Comments",
          DefaultValue = "",
          IsKey = false,
                IsRequired = true)]
      public string Comments
      {
         get { return (string)this["Comments"]; }
         set { this["Comments"] = value; }
      }

      [ConfigurationProperty("UserComments",
          DefaultValue = "",
          IsKey = false,
                IsRequired = false)]
      public string UserComments
      {
         get { return (string)this["UserComments"]; }
         set { this["UserComments"] = value; }
      }

      [ConfigurationProperty("Archive",
          DefaultValue = "",
          IsKey = false,
                IsRequired = true)]
      public string Archive
      {
         get { return (string)this["Archive"]; }
         set { this["Archive"] = value; }
      }

      [ConfigurationProperty("Actual",
          DefaultValue = false,
          IsKey = false,
                IsRequired = true)]
      public Boolean Actual
      {
         get { return (Boolean)this["Actual"]; }
         set { this["Actual"] = value; }
      }

      [ConfigurationProperty("Complete",
          DefaultValue = false,
          IsKey = false,
                IsRequired = true)]
      public Boolean Complete
      {
         get { return (Boolean)this["Complete"]; }
         set { this["Complete"] = value; }
      }

      /// <summary>
      /// Определяет, была ли загружена определенная текущая версия системы 
      /// </summary>
      /// <returns>true, если определенная версия была загружена</returns>
      public bool IsLoaded
      {
         // Both conditions must hold: Complete reflects the stored flag, while HasEntryPoints
         // checks the file system on every read.
         get
         {
            //Если Complete - архив скачен и разархивирован
            return Complete && HasEntryPoints;
         }
      }

      /// <summary>
      /// Определяет, были ли загружена таксономия и сущ-ет ли entry_point такономимии
      /// </summary>
      /// <returns>true, если определенная версия была загружена</returns>
      public bool HasEntryPoints
      {
         get
         {
            // Resolves the folder of the entry assembly; for Version 12 the checked path is
            // appDir\Taxonomies\12\entry_point.xml.
            string appDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            return System.IO.File.Exists(System.IO.Path.Combine(appDir, "Taxonomies", Version.ToString(), "entry_point.xml"));
         }
      }

      #region IComparable<Taxonomy> Members

      /// <summary>
      /// Определение результата сравнения с другой версией системы
      /// </summary>
      /// <param name="other">Версия для сравнения</param>
      public int CompareTo(TaxonomyDescription other)
      {
         // A null other sorts before this instance; otherwise DateBegin decides and Version breaks
         // ties, so two entries with the same DateBegin and versions 5 and 3 put version 3 first.
         if (other == null)
            return 1;
         // сначала сравниваем даты
         int result = this.DateBegin.CompareTo(other.DateBegin);
         // при равенстве дат сравниваем версии
         if (result == 0)
            result = Version.CompareTo(other.Version);
         return result;
      }
      #endregion
   }



   //Настройки работы с автообновлением таксономии
   public class TaxonomyDescriptionSection : ConfigurationSection
   {
      /// <summary>
      /// ActualVersion is stored separately from each entry's Actual flag.
      /// </summary>
      [ConfigurationProperty("ActualVersion",
         DefaultValue = 0,
         IsKey = false,
         IsRequired = true)]
      public int ActualVersion
      {
         get { return (int)this["ActualVersion"]; }
         set { this["ActualVersion"] = value; }
      }

      [ConfigurationProperty("AutoUpdate",
         DefaultValue = false,
         IsKey = false,
         IsRequired = true)]
      public bool AutoUpdate
      {
         get { return (bool)this["AutoUpdate"]; }
         set { this["AutoUpdate"] = value; }
      }

      [ConfigurationProperty("Url",
         DefaultValue = "http://",
         IsKey = false,
         IsRequired = true)]
      public string Url
      {
         get { return (string)this["Url"]; }
         set { this["Url"] = value; }
      }

      [ReadOnly(false), ConfigurationProperty("TaxonomyDescriptions")]
      public TaxonomyDescriptionCollection TaxonomyDescriptions
      {
         // Returns the nested collection element read from the section; callers add and remove
         // entries through it.
         get
         { return ((TaxonomyDescriptionCollection)(base["TaxonomyDescriptions"])); }
      }
   }
}
