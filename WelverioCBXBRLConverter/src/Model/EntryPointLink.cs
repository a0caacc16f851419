/*
 * Loads a list of taxonomy entry points from XML and answers the choices built on it in turn: NFO
 * types, report types for an NFO type, period types for both, then concrete reporting periods for
 * a year. Setting PathEntryPointUnion_xml runs Load, which deserializes the entries. It then
 * appends each unseen NFO, report and period code to the three classifier collections, named from
 * the entries' Rus fields. The queries join _entryPoints against those collections, so Load must
 * fill both first; of the methods reading _entryPoints, only GetNFOTypes checks for null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using GalaSoft.MvvmLight;

namespace Welverio.CB.XBRL_Converter.Model
{
	/// <summary>
	/// Таксономия
	/// </summary>
	[Serializable]
	public class EntryPointLink : ViewModelBase
	{
		/// <summary>
		/// Entry points from Load; this is null until a file has been loaded, and again after Load
		/// finds no file.
		/// </summary>
		private ObservableCollection<EntryPoint> _entryPoints;

		/// <summary>
		/// Типы НФО
		/// </summary>
		private ObservableCollection<NFOType> _nFOTypes;

		/// <summary>
		/// Типы оргетности
		/// </summary>
		private ObservableCollection<ReportType> _reportTypes;

		/// <summary>
		/// Типы периодов отчетности
		/// </summary>
		private ObservableCollection<ReportPeriodType> _reportPeriodTypes;

		private string _pathEntryPointUnion_xml;
		private string workFolder;
		/// <summary>
		/// The collections start empty so that Load can append the classifiers it derives.
		/// </summary>
		public EntryPointLink()
		{
			workFolder = Path.GetDirectoryName(Application.ExecutablePath);
			_nFOTypes = new ObservableCollection<NFOType>();
			_reportTypes = new ObservableCollection<ReportType>();
			_reportPeriodTypes = new ObservableCollection<ReportPeriodType>();
		}

		public void Load()
		{
			if (File.Exists(PathEntryPointUnion_xml))
			{
				XmlSerializer serializer = new XmlSerializer(typeof(ObservableCollection<EntryPoint>));
				using (FileStream fs = new FileStream(PathEntryPointUnion_xml, FileMode.Open))
				{
					XmlReader reader = XmlReader.Create(fs);
					_entryPoints = (ObservableCollection<EntryPoint>)serializer.Deserialize(reader);
				}

				//обходим накопленные точки входа и вычленяем типы НФО и типы отчетности в соответсвии с полями
				//"тип НФО (nfoType)","тип формы (reportType)","тип периода (reportPeriodType)"
				//которые считываются в соответствующие файлы
				foreach (EntryPoint el in _entryPoints)
				{
					// Load only appends and never clears, so loading another file keeps earlier
					// codes. For a repeated code the first entry's Rus name wins: two entries with
					// NFOType SSDMED give one NFOType named from the first.
					if(this.NFOTypes.FirstOrDefault(f => f.Id == el.NFOType) == null)
						this.NFOTypes.Add(new NFOType { Id = el.NFOType, Name = el.NFOTypeRus });

					if(this.ReportTypes.FirstOrDefault(f => f.Id == el.ReportType) == null)
						this.ReportTypes.Add(new ReportType { Id = el.ReportType, Name = el.ReportTypeRus });

					if (this.ReportPeriodTypes.FirstOrDefault(f => f.Id == el.ReportPeriodType) == null)
						this.ReportPeriodTypes.Add(new ReportPeriodType { Id = el.ReportPeriodType, Name = el.ReportPeriodTypeRus });
				}
			}
			else
			{
				// A missing file resets the entry points to null but leaves the derived
				// collections as they were.
				_entryPoints = null;
			}
		}

		/// <summary>
		/// Replaces all three collections with fixed lists of codes and names instead of deriving
		/// them from entry points.
		/// </summary>
		private void CreateClassif()
		{
			_nFOTypes = new ObservableCollection<NFOType>{
				new NFOType { Id = "SSDMED", Name = "Страховщики, занимающиеся медицинским страхованием" },
				new NFOType { Id = "SSDNOTMED", Name = "Страховщики, не занимающиеся медицинским страхованием " },
				new NFOType { Id = "SSDMI", Name = "Общества взаимного страхования" },
				new NFOType { Id = "NPFAO", Name = "НПФ АО" },
				new NFOType { Id = "NPFNKO", Name = "НПФ НКО" },
				new NFOType { Id = "PROCH", Name = "ПУРЦБ, АИФ…страховых брокеров" }
			};

			_reportTypes = new ObservableCollection<ReportType>{
				new ReportType { Id = "BFO", Name = "бухгалтерская" },
				new ReportType { Id = "NDZR", Name = "надзорная" }
			};

			_reportPeriodTypes = new ObservableCollection<ReportPeriodType>{
				new ReportPeriodType { Id = "m", Name = "Месяц" },
				new ReportPeriodType { Id = "q", Name = "Квартал" },
				new ReportPeriodType { Id = "h", Name = "Полугодие" },
				new ReportPeriodType { Id = "y", Name = "Год" },
				new ReportPeriodType { Id = "r", Name = "Произвольный период" },
				new ReportPeriodType { Id = "s", Name = "Отчетность на конец недели" }
			};
		}

		/// <summary>
		/// Метод для получения типов отчетности по определенному типу НФО
		/// </summary>
		/// <param name="nfoType">Выбранный тип НФО</param>
		/// <returns></returns>
		public IEnumerable<ReportType> GetReportType(NFOType nfoType)
		{
			//соединяем коллекцию точек входа и типов отчетности по типу отчетности и
			//выбираем типы отчетности из точек входа по определенному типу НФО
			IEnumerable<ReportType> reportTypes =
				from typesF in
					from f3 in _entryPoints where f3.NFOType == nfoType.Id select f3
				join f2 in this.ReportTypes on typesF.ReportType equals f2.Id
				select new ReportType { Id = f2.Id, Name = f2.Name };
			//выбираем только уникальные по типу отчетности
			List<ReportType> result = new List<ReportType>();
			// Keeps the first item per Id in join order: entries with report types BFO, BFO, NDZR
			// give BFO, then NDZR. Entries whose report type is absent from ReportTypes are
			// already dropped by the join.
			foreach (ReportType v in reportTypes)
			{
				if (result.Where(f => f.Id == v.Id).Count() == 0)
					result.Add(new ReportType { Id = v.Id, Name = v.Name });
			}

			return result;
		}

		/// <summary>
		/// Метод для получения типов перида отчетности по определенным типам НФО и отчетности
		/// </summary>
		/// <param name="nfoType">Выбранный тип НФО</param>
		/// <param name="reportType">Выбранный тип отчетности</param>
		/// <returns></returns>
		public IEnumerable<ReportPeriodType> GetReportPeriodType(NFOType nfoType, ReportType reportType)
		{
			//соединяем коллекцию точек входа и типов периода отчетности по типу периода отчетности и
			//выбираем типы периода отчетности из точек входа по определенному типу НФО и отчетности
			var r = (from f3 in _entryPoints where f3.NFOType == nfoType.Id && f3.ReportType == reportType.Id && System.IO.Path.GetFileName(f3.PathToXsd).IndexOf("ODS", StringComparison.InvariantCultureIgnoreCase) > 0 select f3).ToList();
			// If any matching entry's xsd file name contains ODS, in any case and not at its first
			// character, a single synthetic type with Id mods is returned. It has no EntryPoint of
			// its own and carries all such entries in OdsEntryPoints for GetReportPeriod to choose
			// from.
			if (r.Any())
				return new List<ReportPeriodType> () { new ReportPeriodType() { Name = "Отчетность на конец месяца", Id = "mods", EntryPoint = null, OdsEntryPoints = r} }.ToArray();

			// Otherwise there is one period type per matching entry, each bound to that entry,
			// with no removal of repeats. The query is deferred and reads _entryPoints when
			// enumerated.
			IEnumerable<ReportPeriodType> result =
				from typesF in
					from f3 in _entryPoints where f3.NFOType == nfoType.Id && f3.ReportType == reportType.Id select f3
				join f2 in this.ReportPeriodTypes on typesF.ReportPeriodType equals f2.Id
				select new ReportPeriodType
				{
					Name = f2.Name,
					Id = f2.Id,
					EntryPoint = typesF
				};
			return result;
		}

		/// <summary>
		/// Метод для получения периодов отчетности по типу периода отчетности и году
		/// </summary>
		/// <param name="_reportPeriodType">Выбранный тип периода отчетности</param>
		/// <param name="_year">Год периода отчетности</param>
		/// <returns></returns>
		public IEnumerable<ReportPeriod> GetReportPeriod(ReportPeriodType _reportPeriodType, int? _year)
		{
			// For a null year, _year.Value throws InvalidOperationException in every branch that
			// builds dates; an unknown Id returns an empty list.
			List<ReportPeriod> result = new List<ReportPeriod>();
			switch (_reportPeriodType.Id)
			{
				// Builds twelve periods, each with StartDate at the start of the year and EndDate
				// at the end of its month. Months 3, 6 and 9 use the q entry, with the package
				// starting two months earlier. Month 12 uses the y entry and covers the whole
				// year; the other months use the m entry. For month 6, the package starts on the
				// first of month 4.
				case "mods":
					{
						for (int month = 1; month <= 12; month++)
						{
							EntryPoint entryPoint = null;
							switch (month)
							{
								case 3:
								case 6:
								case 9:
									entryPoint = _reportPeriodType.OdsEntryPoints.FirstOrDefault(p => p.ReportPeriodType == "q");

									result.Add(new ReportPeriod()
									{
										EntryPoint = entryPoint,
										ReportPeriodType = _reportPeriodType,
										StartDatePackage = new DateTime(_year.Value, month - 2, 1),
										StartDate = new DateTime(_year.Value, 1, 1),
										EndDate = new DateTime(_year.Value, month, 1).AddMonths(1).AddDays(-1)
									});
									break;
								case 12:
									entryPoint = _reportPeriodType.OdsEntryPoints.FirstOrDefault(p => p.ReportPeriodType == "y");

									result.Add(new ReportPeriod()
									{
										EntryPoint = entryPoint,
										ReportPeriodType = _reportPeriodType,
										StartDatePackage = new DateTime(_year.Value, 1, 1),
										StartDate = new DateTime(_year.Value, 1, 1),
										EndDate = new DateTime(_year.Value, 12, 31)
									});
									break;
								default:
									entryPoint = _reportPeriodType.OdsEntryPoints.FirstOrDefault(p => p.ReportPeriodType == "m");

									result.Add(new ReportPeriod()
									{
										EntryPoint = entryPoint,
										ReportPeriodType = _reportPeriodType,
										StartDatePackage = new DateTime(_year.Value, month, 1),
										StartDate = new DateTime(_year.Value, 1, 1),
										EndDate = new DateTime(_year.Value, month, 1).AddMonths(1).AddDays(-1)
									});
									break;
							}

							// The check runs after the period is added, so a missing q, y or m
							// entry makes the whole call throw instead of returning a partial
							// list.
							if (entryPoint == null)
								throw new Exception(string.Format("Не найдена точка входа ОДС для месяца {0}", month));
						}
					}
					break;
				case "m":
					{
						// The loop stops below 12 and skips months 3, 6 and 9, giving eight
						// periods: months 1, 2, 4, 5, 7, 8, 10 and 11.
						for (int month = 1; month < 12; month++)
						{
							switch (month)
							{
								case 3:
								case 6:
								case 9:
									break;
								default:
									{
										result.Add(new ReportPeriod()
										{
											EntryPoint = _reportPeriodType.EntryPoint,
											ReportPeriodType = _reportPeriodType,
											StartDatePackage = new DateTime(_year.Value, month, 1),
											StartDate = new DateTime(_year.Value, 1, 1),
											EndDate = new DateTime(_year.Value, month, 1).AddMonths(1).AddDays(-1)
										});
									}
									break;
							}
						}
					}
					break;
				case "q":
					{
						// q takes the values 3, 6 and 9, giving three periods; each package starts
						// at month q-2 and ends on the last day of month q.
						for (int q = 3; q < 10; q = q + 3)
						{
							result.Add(new ReportPeriod()
							{
								EntryPoint = _reportPeriodType.EntryPoint,
								ReportPeriodType = _reportPeriodType,
								StartDatePackage = new DateTime(_year.Value, q - 2, 1),
								StartDate = new DateTime(_year.Value, 1, 1),
								EndDate = new DateTime(_year.Value, q, 1).AddMonths(1).AddDays(-1)
							});
						}
					}
					break;
				case "y":
					result.Add(new ReportPeriod()
					{
						EntryPoint = _reportPeriodType.EntryPoint,
						ReportPeriodType = _reportPeriodType,
						StartDatePackage = new DateTime(_year.Value, 1, 1),
						StartDate = new DateTime(_year.Value, 1, 1),
						EndDate = new DateTime(_year.Value, 12, 31)
					});
					break;
				case "r":
				case "s":
					// All three dates use today's month and day in the chosen year; on 29 February
					// with a non-leap year, the DateTime constructor throws.
					result.Add(new ReportPeriod()
					{
						EntryPoint = _reportPeriodType.EntryPoint,
						ReportPeriodType = _reportPeriodType,
						StartDate = new DateTime(_year.Value, DateTime.Today.Month, DateTime.Today.Day),
						StartDatePackage = new DateTime(_year.Value, DateTime.Today.Month, DateTime.Today.Day),
						EndDate = new DateTime(_year.Value, DateTime.Today.Month, DateTime.Today.Day),
					});
					break;
				case "w":
					// Only StartDate is assigned here; StartDatePackage and EndDate are left
					// unset.
					result.Add(new ReportPeriod()
					{
						EntryPoint = _reportPeriodType.EntryPoint,
						ReportPeriodType = _reportPeriodType,
						StartDate = new DateTime(_year.Value, DateTime.Today.Month, DateTime.Today.Day)
					});
					break;
				case "d":
					result.Add(new ReportPeriod()
					{
						EntryPoint = _reportPeriodType.EntryPoint,
						ReportPeriodType = _reportPeriodType,
						StartDate = new DateTime(_year.Value, DateTime.Today.Month, DateTime.Today.Day),
						StartDatePackage = new DateTime(_year.Value, DateTime.Today.Month, DateTime.Today.Day),
						EndDate = new DateTime(_year.Value, DateTime.Today.Month, DateTime.Today.Day),
					});
					break;
				default:
					break;
			}
			return result;
		}

		/// <summary>
		/// Метод получения типов НФО из таксономии
		/// </summary>
		/// <returns></returns>
		public List<NFOType> GetNFOTypes()
		{
			List<NFOType> result = new List<NFOType>();
			if (_entryPoints == null)
				return result;
			foreach (var v in _entryPoints)
			{
				if (result.Where(f => f.Id == v.NFOType).Count() == 0)
					result.Add(new NFOType { Id = v.NFOType, Name = this.NFOTypes.Where(f1 => f1.Id == v.NFOType).First().Name });
			}
			return result;
		}

		[XmlIgnore]
		public IEnumerable<NFOType> NFOTypes1
		{
			get
			{
				// The join yields one NFOTypes item per entry point with a matching code, so types
				// repeat, and Distinct removes the repeats. The setter ignores its value.
				IEnumerable<NFOType> e = _entryPoints
										.Join(
												NFOTypes, f1 => f1.NFOType, f2 => f2.Id,
												(f1, f2) => f2
												);
				return e.Distinct();
			}
			set { }
		}

		[XmlIgnore]
		public string PathEntryPointUnion_xml
		{
			get
			{
				return _pathEntryPointUnion_xml;
			}
			set
			{
				// Assigning a path loads it at once. The property is XmlIgnore, so deserializing
				// an EntryPointLink does not start a load.
				_pathEntryPointUnion_xml = value;
				Load();
			}
		}

		/// <summary>
		/// These setters swap the collection without a change notification, and Load then adds to
		/// whichever collection is current.
		/// </summary>
		public ObservableCollection<ReportType> ReportTypes
		{
			get
			{
				return _reportTypes;
			}
			set
			{
				_reportTypes = value;
			}
		}

		public ObservableCollection<ReportPeriodType> ReportPeriodTypes
		{
			get
			{
				return _reportPeriodTypes;
			}
			set
			{
				_reportPeriodTypes = value;
			}
		}

		public ObservableCollection<NFOType> NFOTypes
		{
			get
			{
				return _nFOTypes;
			}
			set
			{
				_nFOTypes = value;
			}
		}
	}
}
