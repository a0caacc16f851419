using CommonInfrastructure;
using System;
using CommonServiceLocator;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using TaxonomyReader;
using Welverio.CB.XBRL_Converter.ViewModel;
using Welverio.CB.XBRL_Converter.Model;
using Diwen.Xbrl;
using System.Globalization;
using System.Windows;

namespace Welverio.CB.XBRL_Converter.Xbrl_Handle
{
	/// <summary>
	/// Класс для хранения данных в фактах. Нажатие на элемент в Taxonomy Tree ViewModel создает
	/// и добавляет закладку EditViewModel. В панели отображается коллекция свойств, считанных 
	/// из Taxonomy Tree View, их значения вводятся в DataGrid панели EditViewModel.
	/// 
	/// EditViewModel.PropertyCollection -------> FactValue
	/// FactValue.Value -------> Fact.StringValue
	/// </summary>
	public class FactValue : INotifyPropertyChanged
	{
		public bool IsCreate { get; set; }
		public FactValue()
		{
			// Both holders exist from the start because ElType and FactValueHasNonEmptyFields
			// dereference them without a null check.
			_value = new ValueClass();
			_additionalValue = new ValueClass();
			IsCreate = false;
		}


		public PackageModel Package
		{
			get
			{
				// Resolved through the service locator on every access. The result is null when
				// the registered main view model is not a MainViewModel, and AllValues then omits
				// the additional value.
				var mv = ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel;
				if (mv != null)
					return mv.Package;
				else return null;
			}
		}

		private ValueClass _value;
		/// <summary>
		/// ValueClass создается когда пользователь заполняет требуемые значения.
		/// </summary>
		public ValueClass Value
		{
			get { return _value; }
			set
			{
				_value = value;
				OnPropertyChanged(new PropertyChangedEventArgs("Value"));
			}
		}

		private ValueClass _additionalValue;
		/// <summary>
		/// AdditionalValue для хранения значения при необходимости.
		/// </summary>
		public ValueClass AdditionalValue
		{
			get { return _additionalValue; }
			set
			{
				_additionalValue = value;
				OnPropertyChanged(new PropertyChangedEventArgs("AdditionalValue"));
			}
		}

		/// <summary>
		/// Словарь со значениями для периодов.
		/// Не типизированные факты:
		/// key - Name
		/// value - ValueClass
		/// 
		/// Типизированные:
		/// key - Description
		/// value - ValueClass
		/// 
		/// </summary>
		public Dictionary<string, ValueClass> AllValues
		{
			// Builds a new dictionary on every read, so changes to the result never reach this
			// object. Keys are "value", then "additionalValue" only when the package needs the
			// additional period, then every PastValues key. A past key equal to either fixed key
			// makes Add throw ArgumentException.
			get
			{
				Dictionary<string, ValueClass> allValues = new Dictionary<string, ValueClass>();
				allValues.Add("value", Value);

				if (Package != null && Package.IsAdditionalPeriodNeeded)
				{
					allValues.Add("additionalValue", AdditionalValue);
				}
				foreach (var minVal in PastValues)
				{
					allValues.Add(minVal.Key, minVal.Value);
				}
				return allValues;
			}
		}

		private Dictionary<string, ValueClass> _pastValues = new Dictionary<string, ValueClass>();
		/// <summary>
		/// Словарь для хранения минимального значения, в качестве ColumnHeader используется дата.
		/// Используется, когда в документах есть таблицы.
		/// 
		/// key - Name
		/// value - ValueClass
		/// </summary>
		public Dictionary<string, ValueClass> PastValues
		{
			get { return _pastValues; }
			set
			{
				_pastValues = value;
				OnPropertyChanged(new PropertyChangedEventArgs("PastValues"));
			}
		}

		private TaxonomyReader.XsdType _type = XsdType.item;
		/// <summary>
		/// Переменная используется для создания контролов.
		/// Устанавливается в FactValue.ElType.
		/// Обрабатывается свойствами EditViewModel: 
		///		Value, EnumItems, CurrentEnum, GeoLocation.
		/// В следующих классах определяются элементы, корректные для обработки - 
		/// все свойства, кроме ColumnHeader и PropertyType, проверяют соответствие типа
		/// с Value.ElType.
		/// Свойство например:
		/// 
		/// public string IntymTextBoxValue
        /// {
        ///     get
        ///     {
        ///         ValueClass temp = Properties[0].Values["Value"];
        ///         if (temp.Value != null)
        ///         {
        ///             if (temp.ElType == XsdType.stringItemType)
        ///             {
        ///                 return (string)(Properties[0].Values["Value"].Value);
        ///             }
        ///             else return null;
        ///         }
        ///         return null;
        ///     }
        /// }
        ///
		/// Сравнение типов происходит в Selectors - они заполняются при инициализации Grid.
		/// 
		/// Некоторые типы обрабатываются вручную в PropertyValueGrid.cs XbrlDocumentLoadCompleted()
		/// и PropertyValueGrid.cs DataPropertiesGrid_CellEditEnded(event).
		/// </summary>
		public TaxonomyReader.XsdType ElType
		{
			/*
			 *  Если добавляется новый тип схемы:
			 *  - добавить в XsdType (TaxonomyReader)
			 *  - модифицировать FactValueManager: 2 switch, для вставки значения в конктекст, единицу измерения или формат, в зависимости от типа
			 *			и для обработки значения value (float? и DateTime? это разные типы, есть Double и Decimal)
			 *	- если новый тип является SimpleType (который содержит Enum), добавить соответствие в 
					private void XBRLGroupsHandler_XbrlDocumentLoadCompleted(XmlSchema schema), здесь же добавить обработку в SetElType()
			 *  - если новый тип новый хендлинг в PropertyValueGrid, для отображения контрола в Value
			 *  - обработку в EditViewModel, для AdditionalValue и AdditionalValueContext - должны отображаться при необходимости
			 * 
			 */
			get { return _type; }
			// _type must be assigned before FormatType is set, because the FormatType setter
			// checks ElType against TYPES_WITH_FORMAT_AND_CURRENCY. Value is created in the
			// constructor and is always dereferenced here.
			set
			{
				_type = value;
				Value.ElType = _type;
				if (AdditionalValue != null)
				{
					AdditionalValue.ElType = _type;
				}

				if (_type == XsdType.enumItemType)
				{
					// Enum types get a fresh empty dictionary through the field, so earlier items
					// are dropped without an EnumItems notification.
					_enumItems = new Dictionary<string, string>();
				}


				switch (_type)
				{
					case XsdType.item:
					case XsdType.enumItemType:
					case XsdType.xsdstringType:
					case XsdType.xbrliStringItemType:
						{
							FormatType = null;
							break;
						}
					case XsdType.xbrliSharesItemType:
					case XsdType.xbrliPerShareItemType:
					case XsdType.xbrliPureItemType:
					case XsdType.xbrliDecimalItemType:
					case XsdType.xbrliMonetaryItemType:
					case XsdType.xsdIntType:
					case XsdType.MonetaryItemType:
					case XsdType.DecimalItemType:
					case XsdType.SharesItemType:
					case XsdType.IntegerItemType:
						{
							FormatType = FormatTypeEnum.Разрядность;
							break;
						}
					default:
						{
							FormatType = null;
							break;
						}

				}
			}
		}

        /// <summary>
        /// Заполнен только для типов токсономии - для изменения пародень документа.
        /// В EditView должен быть null!
        /// </summary>
        private string _pattern;
		public string Pattern
		{
			get { return _pattern; }
			set
			{
				// Null or empty is stored but not pushed to the values. A non-empty pattern
				// reaches only the values present now, so past values added later do not get it.
				_pattern = value;
				if (!String.IsNullOrEmpty(value))
				{
					foreach (var valCl in AllValues.Values)
					{
						valCl.Pattern = value;
					}

				}
			}
		}

		/// <summary>
		/// Свойство заполняется при таксономии с enum - определяет группу значений Report Labels, которые используются в перечислении enum.
		/// </summary>
		public string EnumRole { get; set; }

        /// <summary>
        /// Данные заполняются при загрузке таксономии - тип в строковом представлении - для записи instance 
        /// </summary>
        public string ElType_str { get; set; }

        /// <summary>
        /// Дата отчетности фактов, находящихся в таблице на EditView, (значение с окна для выбора), свойство используется в 
        /// FactValueManager.cs InsertFactValue - вставка в контекст, когда отчетная дата не определена параметрами контекста.
        /// </summary>
        private DateTime? _reportDate;
		public DateTime? ReportDate
		{
			get { return _reportDate; }
			set
			{
				_reportDate = value;
				OnPropertyChanged(new PropertyChangedEventArgs("ReportDate"));
			}
		}

        /// <summary>
        /// Определяет тип context для факта - st/tpd
        /// </summary>
        public ContextElement ContextElement { get; set; }

        /// <summary>
        /// Определяет, размерный ли это факт
        /// </summary>
        public bool IsLineItem { get; set; }

        /// <summary>
        /// Определяет, типизированное ли это измерение
        /// </summary>
        public bool IsTyped { get; set; }

        private string _namespacePrefix;
		public string NamespacePrefix
		{
			get { return _namespacePrefix; }
			set
			{
				//встречаются в таксономиях со странными регистрами
				if (value != null)
				{
					// Null is ignored and the previous prefix stays. No change notification is
					// raised.
					_namespacePrefix = value.ToLower();
				}
			}
		}

        public string PreferredLabelRole { get; set; }

        public List<string> TypedNodeId { get; set; } = new List<string>();

        /// <summary>
        /// Определяет, будет ли данный факт использоваться в формировании инстанса. 
        /// </summary>
        public string NameForInstance { get; set; }


		private XsdPeriodType _periodType;
		public XsdPeriodType PeriodType
		{
			get { return _periodType; }
			set
			{
				_periodType = value;
				OnPropertyChanged(new PropertyChangedEventArgs("PeriodType"));
			}
		}

        public bool Nillable { get; set; }

        bool IsNeedNullUnitGet;

		private FormatTypeEnum? _formatType;
		/// <summary>
		/// Свойство определяет, в комбобоксе с форматом значение показывается как "Разрядность" (default value).
		/// </summary>
		public FormatTypeEnum? FormatType
		{
			// Reading has a side effect. For numeric types, once any value holds an instance fact,
			// the stored format is forced to Разрядность, overwriting whatever was set.
			get
			{
				if (FactValue.TYPES_WITH_FORMAT_AND_CURRENCY.Contains(ElType))
				{
					foreach (var valCl in AllValues.Values)
					{
						if (valCl?.FactFromInstance != null)
						{
							_formatType = FormatTypeEnum.Разрядность;
							break;
						}
					}
				}

				return _formatType;
			}
			set
			{
				if (value != null && _formatType != value)
				{
					string formatValue = null;
					if (FactValue.TYPES_WITH_FORMAT_AND_CURRENCY.Contains(ElType))
					{
						if (value == FormatTypeEnum.Разрядность)
						{
							formatValue = "0";
						}
                    }

					foreach (var valCl in AllValues.Values)
					{
						//формат числовой
						if (valCl?.FactFromInstance != null)
						{
							valCl.FactFromInstance.Decimals = formatValue;
						}
						else
						{
							// Values without an instance fact reset the stored decimals to 0.
							_formatValue = 0;
						}
					}

					// A previous format must exist before the package is flagged modified, so the
					// first assignment from the ElType setter does not mark the package changed.
					if (_formatType != null)
						Package.ChangesInTreeWereMade = true;
				}

				// The new type is stored even when unchanged or null, and is then copied to linked
				// items. The four notifications cover the properties that derive from it.
				_formatType = value;
				SetValueToTheSameFactValues("FormatType");

				OnPropertyChanged(new PropertyChangedEventArgs("FormatType"));
				OnPropertyChanged(new PropertyChangedEventArgs("FormatTypeInt"));
				OnPropertyChanged(new PropertyChangedEventArgs("IsFormatTypeSelected"));
				OnPropertyChanged(new PropertyChangedEventArgs("FormatValue"));
			}
		}

		/// <summary>
		/// Holds the same types as the numeric case of the ElType switch and the FormatValue
		/// check, so all three must change together.
		/// </summary>
		public static List<XsdType> TYPES_WITH_FORMAT_AND_CURRENCY = new List<XsdType> { XsdType.xsdIntType, XsdType.xbrliSharesItemType, XsdType.xbrliDecimalItemType, XsdType.xbrliPerShareItemType, XsdType.xbrliMonetaryItemType, XsdType.xbrliPureItemType,
			XsdType.MonetaryItemType, XsdType.DecimalItemType, XsdType.SharesItemType, XsdType.IntegerItemType };

		public int FormatTypeInt
		{
			get
			{
				// When no format is set, 1 is reported. Otherwise the enum's integer value is
				// used.
				if (!FormatType.HasValue)
					return 1;

				return (int)FormatType.Value;
			}
		}

		private long? _formatValue = 0;
		/// <summary>
		/// Для таких типов value главное свойство FormatValue, для остальных свойств это DataGridEditableTextBoxColumn в PropertyValueGrid.xaml.cs
		/// </summary>
		public long? FormatValue
		{
			get
			{
				if (FactValue.TYPES_WITH_FORMAT_AND_CURRENCY.Contains(ElType))
				{
					foreach (var valCl in AllValues.Values)
					{
						// The first value with an instance fact decides. Empty Decimals reads as
						// 0, and "-3" reads as -3. Any text that is not an integer reads as
						// the stored format value.
						if (valCl?.FactFromInstance != null)
							return (string.IsNullOrEmpty(valCl.FactFromInstance.Decimals)) ? 0 : long.TryParse(valCl.FactFromInstance.Decimals, NumberStyles.Integer, CultureInfo.InvariantCulture, out long decimalsValue) ? decimalsValue : _formatValue;
					}
				}

				return _formatValue;
			}
			set
			{
				_formatValue = value;


				string decimals = null;

				/*десятичные числа*/
				if (ElType == XsdType.xbrliDecimalItemType || ElType == XsdType.xbrliPerShareItemType || ElType == XsdType.xbrliPureItemType ||
						//целочисленные числа
						ElType == XsdType.xsdIntType || ElType == XsdType.xbrliSharesItemType || ElType == XsdType.xbrliMonetaryItemType || TYPES_WITH_FORMAT_AND_CURRENCY.Contains(ElType))
				{
					// For numeric types, null is stored as 0.
					if (_formatValue == null)
					{
						_formatValue = 0;
					}

					// Decimals is written as text only when some instance fact already has
					// Decimals. Otherwise every instance fact gets null, and non-numeric types
					// always get null. For example, 2 becomes "2".
					if (AllValues.Values.FirstOrDefault(p => p.FactFromInstance?.Decimals != null) != null)
						decimals = Convert.ToString(_formatValue, CultureInfo.InvariantCulture);
				}

				foreach (var valCl in AllValues.Values)
				{
					//формат числовой
					if (valCl?.FactFromInstance != null)
					{
						valCl.FactFromInstance.Decimals = decimals;
					}
				}

				SetValueToTheSameFactValues("FormatValue");
				Package.ChangesInTreeWereMade = true;
				OnPropertyChanged(new PropertyChangedEventArgs("FormatValue"));
			}
		}

		private void SetValueToTheSameFactValues(String valName)
		{
			foreach (var keyVal in AllValues)
			{
				SetValueToFactsOfValues(keyVal.Value, valName);
			}
		}
		/// <summary>
		/// Only values that are filled and shared by more than one parent are spread to the other
		/// parent items. The current item is skipped.
		/// </summary>
		private void SetValueToFactsOfValues(ValueClass val, String valName)
		{
			if (val.Value != null)
			{
				if (val.Parents.Count > 1)
				{
					foreach (var factWPName in val.Parents)
					{
						if (factWPName.Fact != this)
						{
							switch (valName) 
							{
								case "FormatValue":
									// Field values are passed, not getter results. The receiver
									// does not call SetValueToTheSameFactValues, so the copy does
									// not recurse or write to instance facts.
									factWPName.Fact.SetValueWithoutSettingToInstance(_formatValue, valName);
									break;
								case "FormatType":
									factWPName.Fact.SetValueWithoutSettingToInstance(_formatType, valName);
									break;
								case "Unit":
									factWPName.Fact.SetValueWithoutSettingToInstance(_unit, valName);
									break;
							}
						}
					}
				}
			}
        }

		/// <summary>
		/// Установка значения без записи в факты инстанса
		/// </summary>
		public void SetValueWithoutSettingToInstance(object val, String valName)
		{
			// The cast must match the name: long? for FormatValue, FormatTypeEnum? for FormatType,
			// Unit for Unit. Any other name only raises the event.
			switch (valName)
			{
				case "FormatValue":
					_formatValue = (long?)val;
					break;
				case "FormatType":
					_formatType = (FormatTypeEnum?)val;
					break;
				case "Unit":
					// Text types never take a unit, but the notification is still raised.
					if (ElType != XsdType.item && ElType != XsdType.enumItemType && ElType != XsdType.xsdstringType && ElType != XsdType.xbrliStringItemType)
					{
						_unit = (Unit)val;
					}
					break;
			}
			OnPropertyChanged(new PropertyChangedEventArgs(valName));
		}

		private Dictionary<string, string> _enumItems;
		/// <summary>
		/// Словарь: ключ - NamespacePrefix + localPart члена домена enum, значение: метка члена.
		/// Является свойством FactValue, заполняется по enum:domain и enum:linkrole элемента таксономии в TreeViewTaxonomyBuilder.SetFactAttributes.
		/// Загруженные значения используются для заполнения ComboBox, (PropertyValueGrid.xaml).
		/// </summary>
		public Dictionary<string, string> EnumItems
		{
			get
			{
				return _enumItems;
			}
			set
			{
				_enumItems = value;
				OnPropertyChanged(new PropertyChangedEventArgs("EnumItems"));

			}
		}


		public ObservableCollection<Unit> Units => Package?.Units;


		private Unit _unit;
		public Unit Unit
		{
			get
			{
				// An instance fact's unit wins even when it is null. _unit is returned only when
				// no value has an instance fact.
				foreach (var valCl in AllValues.Values) 
				{
					if (valCl?.FactFromInstance != null)
					{
						return valCl.FactFromInstance.Unit;
                    }
				}

				return _unit;
			}
			set
			{
				// Hidden units are ignored. Null clears the unit.
				if (value != null && !value.IsVisible)
					return;
				var mv = ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel;
				SetUnit(value);
				OnPropertyChanged(new PropertyChangedEventArgs("Unit"));
			}
        }

		public void OnPropertyChangedUnit()
        {
			OnPropertyChanged(new PropertyChangedEventArgs("Unit"));
		}

		public void SetUnit(Unit value)
		{
			// Modified is flagged only when both the old and new units are non-null and differ. A
			// first assignment or a clear does not flag it.
			if (value != null && _unit != null)
			{
                if (_unit != value)
                {
					if (Package != null)
						Package.ChangesInTreeWereMade = true;
                }
			}
			_unit = value;
			foreach (var valCl in AllValues.Values)
			{ 
				// Units are written only to numeric values that have an instance fact.
				if (valCl?.FactFromInstance != null && valCl.ElType != XsdType.item && valCl.ElType != XsdType.enumItemType && valCl.ElType != XsdType.xsdstringType && valCl.ElType != XsdType.xbrliStringItemType
					&& valCl.ElType != XsdType.StringItemType && valCl.ElType != XsdType.EnumerationItemType && valCl.ElType != XsdType.DateItemType && valCl.ElType != XsdType.DateTimeItemType && valCl.ElType != XsdType.BooleanItemType)
				{
					valCl.FactFromInstance.Unit = value;
				}
			}
			SetValueToTheSameFactValues("Unit");
        }

		/// <summary>
		/// Определяет, является ли факт точкой отсчета в последовательности из трех фактов.
		/// </summary>
		/// <param name="package"></param>
		/// <returns></returns>
		internal bool IsForStartOfPeriod(PackageModel package)
		{
			if (this.ReportDate != null)
			{
				// Exact DateTime equality, time included. A period starting on day 1 matches only
				// a report date of the day before. CurrentContextPeriod must be non-null.
				if (ReportDate == package.CurrentContextPeriod.StartDate.AddDays(-1))
				{
					return true;
				}
			}
			return false;
		}

		private string _keyPath;
		public string KeyPath
		{
			get
			{
				return _keyPath;
			}
			set
			{
				_keyPath = value;
			}
		}

		/// <summary>
		/// Поле для установки значений для фильтрации в инстанте
		/// ключ_со_значением_периода|.первого_основного_родителя|.второго.последнего_родителя
		/// </summary>
		public string KeyPathWithoutDate { get; set; }


		/// <summary>
		/// Определяет, заполнено ли какое либо поле FactValue. Используется при сохранении предметной части документа.
		/// </summary>
		/// <returns></returns>
		public bool FactValueHasNonEmptyFields()
		{
			bool hasValue = false;
			hasValue = this.Value.Value != null && !String.IsNullOrEmpty(this.Value.Value.ToString());

			bool hasAdditionalValue = false;
			// AdditionalValue is checked even when the package needs no additional period.
			// Whitespace counts as filled. Value and AdditionalValue must be non-null.
			hasAdditionalValue = this.AdditionalValue.Value != null && !String.IsNullOrEmpty(this.AdditionalValue.Value.ToString());

			bool hasPastValue = false;
			foreach (var keyValPair in this.PastValues)
			{
				if (keyValPair.Value.Value != null && !String.IsNullOrEmpty(keyValPair.Value.Value.ToString()))
				{
					hasPastValue = true;
				}
			}

            return hasValue || hasAdditionalValue || hasPastValue;
		}

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
		public void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			// Copying the handler is unnecessary on a single UI thread; the null check avoids
			// invoking with no subscribers.
			if (PropertyChanged != null)
				PropertyChanged(this, e);
		}
		#endregion
	}
}
