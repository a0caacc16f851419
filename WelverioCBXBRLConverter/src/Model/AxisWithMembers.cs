using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Welverio.CB.XBRL_Converter.Model
{
  /// <summary>
  /// One axis paired with one member element.
  /// </summary>
  public class AxisWithMember
  {
    /// <summary>
    /// Пространство имен измерения оси на которое наследована ЭЛО элемента территории
    /// </summary>
    public string AxisNamespace { get; set; }
    /// <summary>
    /// название измерения оси на которое наследована ЭЛО элемента территории
    /// </summary>
    public string AxisName { get; set; }
    /// <summary>
    /// Пространство имен элемента по схеме
    /// </summary>
    public string ElementNamespace { get; set; }
    /// <summary>
    /// Уникальное название энумерации
    /// </summary>
    public string ElementName { get; set; }


    ///<summary>Пространство имен TypedDomainRef из определения измерения оси.</summary>
    public string TypedDomainRefNamespace { get; set; }

    ///<summary>Имя TypedDomainRef из определения измерения оси.</summary>
    public string TypedDomainRef { get; set; }

    /// <summary>
    /// Typed whenever TypedDomainRef is non-null. An empty string still counts as typed.
    /// </summary>
    public bool IsTyped
    {
      get { return TypedDomainRef != null; }
    }
  }

  /// <summary>
  /// Класс соответствует двум типам обобщенных корзин
  /// one (заполняется одним чекбоксом) и many (поиск TypedDomainRef по BEST MATCH, 
  /// по найденным элементам заполняется комбобокс)
  /// </summary>
  public class AxisWithMembers : INotifyPropertyChanged
  {
    private ObservableCollection<Member> _members;

    #region INotifyPropertyChanged Members
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Members must be assigned first, because Count() on a null collection throws.
    /// </summary>
    public bool IsEmpty
    {
      get { return Members.Count() == 0; }
    }

    #endregion
    /// <summary>
    /// Настройка извлекается из файла конфигурации, в зависимости от того, что указано в группах файла конфигурации
    /// </summary>
    public TaxonomyReader.HycDimension Axis { get; set; }
    /// <summary>
    /// Пользовательское "название" оси
    /// </summary>
    public string DisplayName { get; set; }

    public ObservableCollection<Member> Members
    {
      get { return _members; }

      set
      {
        // Detach from the old collection so its later changes no longer raise IsEmpty here.
        if (_members != null) _members.CollectionChanged -= _members_CollectionChanged;
        _members = value;
        if (_members != null) _members.CollectionChanged += _members_CollectionChanged;

        // Replacing the collection can change emptiness, so IsEmpty is raised along with Members.
        OnPropertyChanged(new PropertyChangedEventArgs("Members"));
        OnPropertyChanged(new PropertyChangedEventArgs("IsEmpty"));
      }
    }

    /// <summary>
    /// In-place adds, removes and clears can flip emptiness, so every change raises IsEmpty again.
    /// </summary>
    private void _members_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      OnPropertyChanged(new PropertyChangedEventArgs("IsEmpty"));
    }

    /// <summary>
    /// TypedDomainRef из определения измерения оси.
    /// </summary>
    public string TypedDomainRef { get; set; }

    /// <summary>
    /// Пространство имен TypedDomainRef из определения измерения оси.
    /// </summary>
    public string TypedDomainRefNmsp { get; set; }
    /// <summary>
    /// Пространство имен измерения оси, к которому привязана "корзинка" с значением
    /// TypedDomainRef HyperCube
    /// </summary>
    public string AxisNamespace { get; set; }
    /// <summary>
    /// Имя измерения оси, к которому привязана "корзинка"
    /// со значением TypedDomainRef HyperCube
    /// </summary>
    public string AxisName { get; set; }

    public void OnPropertyChanged(PropertyChangedEventArgs e)
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, e);
      }
    }
  }

  public class Member
  {
    /// <summary>
    /// Название EnumDesc из справочника "Система классификации"
    /// </summary>
    public string Name { get; set; }
  }
}
