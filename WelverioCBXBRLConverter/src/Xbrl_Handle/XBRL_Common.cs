/*
 * Ties one editable value to a fact in the XBRL instance held by the main view model's package. A
 * ValueClass gets its parent fact definitions and period names through AddParent, and the first
 * parent drives which context, unit and period apply. Writing Value resolves the context, finds or
 * creates the instance fact, and writes a normalized text form to it. An empty value also drops
 * any footnote arcs on the fact's locator. Reading Value refreshes the cache from the fact, and
 * IDataErrorInfo checks it against a regex pattern. FactWithPeriodName is the parent record, and
 * XbrlCommon walks a taxonomy tree item up to its root.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using CommonInfrastructure;
using Diwen.Xbrl;
using CommonServiceLocator;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.ViewModel;
using TaxonomyReader;

namespace Welverio.CB.XBRL_Converter.Xbrl_Handle
{
    /// <summary>
    /// Most members that touch the instance (CreateFact, GetPeriod, FindFact) depend on at least
    /// one parent having been added through AddParent.
    /// </summary>
    public class ValueClass : INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Last known raw value; the Value getter overwrites it from the instance fact whenever
        /// that fact exists.
        /// </summary>
        public object _value;
        /// <summary>
        /// Once this is non-null, FactFromInstance stops searching the instance and returns its
        /// cached fact.
        /// </summary>
        private Diwen.Xbrl.Context context;
        private FootNoteLink _footNoteLink;
        private MainViewModel _parentModel;
        private Fact _factFromInstance;
        private string _pattern;
        /// <summary>
        /// Parent facts paired with period names. Duplicates are allowed, and order matters because
        /// index 0 decides the fact definition and the period.
        /// </summary>
        private List<FactWithPeriodName> _parents = new List<FactWithPeriodName>();

        /// <summary>
        /// True when any parent was registered under exactly this period name; comparison is
        /// ordinal and case-sensitive.
        /// </summary>
        public bool IncludeInPeriod(string periodName)
        {
            return _parents.FirstOrDefault(f => f.PeriodName == periodName) != null;
        }

        /// <summary>
        /// Kept in step with Pattern by its setter; it stays true after the parameterless
        /// constructor because no pattern is set there.
        /// </summary>
        public bool _isPatternEmpty = true;

        public ValueClass()
        {
        }

        public ValueClass(XsdType elType, string pattern)
        {
            ElType = elType;
            Pattern = pattern;
        }

        public string Pattern
        {
            get { return _pattern; }
            set
            {
                _pattern = value;
                _isPatternEmpty = string.IsNullOrEmpty(_pattern);
            }
        }

        public string Key { get; set; }

        public Fact FactFromInstance
        {
            // Returns null when there is no Key. While Context is still unresolved, every read
            // repeats the instance search. A successful search sets Context, and from then on the
            // cached fact is returned without searching.
            get
            {
                if (Key == null)
                {
                    return null;
                }
                if (Context == null)
                {
                    _factFromInstance = FindFact();
                }
                return _factFromInstance;
            }
            set
            {
                // Assignments are ignored until a Key is set, which mirrors the getter.
                if (Key == null)
                {
                    return;
                }
                _factFromInstance = value;
            }
        }

        public Context Context
        {
            get { return context; }
            set { context = value; }
        }

        public object Value
        {
            // The instance fact takes precedence over the cached value, so edits made directly on
            // the fact show through here.
            get
            {
                if (FactFromInstance != null)
                {
                    _value = FactFromInstance.Value;
                }
                return _value;
            }
            set
            {
                // Comparison is by reference or by string form, so an unchanged edit causes no
                // instance write or notification. Null against null is equal, but null against ""
                // is treated as a change.
                if (_value == value || _value?.ToString() == value?.ToString())
                {
                    return;
                }

                // With no context yet, FindOrCreateFactFromInstance resolves the context and
                // reuses a matching fact. With a context but no fact, a new fact is created under
                // that context.
                if (Context == null)
                {
                    FactFromInstance = FindOrCreateFactFromInstance();
                }
                else if (FactFromInstance == null)
                {
                    FactFromInstance = CreateFact();
                }
                // _value must be assigned before SetValueToFact, because GetValueForSave reads the
                // field rather than the argument.
                _value = value;
                SetValueToFact();

                // Clearing a value also removes the footnote arcs that point at this fact's
                // locator.
                if (string.IsNullOrEmpty(value?.ToString()))
                {
                    DelLocator();
                }
                ParentModel.Package.ChangesInTreeWereMade = true;
                OnPropertyChanged(new PropertyChangedEventArgs("Value"));
                OnPropertyChanged(new PropertyChangedEventArgs("ToolTipText"));
                OnPropertyChanged(new PropertyChangedEventArgs("Error"));
            }
        }

        /// <summary>
        /// Only the cached field is reset. The instance fact is untouched, so a later read of Value
        /// reloads its text if the fact exists.
        /// </summary>
        public void ClearValue()
        {
            _value = null;
        }

        /// <summary>
        /// Removes every footnote arc whose locator label equals this fact's locator label, then
        /// raises tooltip notifications so the UI recomputes them.
        /// </summary>
        private void DelLocator()
        {
            if (Package != null && Package.FootNoteLink != null && LocObj != null)
            {
                // These assignments carry no value; both setters only raise change notifications,
                // and the getters recompute from the locator's footnotes.
                ToolTipText = "";
                IsVisibility_ToolTipText = Visibility.Visible;
                var ef = Package.FootNoteLink.FootNoteArcs.Where(f => f.Loc_label == LocObj.Label);
                if (ef.Count() > 0)
                {
                    // The ToList snapshot lets the arcs be removed from the underlying collection
                    // without changing it while the query is enumerated.
                    foreach (var footNoteArc in ef.ToList())
                    {
                        Package.FootNoteLink.FootNoteArcs.Remove(footNoteArc);
                    }
                    ToolTipText = "";
                    IsVisibility_ToolTipText = Visibility.Visible;
                    Package.ChangesInTreeWereMade = true;
                }
            }
        }

        private void SetValueToFact()
        {
            FactFromInstance.Value = GetValueForSave();
            if (ElType == XsdType.ElementType || ElType == XsdType.EnumerationItemType)
            {
                // For element-typed and enumeration values such as "prefix:name", the prefix
                // namespace is registered only when the prefix has at least two characters.
                int start = FactFromInstance.Value.IndexOf(":");
                if (start > 1)
                {
                    InstanceCreator.CheckIfNecessaryAddNamespace(ParentModel.Package.XBRLInstance,
                        FactFromInstance.Value.Substring(0, start), ParentModel.Builder);
                }
            }
        }

        private Fact FindOrCreateFactFromInstance()
        {
            return FindFact() ?? CreateFact();
        }

        /// <summary>
        /// Builds a new instance fact from the first parent under the current Context, so Context
        /// must already be resolved. Numeric types get decimals and a unit, and every other type
        /// gets neither.
        /// </summary>
        private Fact CreateFact()
        {
            string decimals = null;
            string precision = null;
            string unitName = "";
            if (ElType == XsdType.DoubleType ||
                ElType == XsdType.DecimalType ||
                ElType == XsdType.PercentType ||
                ElType == XsdType.SharesType ||
                ElType == XsdType.MonetaryType ||
                ElType == XsdType.PureType ||
                ElType == XsdType.MonetaryItemType || ElType == XsdType.DecimalItemType ||
                ElType == XsdType.SharesItemType || ElType == XsdType.IntegerItemType)
            {
                // Decimals are taken from the parent's format value as invariant text only for
                // this format type; precision is always passed as null.
                if (FirstParentFact.FormatType == FormatTypeEnum.Разрядность)
                {
                    decimals = Convert.ToString(FirstParentFact.FormatValue.Value, System.Globalization.CultureInfo.InvariantCulture);
                }
                unitName = FirstParentFact.Unit == null ? "" : FirstParentFact.Unit.Measure;
                // When the parent has no unit, a builder default is chosen by the parent's own
                // element type. It is stored back on the parent, so later facts from the same
                // parent reuse it.
                if (string.IsNullOrEmpty(unitName))
                {
                    Unit unit = null;
                    switch (FirstParentFact.ElType)
                    {
                        case XsdType.PureType:
                        case XsdType.PercentType:
                        case XsdType.DoubleType:
                        case XsdType.DecimalType:
                        case XsdType.DecimalItemType:
                            unit = ParentModel.Builder.PureUnit;
                            break;
                        case XsdType.MonetaryType:
                        case XsdType.MonetaryItemType:
                        case XsdType.IntegerItemType:
                            unit = ParentModel.Builder.DefaultUnit;
                            break;
                        case XsdType.SharesType:
                        case XsdType.SharesItemType:
                            unit = ParentModel.Builder.SharesUnit;
                            break;
                    }
                    FirstParentFact.Unit = unit;
                    unitName = unit.Measure;
                }
            }

            // The additional-period flag comes from the first parent, matching the choice of
            // FirstParentFact as the definition.
            return InstanceCreator.AddFact(ParentModel.Package.XBRLInstance, FirstParentFact, _parents[0].IsAdditional,
                "", Context, decimals, precision, ParentModel.Builder, unitName);
        }

        /// <summary>
        /// Returns null when there is no package or no parent. It sets Context as a side effect,
        /// including setting it to null when no context can be resolved.
        /// </summary>
        private Fact FindFact()
        {
            if (ParentModel?.Package == null || FirstParentFact == null)
            {
                return null;
            }
            Context = InstanceCreator.GetContext(this, ParentModel);
            if (Context == null)
            {
                return null;
            }
            var fact = FirstParentFact;
            var facts = ParentModel.Package.XBRLInstance.Facts;

            // The metric name is prefix plus local name joined by a colon, for example "ifrs" and
            // "Revenue" give "ifrs:Revenue".
            string searchString = fact.NamespacePrefix + ":" + fact.NameForInstance;
            var searchHashCode = searchString.GetHashCode();

            string contextId = Context.Id;


            // Hash codes filter cheaply first, and the ordinal name comparison then excludes
            // different names that share a hash. Context ids are matched ignoring case.
            return facts.Where(f => f.GetMetricNameHashCode() == searchHashCode).Where(f => f.Metric.Name.Equals(searchString, StringComparison.Ordinal))
                .FirstOrDefault(f => f.Context.Id.Equals(contextId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Converts the cached value to the text stored in the instance. It works from _value, not
        /// from the fact.
        /// </summary>
        public string GetValueForSave()
        {
            if (ElType == XsdType.DoubleType ||
                ElType == XsdType.MonetaryType ||
                ElType == XsdType.PercentType ||
                ElType == XsdType.PureType ||
                ElType == XsdType.SharesType ||
                ElType == XsdType.DecimalType ||
                ElType == XsdType.MonetaryItemType || ElType == XsdType.DecimalItemType ||
                ElType == XsdType.SharesItemType || ElType == XsdType.IntegerItemType)
            {
                // Numeric text only has commas swapped for dots, so "1234,56" becomes "1234.56"
                // and a null value becomes "".
                return _value?.ToString().Replace(",", ".") ?? "";
            }
            if (ElType == XsdType.DateTimeXsdType || ElType == XsdType.DateItemType)
            {
                if (_value == null || (_value.ToString() == ""))
                {
                    return "";
                }
                DateTime result;
                // Parsing uses the current culture. Output is date-only here and date plus time in
                // the next branch; an unparsable value is logged and saved as "".
                if (DateTime.TryParse(_value.ToString(), out result))
                {
                    return result.ToString("yyyy-MM-dd");
                }
                Logger.Log.Error($"Не удалось преобразовать дату {_value.ToString()}. Показатель {Key}.");
                return "";
            }
            if (ElType == XsdType.MomentTimeType || ElType == XsdType.DateTimeItemType)
            {
                if (_value == null || (_value.ToString() == ""))
                {
                    return "";
                }
                DateTime result;
                if (DateTime.TryParse(_value.ToString(), out result))
                {
                    return result.ToString("yyyy-MM-ddTHH:mm:ss");
                }
                Logger.Log.Error($"Не удалось преобразовать дату {_value.ToString()}. Показатель {Key}.");
                return "";
            }
            if (_value == null)
            {
                return string.Empty;
            }
            // Other types use invariant text, so a boolean true is saved as "True".
            return Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public XsdType ElType { set; get; }

        /// <summary>
        /// Collapses element types into integer codes by group. Percent gets its own code although
        /// it counts as numeric elsewhere, and types not listed, such as DateItemType, give 0.
        /// </summary>
        public int ElementType
        {
            get
            {
                if (ElType == XsdType.ElementType)
                {
                    return 1;
                }
                if (ElType == XsdType.DateTimeXsdType)
                {
                    return 2;
                }
                if (ElType == XsdType.BoolElementType)
                {
                    return 3;
                }
                if (ElType == XsdType.MonetaryType ||
                    ElType == XsdType.DoubleType ||
                    ElType == XsdType.DecimalType ||
                    ElType == XsdType.PureType ||
                    ElType == XsdType.SharesType ||
                    ElType == XsdType.MonetaryItemType || ElType == XsdType.DecimalItemType ||
                    ElType == XsdType.SharesItemType || ElType == XsdType.IntegerItemType)
                {
                    return 4;
                }
                if (ElType == XsdType.PercentType)
                {
                    return 5;
                }
                if (ElType == XsdType.MomentTimeType)
                {
                    return 6;
                }
                return 0;
            }
        }

        /// <summary>
        /// Appends without checking for an existing entry, so the same fact and period can be added
        /// twice.
        /// </summary>
        public void AddParent(FactValue fact, bool isAdditional, string periodName)
        {
            _parents.Add(new FactWithPeriodName(fact, periodName, isAdditional));
        }

        /// <summary>
        /// Removes only the first entry matching both the fact reference and the period name.
        /// </summary>
        public void RemoveParent(FactValue fact, string periodName)
        {
            var p = _parents.FirstOrDefault(f => f.Fact == fact && f.PeriodName == periodName);
            if (p != null)
            {
                _parents.Remove(p);
            }
        }

        /// <summary>
        /// Uses only the first parent, and First throws if there are none. An additional parent
        /// uses the current additional period whatever its name, an empty name uses the current
        /// period, and any other name is looked up in ContextPeriods.
        /// </summary>
        public DateTime[] GetPeriod()
        {
            var parent = _parents.First();
            ContextPeriod cp = null;
            if (!parent.IsAdditional && parent.PeriodName == "")
            {
                cp = Package.CurrentContextPeriod;
            }
            else if (parent.IsAdditional)
            {
                cp = Package.CurrentAdditionalContextPeriod;
            }
            else
            {
                cp = Package.ContextPeriods.FirstOrDefault(p => p.Name == parent.PeriodName);
            }
            if (cp != null)
            {
                // Instant facts yield one date and duration facts yield the start and end pair.
                // Null is returned when no period matched.
                if (parent.Fact.PeriodType == XsdPeriodType.instantType)
                {
                    if (!parent.Fact.IsForStartOfPeriod(Package))
                    {
                        return new[] { cp.EndDate };
                    }
                    else
                    {
                        // A start-of-period instant is dated one day before the period's start,
                        // which is the last day of the preceding period.
                        return new[] { cp.StartDate.AddDays(-1) };
                    }
                }
                else
                {
                    return new[] { cp.StartDate, cp.EndDate };
                }
            }
            return null;
        }

        /// <summary>
        /// Builds keys shaped like "Key__ddMMyyyy___ddMMyyyy", with two underscores before the
        /// start date and three before the end date. With only a start date the end part is
        /// omitted.
        /// </summary>
        public static string GetKey(string factKey, DateTime? startDate, DateTime? endDate)
        {
            if (startDate.HasValue && endDate.HasValue)
            {
                return
                    $"{factKey}__{startDate.Value.ToString("ddMMyyyy")}___{endDate.Value.ToString("ddMMyyyy")}";
            }
            if (startDate.HasValue)
            {
                return $"{factKey}__{startDate.Value.ToString("ddMMyyyy")}";
            }
            // A missing start date gives this literal even when an end date is supplied, so such
            // keys all collide.
            return "empty period";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Resolved lazily from the service locator and cached. If the cast to MainViewModel fails,
        /// null is returned and resolution is retried on the next access.
        /// </summary>
        public MainViewModel ParentModel
        {
            get
            {
                if (_parentModel != null)
                {
                    return _parentModel;
                }
                _parentModel = ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel;
                return _parentModel;
            }
        }

        public PackageModel Package => ParentModel?.Package;

        public bool HasParents => _parents.Count > 0;

        /// <summary>
        /// The definition behind this value is always taken from the first parent, and it is null
        /// while there are none.
        /// </summary>
        public FactValue FirstParentFact => _parents.Count == 0 ? null : _parents.First().Fact;

        /// <summary>
        /// Computed from ToolTipText, so the setter ignores its argument and only raises a change
        /// notification.
        /// </summary>
        public Visibility IsVisibility_ToolTipText
        {
            get { return string.IsNullOrEmpty(ToolTipText) ? Visibility.Collapsed : Visibility.Visible; }
            set { OnPropertyChanged(new PropertyChangedEventArgs("IsVisibility_ToolTipText")); }
        }

        public string ToolTipText
        {
            // Joins every footnote value of the fact's locator, each followed by a space and CRLF.
            // It is empty when there is no fact, locator or footnote list.
            get
            {
                string text = "";
                if (LocObj?.FootNotes != null)
                {
                    foreach (var footNote in LocObj.FootNotes)
                    {
                        text = text + footNote.Value + " \r\n";
                    }
                }
                return text;
            }
            // The assigned text is discarded; setting this only prompts bindings to re-read both
            // tooltip properties.
            set
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsVisibility_ToolTipText"));
                OnPropertyChanged(new PropertyChangedEventArgs("ToolTipText"));
            }
        }

        public Loc LocObj
        {
            get { return FactFromInstance?.Locator; }
            // Without an instance fact the assignment is dropped silently.
            set
            {
                if (FactFromInstance != null)
                {
                    FactFromInstance.Locator = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Locator"));
                }
            }
        }

        public string LocatorId
        {
            get { return FactFromInstance?.Locator?.Id; }
            // Writes the id to both the locator and the fact so the two stay equal, and does
            // nothing when either is missing.
            set
            {
                if (FactFromInstance?.Locator != null)
                {
                    FactFromInstance.Locator.Id = value;
                    FactFromInstance.Id = value;
                }
            }
        }

        public FootNoteLink FootNoteLink
        {
            get { return _footNoteLink; }
            set { _footNoteLink = value; }
        }

        public List<FactWithPeriodName> Parents
        {
            get { return _parents; }
            set { _parents = value; }
        }

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Whole-object error equals the Value column's error, so bindings see the same message at
        /// both levels.
        /// </summary>
        public string Error => this["Value"];

        /// <summary>
        /// Only the "Value" column is checked, and a missing pattern or an empty value counts as
        /// valid. Reading Value here can trigger the instance search in FactFromInstance.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                if (columnName == "Value")
                {
                    if (string.IsNullOrEmpty(Pattern) == false)
                    {
                        if (Value != null && string.IsNullOrEmpty(Value.ToString()) == false)
                        {
                            var valueStr = Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
                            // Regex.IsMatch matches anywhere in the text unless the pattern is
                            // anchored, so the pattern "\d{3}" accepts "a123b".
                            if (valueStr != null && !System.Text.RegularExpressions.Regex.IsMatch(valueStr, Pattern))
                            {
                                return "Значение не соответствует шаблону показателя - " + Pattern;
                            }
                        }
                    }
                }
                return null;
            }
        }
    }


    /// <summary>
    /// Факт вместе с именем периода
    /// </summary>
    public class FactWithPeriodName
    {
        public FactWithPeriodName(FactValue fact, string periodName, bool isAdditional)
        {
            Fact = fact;
            PeriodName = periodName;
            IsAdditional = isAdditional;
        }

        public FactValue Fact { get; set; }

        /// <summary>
        /// Имя периода. Имя контекста в файле.
        /// </summary>
        public string PeriodName { get; set; }

        /// <summary>
        /// Является ли параметр доп. периодом.  
        /// </summary>
        public bool IsAdditional { get; set; }
    }

    public static class XbrlCommon
    {
        /// <summary>
        /// Recurses up the Parent chain and returns the topmost item; an item with no parent is
        /// returned as is.
        /// </summary>
        public static TaxonomyReaderApp.TreeViewItem GetPrimaryItem(TaxonomyReaderApp.TreeViewItem item)
        {
            if (item.Parent != null)
            {
                return GetPrimaryItem(item.Parent);
            }
            return item;
        }
    }
}
