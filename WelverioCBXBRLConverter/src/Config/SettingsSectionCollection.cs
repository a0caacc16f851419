using System;
using System.Configuration;
using System.ComponentModel;
using System.Linq;

namespace Welverio.CB.XBRL_Converter.Config
{
   //Коллекции описаний пользовательских настроек

   /// <summary>
   /// Единица в коллекции описаний пользовательских настроек
   /// </summary>
   public class CustomSettingsDescription : ConfigurationElement
   {
      /// <summary>
      /// Имя пользовательской настройки
      /// </summary>
      [ConfigurationProperty("SettingKey",
         DefaultValue = "",
         IsKey = true,
         IsRequired = true)]
      public string SettingKey
      {
         // Keys are unique in the collection; BaseAdd with an existing key follows the
         // ConfigurationElementCollection rules for duplicates.
         get { return (string)this["SettingKey"]; }
         set { this["SettingKey"] = value; }
      }

      /// <summary>
      /// Значение пользовательской настройки по умолчанию
      /// </summary>
      [ConfigurationProperty("SettingValue",
         DefaultValue = "",
         IsKey = false,
         IsRequired = false)]
      public string SettingValue
      {
         get { return (string)this["SettingValue"]; }
         set { this["SettingValue"] = value; }
      }
   }

   /// <summary>
   /// Коллекция пользовательских настроек по умолчанию
   /// </summary>
   [ConfigurationCollection(typeof(CustomSettingsDescription), AddItemName = "CustomSettingsDescription")]
   public class CustomSettingsDescriptionCollection : ConfigurationElementCollection
   {
      /// <summary>
      /// Создание новой конфигурации пользовательской настройки по умолчанию
      /// </summary>
      /// <returns>Новая конфигурация пользовательской настройки по умолчанию</returns>
      protected override ConfigurationElement CreateNewElement()
      {
         return new CustomSettingsDescription();
      }
      protected override object GetElementKey(ConfigurationElement element)
      {
         return ((CustomSettingsDescription)element).SettingKey;
      }

      public CustomSettingsDescription this[int idx]
      {
         get { return (CustomSettingsDescription)BaseGet(idx); }
      }

      public CustomSettingsDescription GetItem(string key)
      {
         // Returns null when no key matches; SingleOrDefault throws if two elements have the same
         // key.
         return this.OfType<CustomSettingsDescription>().Where(i => i.SettingKey == key).SingleOrDefault();
      }

      /// <summary>
      /// Добавить новый элемент
      /// </summary>
      /// <param name="item">Новый элемент</param>
      /// <returns>Добавленный элемент</returns>
      public CustomSettingsDescription Add(CustomSettingsDescription item)
      {
         // A null argument adds a blank element with an empty key, and that element is returned so
         // the caller can fill it in.
         if (item == null)
            item = (CustomSettingsDescription)CreateNewElement();
         BaseAdd(item);
         return item;
      }

      /// <summary>
      /// Removal is by the SettingKey value, because GetElementKey returns it.
      /// </summary>
      public new void Remove(object key)
      {
         BaseRemove(key);
      }
   }

   /// <summary>
   /// Секция хранения пользовательских настроек по умолчанию
   /// </summary>
   public class CustomSettingsDescriptionSection : ConfigurationSection
   {
      [ReadOnly(false), ConfigurationProperty("CustomSettingsDescriptions")]
      public CustomSettingsDescriptionCollection CustomSettingsDescriptions
      {
         get
         { return ((CustomSettingsDescriptionCollection)(base["CustomSettingsDescriptions"])); }
      }

      /// <summary>
      /// Формирует имя строки секции для определения секции в конфигурационном файле
      /// </summary>
      /// <returns>Имя строки секции</returns>
      public static string GetTypeString()
      {
         // Produces "FullTypeName,AssemblyName", the form a configSections type attribute expects.
         return String.Format("{0},{1}",
            typeof(CustomSettingsDescriptionSection).FullName,
            typeof(CustomSettingsDescriptionSection).Assembly.GetName().Name);
      }
   }
}
