using System;
using System.Configuration;
using System.Linq;
using WMM.Tapioca.Utilities;
using Welverio.CB.XBRL_Converter.Helpers;
using Welverio.CB.XBRL_Converter.Model;

namespace Welverio.CB.XBRL_Converter.Config
{
   /// <summary>
   ///  Описывает общие настройки приложения
   /// </summary>
   public class CommonSettings
   {
      #region Константы

      //Глобальные настройки (настройки устаревших версий)
      //Имя глобальной настройки - устарело
      protected static readonly string GLOBAL_NUMOFLEAFSTOBUILDBRANCH_NAME = "NumOfLeafsToBuildBranch";
      //Значение по умолчанию для глобальной настройки - устарело
      protected static readonly int GLOBAL_NUMOFLEAFSTOBUILDBRANCH_DEFAULT = 1000;

      //Настройки приложения
      //Имя настройки количества листьев 
      protected static readonly string CUSTOM_NUMOFLEAFS_NAME = @"NumOfLeafs";

      //Имя настройки указывающей роль извещения по умолчанию
      protected static readonly string CUSTOM_MESSAGEROLE_NAME = @"MessageRole";

      //Имя настройки, задающей максимальное количество дочерних элементов для элементов, отображаемых на дереве
      protected static readonly string GLOBAL_MAXCOUNT_NAME = @"MaxCount";
      //Значение по умолчанию для количества дочерних элементов для элементов, отображаемых на дереве
      protected static readonly int GLOBAL_MAXCOUNT_DEFAULT = 1000000;
      #endregion

      #region Свойства

      //Значение по умолчанию количества листьев (если не задано -- 1000)
      int _defNumOfLeafs = GLOBAL_NUMOFLEAFSTOBUILDBRANCH_DEFAULT;

      /// <summary>
      /// Количество листев меньше которого задействуются все логические узлы, если больше - то только основные
      /// </summary>
      protected int DefNumOfLeafs
      {
         get { return _defNumOfLeafs; }
         private set { _defNumOfLeafs = value; }
      }

      int _numOfLeafs;

      /// <summary>
      /// Количество листев меньше которого задействуются все логические узлы, если больше - то только основные
      /// </summary>
      public int NumOfLeafs
      {
         get { return _numOfLeafs; }
         set
         {
            if (value != _numOfLeafs)
            {
               _numOfLeafs = value;
               hasUnsavedChanges = true;
            }
         }
      }

      /// <summary>
      /// Код роли для работы по умолчанию
      /// </summary>
      public MessageRole MessageRole
      {
         get { return _messageRole; }
         set
         {
            // A null role is stored as the default display role, so the field is never null and
            // the Equals call below stays valid.
            MessageRole tempValue = value ?? MessageRole.DEFAULT_DISPLAY_ROLE;
            if (!_messageRole.Equals(tempValue))
            {
               _messageRole = tempValue;
               hasUnsavedChanges = true;
            }
         }
      }
      //Код роли извещения по умолчанию
      MessageRole _messageRole = MessageRole.DEFAULT_DISPLAY_ROLE;

      /// <summary>
      /// Максимально допустимое количество элементов дерева
      /// </summary>
      public int MaxCount
      {
         get { return _maxCount; }
         private set { _maxCount = value; }
      }

      // Максимально допустимое количество элементов дерева
      private int _maxCount = GLOBAL_MAXCOUNT_DEFAULT;
      #endregion

      #region --Конструкторы--

      /// <summary>
      /// Kept private so every instance is built with a controller and has read the configuration
      /// file.
      /// </summary>
      private CommonSettings()
      {
         //Сделать нельзя - нужно читать конфигурационный файл!!! 
      }

      CustomSettingsController controller;

      public CommonSettings(CustomSettingsController controller)
      {
         if (controller == null)
            throw new System.ArgumentNullException("Требуется указать контроллер для чтения и сохранения настроек");
         this.controller = controller;
         // Load runs in the constructor, so a malformed number in either configuration source
         // makes construction throw.
         Load();
      }
      #endregion

      bool hasUnsavedChanges = false;

      #region Операции

      /// <summary>
      /// Загрузка значений настроек по умолчанию для контроллера настроек
      /// </summary>
      public void Load()
      {
         //1. Считывание значения глобальной настройки 
         //Если значения нет - использовать значене по умолчанию **** Устарело
         DefNumOfLeafs = !ConfigurationManager.AppSettings.AllKeys.Contains(GLOBAL_NUMOFLEAFSTOBUILDBRANCH_NAME) ? GLOBAL_NUMOFLEAFSTOBUILDBRANCH_DEFAULT :
            Convert.ToInt32(ConfigurationManager.AppSettings[GLOBAL_NUMOFLEAFSTOBUILDBRANCH_NAME]);

         // 2. Загрузка пользовательских настроек
         if (controller.CheckSettingKey(CUSTOM_NUMOFLEAFS_NAME))
            NumOfLeafs = Convert.ToInt32(controller.GetValueByKey(CUSTOM_NUMOFLEAFS_NAME));
         else
            NumOfLeafs = DefNumOfLeafs;

         //Определение роли документа по умолчанию
         MessageRole messageRole;
         // An unparsable stored role is ignored and the current role is kept, with no error
         // raised.
         if (controller.CheckSettingKey(CUSTOM_MESSAGEROLE_NAME) &&
            MessageRole.TryParse(controller.GetValueByKey(CUSTOM_MESSAGEROLE_NAME), out messageRole))
            //Используем значение из пользовательской настройки
            MessageRole = messageRole;

         // 3. Загрузка глобальных настроек
         MaxCount = !ConfigurationManager.AppSettings.AllKeys.Contains(GLOBAL_MAXCOUNT_NAME) ? GLOBAL_MAXCOUNT_DEFAULT : int.Parse(ConfigurationManager.AppSettings[GLOBAL_MAXCOUNT_NAME]);

         // Load goes through the public setters, which mark changes; clearing the flag here stops
         // freshly loaded values from counting as edits.
         hasUnsavedChanges = false;
      }

      /// <summary>
      /// Updates an existing key or adds a missing one, so Save works on a new file as well as an
      /// existing one.
      /// </summary>
      private void SaveSetting(string settingName, string settingValue)
      {
         if (controller.CheckSettingKey(settingName))
            controller.UpdateSetting(settingName, settingValue);
         else
            controller.AddSetting(settingName, settingValue);
      }

      public bool Save()
      {
         // Returns true without touching the file when nothing changed since the last Load or
         // Save.
         if (!hasUnsavedChanges)
            return true;

         // When the user settings file is missing, the controller gets a fresh section instance
         // before any setting is written.
         if (!FileOperations.CheckExistsCustomSettingsConfigurationFile(true))
            controller.SetSectionInstance(CustomSettingsController.GetCustomSectionInstance());

         SaveSetting(CUSTOM_NUMOFLEAFS_NAME, NumOfLeafs.ToString());
         // Сохранение роли извещения по умолчанию
         SaveSetting(CUSTOM_MESSAGEROLE_NAME, MessageRole.TaxonomyName);
         // Only modified entries are written; the role is stored under its taxonomy name, which
         // TryParse reads back in Load.
         controller.Section.CurrentConfiguration.Save(ConfigurationSaveMode.Modified);
         hasUnsavedChanges = false;

         //Обновление конфигурационных данных
         // Refreshing the section makes the next read from ConfigurationManager see the saved file
         // and not the cached copy.
         ConfigurationManager.RefreshSection(controller.Section.SectionInformation.Name);

         return true;
      }
      #endregion
   }
}
