/*
 * Describes one reporting context by start and end date, display name, XBRL file name and
 * visibility, raising change notifications that also mark the main view model's package as
 * changed. The main view model is looked up through the service locator when an instance is
 * created, and again on notification if it was still missing. ContextPeriods groups a current
 * period, an additional one and a collection of others.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Serialization;
using CommonInfrastructure;
using CommonServiceLocator;
using Welverio.CB.XBRL_Converter.ViewModel;

namespace Welverio.CB.XBRL_Converter.Model
{
  /// <summary>
  /// Класс Context на одну дату(мартЭкс: ContextMart)
  /// </summary>
  [Serializable]
  public class ContextPeriod : INotifyPropertyChanged
  {
    private int _index;
    private DateTime _startDate;
    private DateTime _endDate;
    private string _name;
    private string _xbrlFileName;
    private bool _isVisible = true;
    /// <summary>
    /// Excluded from XML so serialized periods carry only their own data; a registered
    /// IMainViewModel of another type leaves this null.
    /// </summary>
    [XmlIgnore]
    public MainViewModel ParentModel { get; set; }



    public ContextPeriod()
    {
      ParentModel = ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel;

    }

    /// <summary>
    /// Setting Index raises no notification and so does not mark the package as changed.
    /// </summary>
    public int Index
    {
      get
      {
        return _index;
      }
      set
      {
        _index = value;
      }
    }

    public DateTime EndDate
    {
      get { return _endDate; }
      set
      {
        _endDate = value;
        OnPropertyChanged(new PropertyChangedEventArgs("EndDate"));
      }
    }
    public DateTime StartDate
    {
      get
      { return _startDate; }
      set
      {
        _startDate = value;
        OnPropertyChanged(new PropertyChangedEventArgs("StartDate"));
      }
    }

    /// <summary>
    ///Отображаемый в DataGridComboBoxColumn контекст
    /// </summary>
    public string Name
    {
      get { return _name; }
      set
      {
        _name = value;
        OnPropertyChanged(new PropertyChangedEventArgs("Name"));
      }
    }

    public string XbrlFileName
    {
      get
      {
        return this._xbrlFileName;
      }

      set
      {
        this._xbrlFileName = value;
        this.OnPropertyChanged(new PropertyChangedEventArgs("XbrlFileName"));
      }
    }

    public bool IsVisible
    {
      get
      {
        return this._isVisible;
      }

      set
      {
        this._isVisible = value;
        this.OnPropertyChanged(new PropertyChangedEventArgs("IsVisible"));
      }
    }


    #region INotifyPropertyChanged Members

    public event PropertyChangedEventHandler PropertyChanged;

    #endregion

    /// <summary>
    /// The package is flagged only when someone has subscribed to PropertyChanged, so setting
    /// properties on an unbound instance, for example during deserialization, leaves the change
    /// flag untouched.
    /// </summary>
    public void OnPropertyChanged(PropertyChangedEventArgs e)
    {
      if (PropertyChanged != null)
      {
        if (ParentModel == null)
        {
          ParentModel = ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel;
        }

        if (ParentModel != null)
        {
          if (ParentModel.Package != null)
          {
            ParentModel.Package.ChangesInPackageWereMade = true;
          }
        }

        PropertyChanged(this, e);
      }
    }
  }

  /// <summary>
  /// Класс для набора дат отчета
  /// </summary>
  public class ContextPeriods
  {
    public ContextPeriod CurrentContextPeriod { get; set; }
    public ContextPeriod CurrentAdditionalContextPeriod { get; set; }
    public ObservableCollection<ContextPeriod> OtherContextPeriods { get; set; }

    /// <summary>
    /// Each of the two periods built here resolves the main view model in its own constructor.
    /// </summary>
    public ContextPeriods()
    {
      CurrentContextPeriod = new ContextPeriod();
      CurrentAdditionalContextPeriod = new ContextPeriod();
      OtherContextPeriods = new ObservableCollection<ContextPeriod>();
    }
  }
}
