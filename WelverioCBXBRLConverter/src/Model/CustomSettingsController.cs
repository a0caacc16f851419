using System;
using System.Configuration;

using Welverio.CB.XBRL_Converter.Config;
using Welverio.CB.XBRL_Converter.Helpers;

namespace Welverio.CB.XBRL_Converter.Model
{
	/// <summary>
	/// Класс управления настройками в секции CustomSettings
	/// </summary>
	public class CustomSettingsController
	{
		/// <summary>
		/// Путь к секции настроек
		/// </summary>
		public const string CUSTOM_SETTINGS_SECTION_PATH = @"customSettingsGroup/CustomSettings";
		
		/// <summary>
		/// Имя группы секции настроек
		/// </summary>
		public const string CUSTOM_SETTINGS_SECTION_GROUP_NAME = @"customSettingsGroup";
		
		/// <summary>
		/// Имя секции настроек
		/// </summary>
		public const string CUSTOM_SETTINGS_SECTION_NAME = @"CustomSettings";
		
		/// <summary>
		/// Файл с настройками для секции настроек
		/// </summary>
		public const string CUSTOM_SETTINGS_SECTION_CONFIG_SOURCE = @".\Config\CustomSettings.config";
		
		/// <summary>
		/// Ключ для количества ент. кодов в плате
		/// </summary>
		public const string CUSTOM_NUM_OF_LEAFS_KEY = "NumOfLeafs";

		/// <summary>
		/// Описатель секции настроек
		/// </summary>
		public CustomSettingsDescriptionSection Section {
			get;
			private set;
		}

		/// <summary>
		/// Section must be non-null, because every instance method dereferences it.
		/// </summary>
		public CustomSettingsController(CustomSettingsDescriptionSection section)
		{
			if (section == null)
				throw new ArgumentNullException("section");

			Section = section;
		}

		/// <summary>
		/// Opens the executable's configuration and creates the section when it is absent. Throws
		/// ArgumentNullException if the section still cannot be read.
		/// </summary>
		public CustomSettingsController()
		{
			CustomSettingsDescriptionSection section = GetCustomSectionInstance();
			if (section == null)
				throw new ArgumentNullException("section");

			Section = section;
		}

		/// <summary>
		/// Устанавливает экземпляр с секцией настроек
		/// </summary>
		/// <param name="section">Описатель секции</param>
		public void SetSectionInstance(CustomSettingsDescriptionSection section)
		{
			if (section == null)
				throw new ArgumentNullException("section");

			Section = section;
		}

		/// <summary>
		/// Проверяет наличие настройки
		/// </summary>
		/// <param name="key">Ключ настройки</param>
		/// <returns>true - настройка найдена, false - не найдена</returns>
		public bool CheckSettingKey(string key)
		{
			return Section.CustomSettingsDescriptions.GetItem(key) != null;			
		}

		/// <summary>
		/// Обновляет значение настройки
		/// </summary>
		/// <param name="key">Ключ</param>
		/// <param name="value">Новое значение настройки</param>
		public void UpdateSetting(string key, string value)
		{
			// A missing key is silently ignored. No instance method here saves the configuration,
			// so changes stay in memory until the owning Configuration is saved.
			CustomSettingsDescription result = Section.CustomSettingsDescriptions.GetItem(key);
			if (result != null)
				result.SettingValue = value;
		}

		/// <summary>
		/// Добавляет настройку в секцию
		/// </summary>
		/// <param name="key">Ключ получаемого значения (идентификатор)</param>
		/// <param name="value">Значение настройки</param>
		public void AddSetting(string key, string value)
		{
			// Does not check whether the key already exists.
			CustomSettingsDescription result = Section.CustomSettingsDescriptions.Add(null);
			result.SettingKey = key;
			result.SettingValue = value;
		}

		/// <summary>
		/// Удаляет настройку из секции
		/// </summary>
		/// <param name="key">Ключ настройки</param>
		public void RemoveSetting(string key)
		{
			Section.CustomSettingsDescriptions.Remove(key);
		}

		/// <summary>
		/// Возвращает значение настройки по ключу
		/// </summary>
		/// <param name="key">Ключ настройки</param>
		/// <returns>Значение настройки</returns>
		public string GetValueByKey(string key)
		{
			// A missing key and an empty value both return String.Empty; use CheckSettingKey to
			// tell them apart.
			string result = String.Empty;
			CustomSettingsDescription item = Section.CustomSettingsDescriptions.GetItem(key);
			if (item != null)
				result = item.SettingValue;

			return result;
		}

		/// <summary>
		/// Возвращает описатель секции с настройками
		/// </summary>
		/// <returns>Описатель секции</returns>
		public static CustomSettingsDescriptionSection GetCustomSectionInstance()
		{
			// Runs before the configuration is opened; the section's ConfigSource points at this
			// file.
			FileOperations.CheckExistsCustomSettingsConfigurationFile(true);
			
			Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
			// Passing true adds and saves the section if it is absent, before it is read back
			// below.
			CheckCustomSettingsSection(config, true);
			
			return (CustomSettingsDescriptionSection)config.GetSection(CUSTOM_SETTINGS_SECTION_PATH);
		}

		/// <summary>
		/// Проверяет наличие секции и создает ее при отсутствии
		/// </summary>
		public static bool CheckCustomSettingsSection(bool needCreate)
		{
			return CheckCustomSettingsSection(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None), needCreate);
		}

		/// <summary>
		/// Returns true only when the section already existed. Returns false when it was just
		/// created, or when it is absent and needCreate is false.
		/// </summary>
		public static bool CheckCustomSettingsSection(Configuration config, bool needCreate)
		{
			if (config == null)
				throw new ArgumentNullException("config");
			
			bool result = false;
			SectionInformation sectionInfo;
			CustomSettingsDescriptionSection customSection = (CustomSettingsDescriptionSection)config.GetSection(CUSTOM_SETTINGS_SECTION_PATH);

			if (customSection == null && needCreate)
			{
				customSection = new CustomSettingsDescriptionSection();
				
				//создаем группу секций, если ее нет
				ConfigurationSectionGroup group = new ConfigurationSectionGroup();
				config.SectionGroups.Add(CUSTOM_SETTINGS_SECTION_GROUP_NAME, group);
				
				// Задаем новое имя файла настроек
				sectionInfo = customSection.SectionInformation;

				sectionInfo.AllowLocation = true;
				sectionInfo.AllowDefinition = ConfigurationAllowDefinition.Everywhere;
				// Keeps the section's contents in the external file rather than in the main
				// config.
				sectionInfo.ConfigSource = CUSTOM_SETTINGS_SECTION_CONFIG_SOURCE;
				sectionInfo.Type = CustomSettingsDescriptionSection.GetTypeString();
				
				//добавляем новую секцию
				group.Sections.Add(CUSTOM_SETTINGS_SECTION_NAME, customSection);

				// Сохраняем config файл
				config.Save(ConfigurationSaveMode.Modified);
			}
			else if (customSection != null)
			{
				result = !result;
				
				sectionInfo = customSection.SectionInformation;
				// A section pointing at another file is redirected to the fixed path and saved.
				// Modified mode writes only the changed settings.
				if (!sectionInfo.ConfigSource.Equals(CUSTOM_SETTINGS_SECTION_CONFIG_SOURCE))
				{
					// Задаем новое имя файла настроек
					sectionInfo.ConfigSource = CUSTOM_SETTINGS_SECTION_CONFIG_SOURCE;
					config.Save(ConfigurationSaveMode.Modified);
				}
			}
			
			return result;
		}

		/// <summary>
		/// Возвращает количество ент. кодов в плате из конфига
		/// </summary>
		/// <returns>Количество ент. кодов, если настройка не задана, то null</returns>
		public static int? GetCustonNumOfLeafs()
		{
			// Reopens the configuration on every call. Null means the key is absent.
			int? result = null;

			CustomSettingsController csc = new CustomSettingsController(GetCustomSectionInstance());

			// Convert.ToInt32 turns a null value into 0 and throws FormatException on text such as
			// "abc" or an empty string.
			if (csc.CheckSettingKey(CUSTOM_NUM_OF_LEAFS_KEY))
				result = Convert.ToInt32(csc.GetValueByKey(CUSTOM_NUM_OF_LEAFS_KEY));

			return result;
		}
	}
}
