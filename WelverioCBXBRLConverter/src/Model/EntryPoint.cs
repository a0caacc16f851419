/*
 * Holds one taxonomy entry point as the XML list stores it: its NFO, report and period-type codes,
 * their stored Rus names, file fields, the xsd path and the catalog path. Each setter stores the
 * value and raises PropertyChanged with the property's name, so bound views can refresh. The
 * _RuName properties are computed and excluded from XML. They look the code up in an
 * EntryPointLink that is read lazily from Config\EntryPointLink.xml beside the executing assembly.
 * The NFOType and ReportType setters also announce their _RuName property, because that name
 * depends on the code.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;

namespace Welverio.CB.XBRL_Converter.Model
{
	/// <summary>
	/// Точка входа в таксономию
	/// </summary>
	[Serializable]
	public class EntryPoint : INotifyPropertyChanged
	{

		/// <summary>
		/// Ключ номера формы (пример: 01423)
		/// </summary>
		private string _reportPeriodTypeNumber;

		/// <summary>
		/// Ссылка на xsd файл точки входа
		/// </summary>
		private string _pathToXsd;

		/// <summary>
		/// Ключ типа НФО (пример: SSDNOTMED)
		/// </summary>
		private string _nfoType;

		/// <summary>
		/// Наименование типа НФО
		/// </summary>
		private string _nfoType_RuName;

		/// <summary>
		/// Display name stored with the entry point in the XML list; EntryPointLink.Load uses it as
		/// the NFO type's name when it first meets this code.
		/// </summary>
		private string _nFOTypeRus;

		/// <summary>
		/// Ключ типа отчетности (пример: BFO)
		/// </summary>
		private string _reportType;

		/// <summary>
		/// Наименование типа отчетности
		/// </summary>
		private string _reportType_RuName;

		private string _reportTypeRus;

		/// <summary>
		/// Ключ типа периода отчетности (пример: m)
		/// </summary>
		private string _reportPeriodType;

		/// <summary>
		/// Наименование типа периода отчетности (пример: Квартал)
		/// </summary>
		private string _reportPeriodType_RuName;

		private string _reportPeriodTypeRus;

		private string _nFOTypeFile;

		private string _reportTypeFile;

		private string _reportPeriodTypeFile;

		/// <summary>
		/// Путь к файлу каталога таксономий
		/// </summary>
		private string _pathCatalogXml;

		/// <summary>
		/// Lookup source for the _RuName getters, filled on the first read of EntryPointLink.
		/// </summary>
		private EntryPointLink _entryPointLink;

		public string ReportPeriodTypeNumber
		{
			get
			{
				return _reportPeriodTypeNumber;
			}
			set
			{
				_reportPeriodTypeNumber = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ReportPeriodTypeNumber"));
			}
		}

		public string NFOType
		{
			get
			{
				return _nfoType;
			}
			set
			{
				_nfoType = value;
				OnPropertyChanged(new PropertyChangedEventArgs("NFOType"));
				// Announcing NFOType_RuName as well makes bound views reread the looked-up name,
				// which changes with this code.
				OnPropertyChanged(new PropertyChangedEventArgs("NFOType_RuName"));
			}
		}

		public string ReportType
		{
			get
			{
				return _reportType;
			}
			set
			{
				_reportType = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ReportType"));
				OnPropertyChanged(new PropertyChangedEventArgs("ReportType_RuName"));
			}
		}

		public string ReportPeriodType
		{
			get
			{
				return _reportPeriodType;
			}
			set
			{
				_reportPeriodType = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ReportPeriodType"));
			}
		}

		public string PathToXsd
		{
			get
			{
				return _pathToXsd;
			}
			set
			{
				_pathToXsd = value;
				OnPropertyChanged(new PropertyChangedEventArgs("PathToXsd"));
			}
		}

		public string NFOTypeFile
		{
			get
			{
				return _nFOTypeFile;
			}
			set
			{
				_nFOTypeFile = value;
				OnPropertyChanged(new PropertyChangedEventArgs("NFOTypeFile"));
			}
		}

		public string ReportTypeFile
		{
			get
			{
				return _reportTypeFile;
			}
			set
			{
				_reportTypeFile = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ReportTypeFile"));
			}
		}

		public string ReportPeriodTypeFile
		{
			get
			{
				return _reportPeriodTypeFile;
			}
			set
			{
				_reportPeriodTypeFile = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ReportPeriodTypeFile"));
			}
		}

		public string PathCatalogXml { 
			get
			{
				return _pathCatalogXml;
			}
			set
			{
				_pathCatalogXml = value;
				OnPropertyChanged(new PropertyChangedEventArgs("PathCatalogXml"));
			}
		}

		[XmlIgnore]
		public string ReportType_RuName
		{
			get
			{
				// Takes the first report type whose Id equals this code and caches its name; with
				// no match the last cached name (null at start) is returned. If the link could not
				// be loaded, EntryPointLink is null and this dereference throws.
				var first = EntryPointLink.ReportTypes.FirstOrDefault(f => f.Id == this.ReportType);
				if (first != null) _reportType_RuName = first.Name;
				return _reportType_RuName;
			}
		}

		[XmlIgnore]
		public string NFOType_RuName
		{
			get
			{
				var first = EntryPointLink.NFOTypes.FirstOrDefault(f => f.Id == this.NFOType);
				if (first != null) _nfoType_RuName = first.Name;
				return _nfoType_RuName;
			}
		}

		[XmlIgnore]
		public EntryPointLink EntryPointLink
		{
			get
			{
				// A null result is not stored, so each later read tries the load again and, when
				// the file is missing, shows the message again.
				if (_entryPointLink == null)
					_entryPointLink = GetEntryPointLink();

				return _entryPointLink;
			}
			set
			{
				_entryPointLink = value;
			}
		}

		[XmlIgnore]
		public string ReportPeriodType_RuName
		{
			get
			{
				var first = EntryPointLink.ReportPeriodTypes.FirstOrDefault(f => f.Id == this.ReportPeriodType);
				if (first != null) _reportPeriodType_RuName = first.Name;
				return _reportPeriodType_RuName;
			}
		}

		public string NFOTypeRus
		{
			get
			{
				return _nFOTypeRus;
			}
			set
			{
				_nFOTypeRus = value;
				OnPropertyChanged(new PropertyChangedEventArgs("NFOTypeRus"));
			}
		}

		public string ReportTypeRus
		{
			get
			{
				return _reportTypeRus;
			}
			set
			{
				_reportTypeRus = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ReportTypeRus"));
			}
		}

		public string ReportPeriodTypeRus
		{
			get
			{
				return _reportPeriodTypeRus;
			}
			set
			{
				_reportPeriodTypeRus = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ReportPeriodTypeRus"));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		public void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			// With no subscribers nothing is called; otherwise this instance is passed as the
			// sender.
			if (PropertyChanged != null) PropertyChanged(this, e);
		}

		private EntryPointLink GetEntryPointLink()
		{
			EntryPointLink result = null;

			// Path.Combine with a single argument returns it unchanged, so this is just the folder
			// of the executing assembly.
			var directoryPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));

			try
			{
				var filePath = System.IO.Path.Combine(directoryPath, @"Config\EntryPointLink.xml");

				if (System.IO.File.Exists(filePath))
				{
					XmlSerializer serializer = new XmlSerializer(typeof(EntryPointLink));
					// FileMode.Open throws if the file disappears after the Exists check; the
					// catch below turns that into a null result.
					using (System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open))
					{
						XmlReader reader = XmlReader.Create(fs);
						result = (EntryPointLink)serializer.Deserialize(reader);
					}
				}
				else
				{
					MessageBox.Show(string.Format("Файл не найден: {0}", filePath), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
					// When the file is missing the user sees an error dialog and the caller gets
					// null.
					return null;
				}
			}
			catch (Exception)
			{
			}

			// A null here means the read or deserialization threw; unlike the missing-file case,
			// no message is shown.
			return result;
		}
	}
}
