/*
 * Code-behind for the main window. It sets up the Telerik tree-list grid's keyboard, focus and
 * mouse-wheel handling, and it runs first-start setup. On load, a BackgroundWorker creates working
 * folders and default config files next to the executable, fills in the taxonomy update address
 * and offers to download taxonomies. Each dialog and command from that worker is marshalled back
 * to the UI thread. Two captured locals carry the outcome to the completion handler, which shows
 * any error and can shut the application down. Two idle-priority dispatcher timers defer work: one
 * removes a grid column, and the other repeatedly runs the view model's find-next search.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using CommonInfrastructure;
using CommonServiceLocator;
using Welverio.CB.XBRL_Converter.Config;
using Welverio.CB.XBRL_Converter.Helpers;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.Properties;
using Welverio.CB.XBRL_Converter.ViewModel;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Settings = Welverio.CB.XBRL_Converter.Properties.Settings;

namespace Welverio.CB.XBRL_Converter
{
    public partial class MainWindow
    {
        /// <summary>
        /// Ticks once a second between Start and Stop; each tick advances the grid search.
        /// </summary>
        private readonly DispatcherTimer _animationTimer;
        /// <summary>
        /// Has no Interval set, so it fires as soon as the dispatcher reaches ContextIdle and the
        /// column removal runs after pending layout and binding work.
        /// </summary>
        private readonly DispatcherTimer _remColTimer;
        public void RemoteColumnTreeView(int index)
        {
            // Removing the handler before adding it keeps exactly one subscription, however many
            // times this method is called.
            _remColTimer.Tick -= HandleRemColTick;
            _remColTimer.Tick += HandleRemColTick;
            // A second call before the tick overwrites the index, so only the last requested
            // column is removed.
            _indRemCol = index;
            _remColTimer.Start();
        }
        /// <summary>
        /// Index handed from RemoteColumnTreeView to the tick handler.
        /// </summary>
        private int _indRemCol;

        private void MouseWheeled(object sender, RoutedEventArgs e)
        {
            // This handler is registered for MouseWheelEvent only, so the cast always matches.
            var mouseArgs = (MouseWheelEventArgs)e;
            // Marking the event handled keeps the wheel from changing the combo box selection.
            e.Handled = true;
            if (sender is RadComboBox combobox)
                combobox.IsDropDownOpen = false;
            // A fresh args object is built so the grid receives the event with the combo box as
            // its Source, and the grid scrolls as if the wheel were over it.
            var eventArg = new MouseWheelEventArgs(mouseArgs.MouseDevice, mouseArgs.Timestamp, mouseArgs.Delta);
            eventArg.RoutedEvent = MouseWheelEvent;
            eventArg.Source = sender;
            radTreeListView.RaiseEvent(eventArg);
        }
        // method for catching event - from the timer
        private void HandleRemColTick(object sender, EventArgs e)
        {
            // Runs once per RemoteColumnTreeView call, because the timer is stopped right after
            // the removal.
            radTreeListView.Columns.RemoveAt(_indRemCol);
            _remColTimer.Stop();
        }
        public MainWindow()
        {
            InitializeComponent();
            // A class handler catches the wheel on every RadComboBox, including ones inside grid
            // cells, before their own handlers run.
            EventManager.RegisterClassHandler(typeof(RadComboBox), MouseWheelEvent, new RoutedEventHandler(MouseWheeled));
            Closing +=
              (s, e) =>
              {
                  Infrastructure.ViewModelLocator.Cleanup();
              };
            // One-second interval at ContextIdle, so search ticks wait until the UI has finished
            // rendering.
            _animationTimer = new DispatcherTimer(DispatcherPriority.ContextIdle, Dispatcher) { Interval = new TimeSpan(0, 0, 0, 1) };
            _remColTimer = new DispatcherTimer(DispatcherPriority.ContextIdle, Dispatcher);
        }
        public void Start()
        {
            // Start and Stop must be paired; each Start adds one handler and each Stop removes
            // one.
            _animationTimer.Tick += HandleAnimationTick;
            _animationTimer.Start();
        }
        public void Stop()
        {
            // Stopping before unsubscribing means no tick can arrive while the handler is
            // detached.
            _animationTimer.Stop();
            _animationTimer.Tick -= HandleAnimationTick;
        }
        private void HandleAnimationTick(object sender, EventArgs e)
        {
            (ServiceLocator.Current.GetInstance<IMainViewModel>() as MainViewModel).FindNextInGridCommandExecute();
        }

        /// <summary>
        /// Forces each column's TabStopMode binding to re-read its source, so tab-stop rules follow
        /// the new current cell.
        /// </summary>
        private void RadTreeListView_CurrentCellChanged(object sender, GridViewCurrentCellChangedEventArgs e)
        {
            foreach (var column in radTreeListView.Columns)
            {
                (column.ReadLocalValue(Telerik.Windows.Controls.GridViewColumn.TabStopModeProperty) as BindingExpression)?.UpdateTarget();
            }
        }

        private void ContentControl_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Makes the grid's current cell follow keyboard focus when focus lands inside a cell's
            // ContentControl.
            var cell = (e.Source as ContentControl)?.ParentOfType<GridViewCell>();
            if (cell != null)
            {
                cell.IsCurrent = true;
            }

            // Compares the type name, so only a plain ContentControl matches and derived types are
            // ignored.
            if (e.NewFocus != null && e.NewFocus.GetType().Name == "ContentControl")
            {
                var childControl = ((ContentControl)e.NewFocus).ChildrenOfType<Control>().FirstOrDefault();
                // Leaving a TextBox with Shift alone held is treated as Shift+Tab and steps back a
                // cell. Without Shift, focus is left where it is.
                if (e.OldFocus is TextBox)
                {
                    if (Keyboard.Modifiers == ModifierKeys.Shift)
                    {
                        RadGridViewCommands.MovePrevious.Execute(null);
                        e.Handled = true;
                    }
                }
                else
                    childControl?.Focus();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs eargs)
        {
            // Captured by the worker delegates so taxonomy commands run against the window's view
            // model.
            var model = (MainViewModel)DataContext;
            var bw = new BackgroundWorker
            {
                WorkerSupportsCancellation = true
            };

            // Outcome flag shared with RunWorkerCompleted; false there shuts the application down.
            var lOk = true;
            // Error text shared with RunWorkerCompleted; non-empty text is shown to the user
            // before any shutdown.
            string msg = "";

            // RunWorkerCompleted is raised on the UI thread, because the worker is started from
            // Loaded.
            bw.RunWorkerCompleted += delegate (object o, RunWorkerCompletedEventArgs e)
            {
                if (!string.IsNullOrEmpty(msg))
                {
                    MessageBox.Show(this,msg, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                if (!lOk)
                    Application.Current.Shutdown();
            };

            bw.DoWork += delegate (object o, DoWorkEventArgs e)
            {
                try
                {
                    // All working folders sit beside the entry assembly, not the current
                    // directory.
                    var dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                    var pth = Path.Combine(dir,"Config");
                    DirectoryOperations.CheckExistsDirectory(pth, true);
                    pth = Path.Combine(dir,"Logs");
                    if (!Directory.Exists(pth))
                        Directory.CreateDirectory(pth);
                    pth = Path.Combine(dir,"Temp");
                    if (!Directory.Exists(pth))
                        Directory.CreateDirectory(pth);
                    pth = Path.Combine(dir,"Taxonomies");
                    if (!Directory.Exists(pth))
                        Directory.CreateDirectory(pth);

                    try
                    {
                        // Default files are written from embedded resources only when missing, so
                        // user edits survive restarts.
                        pth = Path.Combine(dir, "Config", "CustomSettings.config");
                        FileOperations.CheckExistsCustomSettingsConfigurationFile(pth, true);
                        pth = Path.Combine(dir, "Config", "UnitsFullList.xml");
                        if (!File.Exists(pth))
                        {
                            XDocument.Parse(Properties.Resources.UnitsFullList).Save(pth);
                        }

                        pth = Path.Combine(dir,"Config","Taxonomies.config");
                        if (!File.Exists(pth))
                        {
                            XDocument.Parse(Properties.Resources.Taxonomies).Save(pth);
                            ConfigurationManager.RefreshSection("taxonomiesGroup / Taxonomies");
                        }
                        // Opens the executable's configuration so the section can be changed and
                        // saved back to disk.
                        var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                        var sect = (TaxonomyDescriptionSection) configuration.GetSection("taxonomiesGroup/Taxonomies");
                        if (string.IsNullOrEmpty(sect.Url) || sect.Url == "http://")
                        {
                            sect.Url = configuration.AppSettings.Settings["updateUrl"].Value;
                            sect.CurrentConfiguration.Save(ConfigurationSaveMode.Modified);
                            ConfigurationManager.RefreshSection(sect.SectionInformation.Name);
                        }

                        // With no taxonomy descriptions, the list is refreshed first; a refresh
                        // failure is only logged, and the user is still asked.
                        if (sect.TaxonomyDescriptions.Count == 0)
                        {
                            try
                            {
                                TaxonomyController.UpdateTaxonomies();
                                lOk = true;
                            }
                            catch (Exception ex)
                            {
                                Logger.Log.Error("Ошибка TaxonomyController.UpdateTaxonomies();", ex);
                            }

                            var mbr = MessageBoxResult.None;
                            // Dispatcher.Invoke blocks until the dialog closes, so mbr holds the
                            // answer on the next line.
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => mbr = MessageBox.Show(this,
                                "Нет ни одной загруженной таксономии.\r\nЗагрузить таксономию?", "Внимание!", MessageBoxButton.YesNo, MessageBoxImage.Warning)));
                            if (mbr == MessageBoxResult.Yes)
                            {
                                try
                                {
                                    // The command runs on the UI thread, while this worker thread
                                    // waits for it to finish.
                                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                                        new Action(() => model.TaxonomyDataCommand.Execute(null)));
                                }
                                catch (Exception ex)
                                {

                                    // A failed load ends startup: the message is shown and the
                                    // application shuts down.
                                    lOk = false;
                                    msg = "Ошибка загрузки таксономии.";
                                    Logger.Log.Error("Ошибка model.TaxonomyDataCommand.Execute(null);", ex);
                                }
                                
                            }
                        }
                        else
                        {
                            // With AutoUpdate off, existing descriptions are used as they are and
                            // nothing is refreshed.
                            if (sect.AutoUpdate)
                            {
                                try
                                {
                                    TaxonomyController.UpdateTaxonomies();
                                    var loadList = sect.TaxonomyDescriptions.OfType<TaxonomyDescription>().ToList();
                                    // Looks for the first description that is Actual, IsLoaded and
                                    // Complete. If there is none, or the list is empty, the user
                                    // is offered a download.
                                    var last = loadList.Find(v => v.Actual && v.IsLoaded && v.Complete);
                                    if ((loadList.Count == 0) || (last == null))
                                    {
                                        var mbr = MessageBoxResult.None;
                                        Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                                        new Action(() => mbr = MessageBox.Show(this,
                                        "Актуальная версия таксономии не загружена.\r\nЗагрузить таксономию?", "Внимание!", MessageBoxButton.YesNo, MessageBoxImage.Information)));

                                        if (mbr == MessageBoxResult.Yes)
                                        {
                                            try
                                            {
                                                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                                                    new Action(() => model.TaxonomyDataCommand.Execute(null)));
                                            }
                                            catch (Exception ex)
                                            {

                                                lOk = false;
                                                msg = "Ошибка загрузки таксономии.";
                                                Logger.Log.Error("Ошибка при model.TaxonomyDataCommand.Execute(null);", ex);
                                            }

                                        }
                                        else
                                            lOk = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Errors on this auto-update path only log a warning and show
                                    // it; lOk is untouched, so the application keeps running.
                                    Logger.Log.Error("Ошибка при  else if (sect.AutoUpdate);",ex);
                                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                                        new Action(() => MessageBox.Show(this,ex.Message, "Внимание!", MessageBoxButton.OK,
                                            MessageBoxImage.Warning)));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached when writing or reading the config files fails. Startup ends
                        // with a message and a shutdown.
                        Logger.Log.Error("Ошибка при  bw.DoWork += (o, e) =>; (Ошибка формата конфигурации таксономии)",ex);
                        lOk = false;
                        msg = "Ошибка формата конфигурации таксономии. " + ex.Message;
                        bw.CancelAsync();
                    }
                }
                catch (Exception ex)
                {
                    // Reached when a working folder cannot be checked or created, for example on a
                    // path without write access. The exception text is shown, then the application
                    // shuts down.
                    Logger.Log.Error("Ошибка при  bw.DoWork += (o, e) =>;",ex);
                    lOk = false;
                    msg = ex.Message;
                    bw.CancelAsync();
                }
            };
            // Loaded returns at once, and the window stays usable while setup runs.
            bw.RunWorkerAsync();
        }

        private void RadTreeListView_GotFocus(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is GridViewCell)
            {
                // When the cell itself takes focus, focus moves on to the first control inside it
                // so input reaches the editor.
                var childControl = ((ContentControl)e.OriginalSource).ChildrenOfType<Control>().FirstOrDefault();
                childControl?.Focus();
            }
        }

        private void RadTreeListView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Holds only when Shift is the sole modifier; Ctrl+Shift+Tab counts as no Shift here.
            var shift = Keyboard.Modifiers == ModifierKeys.Shift;
            if (e.Key == Key.Tab && !shift)
            {
                var cell = radTreeListView.CurrentCell;
                var tb = cell?.ChildrenOfType<TextBox>().FirstOrDefault();
                // LineCount is -1 before layout and 1 for one line, so only a box already showing
                // two or more lines is affected. For such a box, Tab is consumed here and the grid
                // moves to the next cell itself; single-line boxes keep default Tab handling.
                if (tb != null && tb.LineCount > 1)
                {
                    e.Handled = true;
                    RadGridViewCommands.MoveRight.Execute(null);
                }
            }
        }
    }
}
