using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommonServiceLocator;
using Welverio.CB.XBRL_Converter;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.ViewModel;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using TaxonomyReader;
using CommonInfrastructure;
using Welverio.CB.XBRL_Converter.Log;

namespace TaxonomyReaderApp
{
    /// <summary>
    /// Tree node for one taxonomy element, table, axis or member. Most fact-related properties read
    /// and write the shared FactValue in Fact, so replacing Fact swaps all of them at once.
    /// </summary>
    public class TreeViewItem : INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Разделитель осей с членами в свойстве TreeViewItem.AxisesWithMembersPath
        /// </summary>
        public static char DELIMITER_BETWEEN_AXISES_WITH_MEMBERS = Microsoft.VisualBasic.Strings.Chr(2);

        /// <summary>
        /// Разделитель оси и ее члена в свойстве TreeViewItem.AxisesWithMembersPath
        /// </summary>
        public static char DELIMITER_BETWEEN_AXIS_AND_MEMBER = Microsoft.VisualBasic.Strings.Chr(1);

        /// <summary>
        /// Разделитель пространства имен и наименования элемента в свойстве TreeViewItem.AxisesWithMembersPath
        /// </summary>
        public static char DELIMITER_BETWEEN_NMSP_AND_NAME = ':';

        /// <summary>
        /// Static, so ReLoadChildrenNode runs for only one node at a time across all tree items,
        /// not just per node.
        /// </summary>
        private static object lockObj = new object();

        private ChildrenCollection _children = new ChildrenCollection();

        /// <summary>
        /// Cache for AxisesWithMembersPath. It is filled lazily from the Parent chain on first
        /// access.
        /// </summary>
        private List<AxisWithMember> _axisesWithMembersPath = new List<AxisWithMember>();

        /// <summary>
        /// Признак элемента 'Абстрактный'
        /// </summary>
        private bool _isAbstract;

        /// <summary>
        /// Признак 'Развернуть элемент в дереве'
        /// </summary>
        private bool isExpanded;

        /// <summary>
        /// Computed once, on first read of AxisMemberId. Later changes to ReportDate, the
        /// namespace, the name or the path are not reflected in it.
        /// </summary>
        private string axisMemberId;

        /// <summary>
        /// Признак, что свойство axisMemberId уже заполнено
        /// </summary>
        private Boolean axisMemberIdFilled = false;

        /// <summary>
        /// Объект, который хранит свойства элемента - тип, дата, ед.изм., контекст, дата напечатания, период и т.д.
        /// </summary>
        private FactValue _fact = new FactValue();

        public TreeViewItem(string name)
        {
            Name = name;
        }

        public TreeViewItem(Member member)
        {
            Name = member.Name;
        }

        public TreeViewItem(string name, bool isAbstract)
        {
            Name = name;
            IsAbstract = isAbstract;
        }

        public TreeViewItem(string name, string href)
        {
            Name = name;
            Href = href;
        }

        public TreeViewItem(string name, string href, bool isAbstract)
        {
            Name = name;
            Href = href;
            IsAbstract = isAbstract;
        }

        public List<HycDimension> FilteredDimensions { get; set; }

        /// <summary>
        /// Доменные элементы, которые были выбраны пользователем как Явные Члены
        /// Это нужно для отбора, описанного в методе SelectExplicitMembersForFilteredTreeHavingHyperCubeWithOneExplicitDimensionOnly 
        /// класса ViewModel.SelectionTreeViewDialogViewModel, файл ViewModel/SelectionTreeViewDialogViewModel.cs
        /// </summary>
        public List<string> AxisesHrefsAlreadyBuilt { get; set; }

        public bool HasTypedDimension { get; set; }

        public string DimensionHref { get; set; }

        public Boolean ShouldCheckExclusionsWhileAddingDomains { get; set; }

        public List<HycElement> HycElements { get; set; }

        public ElementBO ElementInTaxonomy { get; set; }

        /// <summary>
        /// A table offers the filter button only when the presentation section gives it axes.
        /// </summary>
        public bool IsNodeForFilter
        {
            get
            {
                return this.IsTable && !this.IsNodeWithDefinitionWithNoAxises;
            }
        }

        public bool IsButtonVisible
        {
            get
            {
                return this.IsNodeForFilter || this.IsFirstLevelTreeElement;
            }
        }

        /// <summary>
        /// First-level nodes show "D" on their button; all others show "...".
        /// </summary>
        public string ButtonContent
        {
            get
            {
                if (this.IsFirstLevelTreeElement)
                {
                    return "D";
                }
                return "...";
            }
        }

        public double Order { get; set; }

        /// <summary>
        /// Признак, что элемент - это ТАБЛИЦА (независимо, вторая это или третья уровней)
        /// </summary>
        public bool IsTable { get; set; } = false;

        /// <summary>
        /// Признак, что элемент - это Таблица, описанная в секции определения, но в секции представления отображения для нее не введены оси
        /// (в этом случае считается, что по умолчанию отображаются значения по всем (разрешенным) осям и членам, описанным в определении для данной таблицы)
        /// </summary>
        public bool IsNodeWithDefinitionWithNoAxises { get; set; } = false;

        /// <summary>
        /// Признак, что элемент Дерева является элементом первого уровня (т.е. элементом верхнего иерархического уровня)
        /// </summary>
        public bool IsFirstLevelTreeElement { get; set; } = false;

        /// <summary>
        /// Признак, что элемент Дерева является элементом второго уровня (т.е. первым дочерним в элементе верхнего иерархического уровня)
        /// </summary>
        public bool IsSecondLevelTreeElement { get; set; } = false;

        /// <summary>
        /// Признак, что дерево построено по определению, связанному с презентацией (т.е. по порядку следования гипер-куба (следует отличать от случая, 
        /// когда дерево было построенно как "висящие" определения, которые упорядычнены по коду таблицы)
        /// </summary>
        public bool IsBuiltByDefinitionBoundToPresentation { get; set; }

        public bool IsNodeFilled { get; set; } = false;

        /// <summary>
        /// Свойство для хранения объектной модели таксономии данного элемента (использутеся при запуске дочерннего окна диалога выбора)
        /// </summary>
        public XsdBO MyTaxonomy { get; set; }

        /// <summary>
        /// Свойство для хранения объекта определения (использутеся при запуске дочерннего окна диалога выбора)
        /// </summary>
        public DefinitionLinkBO MyDefinition { get; set; }

        /// <summary>
        /// Свойство для хранения объекта гипер-куба
        /// </summary>
        public HyperCubeBO MyHyperCube { get; set; }

        /// <summary>
        /// Свойство для хранения объекта презентации (использутеся при запуске дочерннего окна диалога выбора)
        /// </summary>
        public PresentationBO MyPresentationBO { get; set; }

        /// <summary>
        /// Признак, что это временный элемент (используется для размещения в нем Текстового блока для понимания, 
        /// что строка развернута, а в ней нет данных из файла xbrl)
        /// </summary>
        public Boolean IsEmptyTemporaryItem { get; set; } = false;

        public PresentationLinkBO MyPresentationLinkBO { get; set; }

        /// <summary>
        /// Resolved through the service locator on every read. Returns null when the registered
        /// main view model is not a MainViewModel or has no package loaded.
        /// </summary>
        public PackageModel Package
        {
            get
            {
                MainViewModel _mainViewModel = ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel;
                if (_mainViewModel != null && _mainViewModel.Package != null)
                {
                    return _mainViewModel.Package;
                }
                return null;
            }
        }

        public FactValue Fact
        {
            get
            {
                return _fact;
            }
            set
            {
                _fact = value;
            }
        }

        public string Name { get; set; }

        /// <summary>
        /// Свойство, в которое записано наименование без привязки к пространству имен (обычно префиксом является имя, оканчивающееся на '_', для элементов 'us-gaap')
        /// ПРИМЕР: NameForInstance='NumberOrClassesOfInsurancePolicies' -> в документе это наименование указано как 'us-gaap:NumberOrClassesOfInsurancePolicies'
        /// </summary>
        public string NameForInstance
        {
            get
            {
                return Fact.NameForInstance;
            }
            set
            {
                Fact.NameForInstance = value;
            }
        }

        /// <summary>
        /// Свойство, в которое записано пространство имен данного элемента, с которым он отображается в файле инстанции (обычно префиксом является имя, 
        /// оканчивающееся на '_', для элементов 'us-gaap')
        /// ПРИМЕР: NamespacePrefix='us-gaap_' -> в документе префикс указан как 'us-gaap:'
        /// </summary>
        public string NamespacePrefix
        {
            get
            {
                return Fact.NamespacePrefix;
            }
            set
            {
                Fact.NamespacePrefix = value;
            }
        }

        public string Href { get; set; }


        /// <summary>
        /// Part of Href after the first '#', e.g. "a.xsd#Elem" gives "Elem". A null or empty Href
        /// is returned as is. When there is no '#' or it is the first character, the result is
        /// empty.
        /// </summary>
        public string HrefPart2
        {
            get
            {
                if (String.IsNullOrEmpty(Href))
                {
                    return Href;
                }
                else
                {
                    if (Href.IndexOf("#") > 0)
                    {
                        return Href.Substring(Href.IndexOf("#") + 1);
                    }
                    else { return String.Empty; }
                }
            }
        }

        public XsdType ElType
        {
            get
            {
                return Fact.ElType;
            }
            set
            {
                Fact.ElType = value;
            }
        }

        /// <summary>
        /// The getter returns the Fact.Value object itself, while the setter stores into its inner
        /// Value.
        /// </summary>
        public Object Value
        {
            get
            {
                return Fact.Value;
            }
            set
            {
                Fact.Value.Value = value;
                // Package is dereferenced without a null check, so setting a value needs a loaded
                // package. The flag marks the package as changed.
                Package.ChangesInTreeWereMade = true;
                OnPropertyChanged(new PropertyChangedEventArgs("Value"));
            }
        }

        /// <summary>
        /// Дата отчетного периода. Равно либо дате extendedLink, либо назначенной вручную.
        /// </summary>
        public DateTime? ReportDate
        {
            get
            {
                return Fact.ReportDate;
            }
            set
            {
                Fact.ReportDate = value;
            }
        }


        public ChildrenCollection Children
        {
            get { return _children; }
            set
            {
                _children = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Children"));
            }
        }

        /// <summary>
        /// Numeric code of the element type for the UI. Abstract elements always give 0, and so
        /// does any type not listed below.
        /// </summary>
        public int ElementType
        {
            get
            {
                int retvalue = 0;

                if (IsAbstract)
                {
                    return 0;
                }

                switch (ElType)
                {
                    case XsdType.M:
                    case XsdType.EnumerationItemType:
                        { retvalue = 1; break; }
                    case XsdType.Num:
                    case XsdType.DateItemType:
                        { retvalue = 2; break; }
                    case XsdType.D:
                    case XsdType.StringItemType:
                    case XsdType.BooleanItemType:
                        { retvalue = 3; break; }
                    case XsdType.MonetaryItemType:
                    case XsdType.DecimalItemType:
                    case XsdType.SharesItemType:
                    case XsdType.S:
                    case XsdType.Se:
                    case XsdType.Sn:
                    case XsdType.Sd:
                    case XsdType.Sx:
                        { retvalue = 4; break; }
                    case XsdType.St:
                    case XsdType.IntegerItemType:
                        { retvalue = 5; break; }
                    case XsdType.Bool:
                    case XsdType.DateTimeItemType:
                        { retvalue = 6; break; }
                }
                return retvalue;

            }
        }


        /// <summary>
        /// Свойство Parent используется при создании дерева, описывающего создержимое файла extendedLink
        /// Свойство используется для выяснения, является ли дочерний элемент аналтичностью у родителя (Parent), 
        /// или является его дочерним элементом, как, например, в отчете Баланса о финансовом состоянии CBI_ ALL_colNEW ("Notes and other explanatory information" -> 
        /// "Due from banks" -> "Contractual deposit")
        /// Это необходимо для исключения случая, что у таблицы в оси будет домен из дочерних элементов того члена, который указан в свойсве Xbrldt:Dimension
        /// гипер-куба. Такой случай не проверяется валидатором таксономии, а прйлагается в отчетность банков, а затем отклоняется Центробанком
        /// </summary>
        public TreeViewItem Parent { get; set; }

        public Boolean IsMember { get; set; }

        /// <summary>
        /// Свойство, помечающее элемент как Член по умолчанию
        /// Необходимо для реализации функционала, позволяющего исключить Член по умолчанию из плана счетов при формировании отчетности
        /// </summary>
        public Boolean IsDefaultMember { get; set; }

        /// <summary>
        /// Необходимо для реализации проверки, описанной в инструкции относительно отчета CBI_All_col (Страница 63, правила автоматической проверки для отчета), 
        /// суть в том, что у членов-родителей не может быть Фактов, т.е. такой член должен иметь Дочерние Члены
        /// </summary>
        public Boolean IsMemberParent { get; set; }

        /// <summary>
        /// Свойство, помечающее элемент как Типизированный Член 
        /// </summary>
        public Boolean IsMemberTyped { get; set; }


        public String AxisName { get; set; }

        public String AxisNamespace { get; set; }

        public Boolean IsLineItem
        {
            get
            {
                return Fact.IsLineItem;
            }
            set
            {
                Fact.IsLineItem = value;
            }
        }

        /// <summary>
        /// Признак that item is typed element (TypedValue == true from FactValue class object)
        /// </summary>
        public Boolean IsTyped
        {
            get
            {
                return Fact.IsTyped;
            }
            set
            {
                Fact.IsTyped = value;
            }
        }

        public ContextElement ContextElement
        {
            get
            {
                return Fact.ContextElement;
            }
            set
            {
                Fact.ContextElement = value;
            }
        }

        /// <summary>
        /// Making an element abstract clears its unit and report date. Setting it back to false
        /// does not restore them.
        /// </summary>
        public Boolean IsAbstract
        {
            get
            {
                return _isAbstract;
            }

            set
            {
                _isAbstract = value;
                if (_isAbstract)
                {
                    Fact.Unit = null;
                    ReportDate = null;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("IsAbstract"));
            }
        }

        public bool IsMonetary
        {
            get
            {
                if (_isAbstract)
                {
                    return false;
                }
                return Fact.ElType == XsdType.M;
            }
        }

        /// <summary>
        /// Свойство, определяющее элемент как Исключенный из формируемой отчетности (Т.е. прошедший фильтрацию)
        /// </summary>
        public Boolean IsExclusion { get; set; } = false;

        /// <summary>
        /// An attempt to expand a node that is neither filled nor a line item is refused.
        /// PropertyChanged is still raised so the bound expander switches back to collapsed.
        /// </summary>
        public Boolean IsExpanded
        {
            get
            {
                return isExpanded;
            }
            set
            {
                if (value && !this.IsNodeFilled && !this.IsLineItem)
                {
                    this.isExpanded = false;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsExpanded"));
                    return;
                }

                // PreviousStateIsExpanded is updated only on a real change, so repeated sets of
                // the same value keep the earlier state.
                if (value != isExpanded)
                {
                    this.PreviousStateIsExpanded = isExpanded;
                    isExpanded = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsExpanded"));
                }
            }
        }

        public Boolean PreviousStateIsExpanded { get; set; }

        /// <summary>
        /// Признак, что ячейка элемента таблицы Доступна для редактирования
        /// </summary>
        public Boolean IsEditable
        {
            get
            {
                return !IsAbstract;
            }
        }


        /// <summary>
        /// Признак, что элемент является элементом, выбранным в дочерней форме диалога выбора Члена из домена для Типизированной Оси
        /// В диалогового окно вывода древовидной структуры элементов фильтрация элементов не производится, поэтому введен такой признак, чтобы понимать, 
        /// что элемент, строки которого развернуты пользователем дальше, 
        /// является таким элементом, к котором будут добавлены члены, которые выберет пользователь в дочернем диалоговом окне
        /// </summary>
        public Boolean IsNodeForTypedMembers { get; set; }

        public bool IsFormatTypeSelected
        {
            get
            {
                if (!this.IsAbstract)
                {
                    return this.Fact.FormatType.HasValue;
                }
                return false;
            }
        }

        /// <summary>
        /// Hidden only when a format type is selected and Fact.Value.ElementType is 4 or 5. In
        /// every other case, including a null Fact.Value, it is visible.
        /// </summary>
        public bool IsFormatTypeSelectedVisible
        {
            get
            {
                if (this.IsFormatTypeSelected)
                {
                    return ((this.Fact?.Value?.ElementType == 4) || (this.Fact?.Value?.ElementType == 5)) ? false : true;
                }
                return true;
            }
        }

        public string TypedDomainRef { get; set; }

        public string TypedDomainRefNmsp { get; set; }

        public String PreferredLabelRole
        {
            get
            {
                return Fact.PreferredLabelRole;
            }
            set
            {
                Fact.PreferredLabelRole = value;
            }
        }

        public XsdPeriodType PeriodType
        {
            get
            {
                return Fact.PeriodType;
            }
            set
            {
                Fact.PeriodType = value;
            }
        }


        /// <summary>
        /// Порядковый номер члена в "разрезе" (имеетсвя ввиду свойство класса TreeViewItem.AxisMemberId) оси для данного элемента - в рамках одной "оси" 
        /// впервые введенный член отчета будет иметь порядковый номер '1', следующий новый член - '2' и т.д.
        /// </summary>
        public int NumberInTree { get; set; } = 0;

        #region For binding UI (XAML)

        /// <summary>
        /// Это свойство нужно для включения/выключения элемента пользовательского интерфейса, отвечающего за ввод даты Инстанта
        /// </summary>
        public bool IsNotAbstarctAndInstantEnabled
        {
            get
            {
                return (!IsAbstract) && (this.PeriodType == XsdPeriodType.Instant);
            }
        }

        /// <summary>
        /// Это свойство нужно для включения/выключения элемента пользовательского интерфейса, отвечающего за ввод даты начала и даты окончания Продолжительности
        /// </summary>
        public bool IsNotAbstarctAndDurationEnabled
        {
            get
            {
                return (!IsAbstract) && (this.PeriodType == XsdPeriodType.Duration);
            }
        }

        #endregion

        /// <summary>
        /// Key identifying the fact in the report: the sorted axis/member pairs, then prefix + "_"
        /// + name, and for Instant facts ":" plus the report date. For example, one pair with axis
        /// "a:X", member "b:M" and no typed domain gives "a:X" Chr(1) "b:M" Chr(1) ":" Chr(2),
        /// followed by the prefix, "_" and the name.
        /// </summary>
        public String AxisMemberId
        {
            get
            {

                if (!axisMemberIdFilled)
                {
                    String localParam_AxisMemberId = "";

                    // This is null only for abstract elements, which therefore get just prefix +
                    // "_" + name.
                    if (this.AxisesWithMembersPath != null)
                    {
                        System.Text.StringBuilder sb = new System.Text.StringBuilder();
                        // Sorting makes the key independent of the order in which ancestors were
                        // visited. Explicit pairs come before typed ones because false sorts
                        // first.
                        var axisesSorted = this._axisesWithMembersPath.OrderBy(r => r.IsTyped).ThenBy(r => r.AxisNamespace).ThenBy(r => r.AxisName).ThenBy(r => r.ElementNamespace).ThenBy(r => r.ElementName).ToList();
                        int count = axisesSorted.Count();
                        for (int i = 0; i < count; i++)
                        {
                            AxisWithMember axisAndMemberPair = axisesSorted[i];
                            sb.Append(axisAndMemberPair.AxisNamespace);
                            sb.Append(DELIMITER_BETWEEN_NMSP_AND_NAME);
                            sb.Append(axisAndMemberPair.AxisName);
                            sb.Append(DELIMITER_BETWEEN_AXIS_AND_MEMBER);
                            sb.Append(axisAndMemberPair.ElementNamespace);
                            sb.Append(DELIMITER_BETWEEN_NMSP_AND_NAME);
                            sb.Append(axisAndMemberPair.ElementName);
                            sb.Append(DELIMITER_BETWEEN_AXIS_AND_MEMBER);
                            sb.Append(axisAndMemberPair.TypedDomainRefNamespace);
                            sb.Append(DELIMITER_BETWEEN_NMSP_AND_NAME);
                            sb.Append(axisAndMemberPair.TypedDomainRef);
                            sb.Append(DELIMITER_BETWEEN_AXISES_WITH_MEMBERS);
                        }
                        sb.Append(this.NamespacePrefix);
                        sb.Append("_");
                        sb.Append(this.NameForInstance);
                        localParam_AxisMemberId = sb.ToString();
                    }
                    else
                    {
                        localParam_AxisMemberId = this.NamespacePrefix + "_" + this.NameForInstance;
                    }

                    /// Сохраняем это же свойство AxisMemberId без даты (на случай, когда у пользователя остались данные в форме фильтра, а он поменял правило 
                    /// добавления Столбцов впоследствии).
                    /// Также сохраняем это свойство без даты для того, чтобы была возможность приклеить к нему заново дату - если пользователь меняет дату в Ячейке
                    this.Fact.KeyPathWithoutDate = localParam_AxisMemberId;

                    // Only Instant facts carry the date, formatted as ddMMyyyy: two-digit day,
                    // two-digit month, four-digit year. Duration facts and facts without a date
                    // keep the key without it.
                    if (this.Fact.PeriodType == XsdPeriodType.Instant)
                    {
                        if (this.ReportDate.HasValue)
                        {
                            localParam_AxisMemberId = localParam_AxisMemberId + DELIMITER_BETWEEN_NMSP_AND_NAME + this.ReportDate.Value.ToString("ddMMyyyy");
                        }
                    }

                    /// Сохраняем это же свойство AxisMemberId c датой (на случай, когда у пользователя остались данные в форме фильтра, а он поменял правило 
                    /// добавления Столбцов впоследствии)
                    this.Fact.KeyPath = localParam_AxisMemberId;

                    this.axisMemberId = localParam_AxisMemberId;
                    this.axisMemberIdFilled = true;
                }

                return this.axisMemberId;
            }
        }

        /// <summary>
        /// Abstract elements return null. An empty result is rebuilt on every read, because only a
        /// non-empty list counts as cached.
        /// </summary>
        public List<AxisWithMember> AxisesWithMembersPath
        {
            get
            {

                if (IsAbstract)
                {
                    return null;
                }
                else
                {
                    if (_axisesWithMembersPath.Any())
                    {
                        return _axisesWithMembersPath;
                    }
                    else
                    {
                        _axisesWithMembersPath = new List<AxisWithMember>();
                        AddAxisWithMember(this);
                        return _axisesWithMembersPath;
                    }
                }
            }
        }

        /// <summary>
        /// Walks up through Parent while the parent is a member or a line item. Line items are
        /// passed through without being recorded, and default members are skipped. Only the first
        /// pair found per axis is kept, so the nearest ancestor wins. Every node reached must have
        /// a non-null Parent, so the chain has to end at a node that is neither a member nor a line
        /// item.
        /// </summary>
        private void AddAxisWithMember(TreeViewItem item)
        {
            if (item.Parent.IsMember || item.Parent.IsLineItem)
            {
                if (
                        (!item.Parent.IsLineItem)
                        &&
                        _axisesWithMembersPath.FirstOrDefault(i => i.AxisNamespace == item.Parent.AxisNamespace && i.AxisName == item.Parent.AxisName) == null
                        &&
                        (!item.Parent.IsDefaultMember)
                    )
                {
                    _axisesWithMembersPath.Add(new AxisWithMember()
                    {
                        AxisName = item.Parent.AxisName,
                        AxisNamespace = item.Parent.AxisNamespace,
                        ElementName = item.Parent.NameForInstance,
                        ElementNamespace = item.Parent.NamespacePrefix,
                        TypedDomainRef = item.Parent.TypedDomainRef,
                        TypedDomainRefNamespace = item.Parent.TypedDomainRefNmsp
                    });
                }
                AddAxisWithMember(item.Parent);
            }
        }

        /// <summary>
        /// Builds children on demand. Only first-level, second-level and member nodes are loaded,
        /// and a filled node is never rebuilt.
        /// </summary>
        public void ReLoadChildrenNode(TreeViewTaxonomyBuilder builder, System.Threading.CancellationToken token)
        {
            lock (lockObj)
            {

                if (IsNodeFilled) { return; }

                if (!(this.IsFirstLevelTreeElement || this.IsSecondLevelTreeElement || this.IsMember))
                {
                    return;
                }

                try
                {

                    // Member parents keep their existing children, and the builder adds to them.
                    if (!IsMemberParent)
                    {
                        Children.Clear();
                    }


                    if (IsFirstLevelTreeElement)
                    {
                        builder.FillPresentationNode(this, token);
                    }
                    else if (IsSecondLevelTreeElement || IsMember)
                    {
                        builder.CreateChildTree(MyTaxonomy, MyPresentationBO, this, MyDefinition, token);
                    }

                    // Set only after the builder returns, so a logged exception leaves the node
                    // unfilled and it is retried on the next expansion.
                    this.IsNodeFilled = true;

                }
                catch (Exception ex)
                {
                    Logger.Log.Error("ReLoadChildrenNode", ex);
                }
                finally
                {
                    // A cancelled load, even one that finished building, is replaced by the
                    // placeholder node. This keeps the expand arrow visible and lets the next
                    // expansion load again.
                    if (token.IsCancellationRequested)
                    {
                        Children.Clear();
                        Children.Add(TreeViewTaxonomyBuilder.CreateEmptyNodeForArrowToBeShown());
                        this.IsNodeFilled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Drops the loaded children but keeps a placeholder so the node can still be expanded.
        /// When there are no children, IsNodeFilled is left unchanged.
        /// </summary>
        public void UnLoadChildrenNode()
        {
            if (Children != null && Children.Count > 0)
            {
                this.Children.Clear();
                this.Children.Add(TreeViewTaxonomyBuilder.CreateEmptyNodeForArrowToBeShown());
                this.IsNodeFilled = false;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// IDataErrorInfo here never reports an error, for the object or for any column.
        /// </summary>
        public string Error
        {
            get { return ""; }
        }

        public string this[string columnName]
        {
            get { return ""; }
        }
    }
}
