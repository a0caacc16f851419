using CommonInfrastructure;
using Diwen.Xbrl;
using Extended.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Threading;
using TaxonomyReaderApp;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using EventTrigger = System.Windows.Interactivity.EventTrigger;
using TreeViewItem = TaxonomyReaderApp.TreeViewItem;

namespace Welverio.CB.XBRL_Converter.ViewModel
{
	/// <summary>
	/// Модель представления для главной (первой) формы (MainWindow).
	/// </summary>
	public sealed partial class MainViewModel : ViewModelBase, IMainViewModel
	{
		#region Properties

		/// <summary>
		/// MainWindow
		/// </summary>
		public MainWindow MainWindow
		{
			get { return _mainWindow; }
			set { _mainWindow = value; }
		}

		/// <summary>
		/// Свойство - журнал загрузки CSV
		/// </summary>
		public ObservableCollection<LogLoadCsv> LstLogLoadCsv
		{
			get { return _lstLogLoadCsv ?? (_lstLogLoadCsv = new ObservableCollection<LogLoadCsv>()); }
			set
			{
				_lstLogLoadCsv = value;
				RaisePropertyChanged("LstLogLoadCsv");
			}
		}

		/// <summary>
		/// Свойство - список значений, загружаемых из CSV
		/// </summary>
		public ObservableCollection<CsvValuesSource> LstValueCsv
		{
			get { return _lstValueCsv ?? (_lstValueCsv = new ObservableCollection<CsvValuesSource>()); }
			set
			{
				_lstValueCsv = value;
				RaisePropertyChanged("LstValueCsv");
			}
		}

		/// <summary>
		/// Свойство - закреплён ли журнал загрузки csv
		/// </summary>
		public bool IsPinnedLog
		{
			get { return _isPinnedLog; }
			set
			{
				_isPinnedLog = value;
				RaisePropertyChanged("IsPinnedLog");
			}
		}

		/// <summary>
		/// Свойство - выделен ли журнал уже загруженных файлов
		/// </summary>
		public bool IsSelectedLog
		{
			get { return _isSelectedLog; }
			set
			{
				_isSelectedLog = value;
				RaisePropertyChanged("IsSelectedLog");
			}
		}

		/// <summary>
		/// Свойство - дерево отчётов, в котором выполняется поиск
		/// </summary>
		public RadTreeListView RadTreeListView
		{
			get { return _radTreeListView; }
			set { _radTreeListView = value; }
		}

		/// <summary>
		/// Свойство - идёт ли раскрытие ветки во время асинхронного поиска
		/// </summary>
		public bool IsBranchOpeningWhileSearchAsync
		{
			get { return isBranchOpeningWhileSearchAsync; }
			set { isBranchOpeningWhileSearchAsync = value; }
		}

		#endregion



		#region Commands

		/// <summary>
		/// Команда обработки загрузки окна
		/// </summary>
		public ICommand Loaded_Window
		{
			get
			{
				return _loaded_Window ??
				       (_loaded_Window = new RelayCommand<RoutedEventArgs>(Loaded_WindowExecute));
			}
		}

		/// <summary>
		/// Команда обработки прокрутки колесом мыши
		/// </summary>
		public ICommand MouseWheel
		{
			get
			{
				return _mouseWheel ??
				       (_mouseWheel = new RelayCommand<MouseWheelEventArgs>(MouseWheelExecute));
			}
		}

		/// <summary>
		/// Команда обработки нажатия клавиши в гриде
		/// </summary>
		public ICommand GridKeyDown
		{
			get
			{
				return _gridKeyDown ??
				       (_gridKeyDown = new RelayCommand<KeyEventArgs>(GridKeyDownExecute));
			}
		}

		/// <summary>
		/// Команда обработки потери фокуса полем ввода в дереве
		/// </summary>
		public ICommand TextBoxInTree_LostFocus
		{
			get
			{
				return _textBoxInTree_LostFocus ??
				       (_textBoxInTree_LostFocus = new RelayCommand<RoutedEventArgs>(TextBoxInTree_LostFocus_Execute));
			}
		}

		/// <summary>
		/// Команда обработки потери фокуса клавиатуры полем ввода в дереве
		/// </summary>
		public ICommand TextBoxInTree_PreviewLostKeyboardFocus
		{
			get
			{
				return _textBoxInTree_PreviewLostKeyboardFocus ??
				       (_textBoxInTree_PreviewLostKeyboardFocus =
					       new RelayCommand<RoutedEventArgs>(TextBoxInTree_PreviewLostKeyboardFocus_Execute));
			}
		}

		/// <summary>
		/// Команда удаления файла из пакета
		/// </summary>
		public ICommand DeleteFileToPackageCommand
		{
			get
			{
				return _deleteFileToPackageCommand ??
				       (_deleteFileToPackageCommand = new RelayCommand<object>(DeleteFileToPackageCommandExecute));
			}
		}

		/// <summary>
		/// Команда редактирования файла пакета
		/// </summary>
		public ICommand EditFileToPackageCommand
		{
			get
			{
				return _editFileToPackageCommand ??
				       (_editFileToPackageCommand = new RelayCommand<object>(EditFileToPackageCommandExecute));
			}
		}

		/// <summary>
		/// Команда удаления периода из пакета
		/// </summary>
		public ICommand DeletePeriodToPackageCommand
		{
			get
			{
				return _deletePeriodToPackageCommand ??
				       (_deletePeriodToPackageCommand = new RelayCommand<object>(DeletePeriodToPackageCommandExecute));
			}
		}

		/// <summary>
		/// Команда редактирования периода пакета
		/// </summary>
		public ICommand EditPeriodToPackageCommand
		{
			get
			{
				return _editPeriodToPackageCommand ??
				       (_editPeriodToPackageCommand = new RelayCommand<object>(EditPeriodToPackageCommandExecute));
			}
		}

		/// <summary>
		/// Команда добавления файла в пакет
		/// </summary>
		public ICommand AddFileToPackageCommand
		{
			get
			{
				return _addFileToPackageCommand ??
				       (_addFileToPackageCommand =
					       new RelayCommand(AddFileToPackageCommandExecute, () => Package != null));
			}
		}

		/// <summary>
		/// Команда добавления периода в пакет
		/// </summary>
		public ICommand AddPeriodToPackageCommand
		{
			get
			{
				return _addPeriodToPackageCommand ??
				       (_addPeriodToPackageCommand =
					       new RelayCommand<object>(AddPeriodToPackageCommandExecute, (f) => Package != null));
			}
		}


		/// <summary>
		/// Команда формирования пакетов
		/// </summary>
		public ICommand CreatePackageCommand
		{
			get
			{
				return _createPackageCommand ?? (_createPackageCommand =
					       new RelayCommand<object>(NewPackageCommandExecute, (f) => IsAnyTaxonomyLoaded()));
			}
		}

		/// <summary>
		/// Команда редактирования пакета
		/// </summary>
		public ICommand EditPackageCommand
		{
			get
			{
				return _editPackageCommand ??
				       (_editPackageCommand = new RelayCommand<object>(EditPackageCommandExecute, (f) => Package != null));
			}
		}

		/// <summary>
		/// Команда обновления таксономий
		/// </summary>
		public ICommand TaxonomyDataCommand
		{
			get
			{
				return _taxonomyDataCommand ??
				       (_taxonomyDataCommand = new RelayCommand(UpdateTaxonomiesCommandExecute));
			}
		}

		/// <summary>
		/// Команда обновления списка единиц
		/// </summary>
		public ICommand UnitsDataCommand
		{
			get
			{
				return _unitsDataCommand ??
				       (_unitsDataCommand =
					       new RelayCommand(UpdateListUnitsCommandExecute, () => Package != null));
			}
		}

		/// <summary>
		/// Команда открытия пакетов
		/// </summary>
		public ICommand OpenPackageCommand
		{
			get
			{
				return _openPackageCommand ?? (_openPackageCommand = new RelayCommand<object>(OpenPackageCommandExecute,
					       (f) => IsAnyTaxonomyLoaded()));
			}
		}

		/// <summary>
		/// Команда закрытия пакетов
		/// </summary>
		public ICommand ClosePackageCommand
		{
			get
			{
				return _closePackageCommand ?? (_closePackageCommand = new RelayCommand<bool>(ClosePackageCommandExecute,
					       (f) => Package != null));
			}
		}

		/// <summary>
		/// Команда сохранения пакета
		/// </summary>
		public ICommand SavePackageCommand
		{
			get
			{
				return _savePackageCommand ?? (_savePackageCommand = new RelayCommand(SavePackageCommandExecute,
					       () => Package != null && (Package.ChangesInTreeWereMade || Package.ChangesInPackageWereMade)));
			}
		}

		/// <summary>
		/// Команда выставления фильтра из фактов
		/// </summary>
		public ICommand SetFilterFromFactDataCommand
		{
			get
			{
				return _setFilterFromFactDataCommand ??
				       (_setFilterFromFactDataCommand =
					       new RelayCommand(SetFilterFromFactDataAsync, () => Package != null));
			}
		}

		/// <summary>
		/// Команда редактирования открытых измерений
		/// </summary>
		public ICommand EditOpenedDimensionsCommand
		{
			get
			{
				return _editOpenedDimensionsCommand ??
				       (_editOpenedDimensionsCommand =
					       new RelayCommand(EditOpenedDimensionsCommandExecute, () => Package != null));
			}
		}

		/// <summary>
		/// Команда загрузки данных отчёта
		/// </summary>
		public ICommand LoadReportDataCommand
		{
			get
			{
				return _loadReportDataCommand ?? (_loadReportDataCommand =
					       new RelayCommand<object>(LoadReportDataCommandExecute, (f1) => Package != null));
			}
		}

		/// <summary>
		/// Команда выхода из программы
		/// </summary>
		public ICommand ExitCommand
		{
			get
			{
				return _exitCommand ??
				       (_exitCommand =
					       new RelayCommand(ExitCommandExecute));
			}
		}

		/// <summary>
		/// Команда открытия диалоговых окон для списков фильтрации
		/// </summary>
		public ICommand OpenFilterTreeListCommand
		{
			get
			{
				return _openFilterTreeListCommand ?? (_openFilterTreeListCommand = new RelayCommand<object>(
					       OpenFilterTreeListCommandExecute));
			}
		}

		/// <summary>
		/// Команда обновления точности отчёта
		/// </summary>
		public ICommand SetDecimalsForReportCommand
		{
			get
			{
				return _setDecimalsForReportCommand ??
				       (_setDecimalsForReportCommand =
					       new RelayCommand(SetDecimalsForReportCommandExecute, () => Package != null));
			}
		}

		private void SetDecimalsForReportCommandExecute()
		{
			SetDecimals(null, true);
		}

		/// <summary>
		/// Команда экспорта таксономии в Excel
		/// </summary>
		public ICommand TreeTaxonomyExportToExcelCommand
		{
			get
			{
				return _treeTaxonomyExportToExcelCommand ??
				       (_treeTaxonomyExportToExcelCommand = new RelayCommand(ExportToExcelExecute,
					       () => Package != null));
			}
		}

		/// <summary>
		/// Команда открытия настроек
		/// </summary>
		public ICommand SetSettingsCommand
		{
			get
			{
				return _setSettingsCommand ??
				       (_setSettingsCommand = new RelayCommand(SetSettingsCommandExecute));
			}
		}

		/// <summary>
		/// Видимость кнопки добавления текстовой сноски
		/// </summary>
		public Visibility AddFootNoteVisibility
		{
			get { return _addFootNoteVisibility; }
			set
			{
				_addFootNoteVisibility = value;
				RaisePropertyChanged(() => AddFootNoteVisibility);
			}
		}

		/// <summary>
		/// Текст текущей выбранной сноски
		/// </summary>
		public string AddFootNote_Text
		{
			get { return _addFootNote_Text; }
			set
			{
				_addFootNote_Text = value;
				RaisePropertyChanged(() => AddFootNote_Text);
			}
		}

		/// <summary>
		/// Текст поиска
		/// </summary>
		public string TextFindInTree
		{
			get { return _textFindInTree; }
			set
			{
				_textFindInTree = value;
				RaisePropertyChanged(() => TextFindInTree);
			}
		}

		/// <summary>
		/// Свойство для отображения информациия о поиске
		/// </summary>
		public string TextMsgInfo_ForFind
		{
			get { return _textMsgInfo_ForFind; }
			set
			{
				_textMsgInfo_ForFind = value;
				RaisePropertyChanged(() => TextMsgInfo_ForFind);
				RaisePropertyChanged(() => VisibilityMsgInfo_ForFind);
			}
		}

		/// <summary>
		/// Свойство для отображения информациия о поиске
		/// </summary>
		public Visibility VisibilityMsgInfo_ForFind
		{
			get { return string.IsNullOrEmpty(TextMsgInfo_ForFind) ? Visibility.Collapsed : Visibility.Visible; }
			set { RaisePropertyChanged(() => VisibilityMsgInfo_ForFind); }
		}

		/// <summary>
		/// Значение слайдера скрола
		/// </summary>
		public int Value_ScrollBar
		{
			get { return _valueScrollBar; }
			set
			{
				_valueScrollBar = value;

				// NeedScroll gates the write-back to the grid: callers that copy the grid's own
				// offset into this property clear it first, so the setter does not scroll the grid
				// to where it already is and start a loop with the scroll-changed handler.
				if (NeedScroll)
					_radTreeListView.ChildrenOfType<GridViewScrollViewer>().FirstOrDefault().ScrollToVerticalOffset(value * 10);

				RaisePropertyChanged(() => Value_ScrollBar);
			}
		}

		/// <summary>
		/// Максимальное значение слайдера скрола
		/// </summary>
		public int Maximum_ScrollBar
		{
			get { return _maximumScrollBar; }
			set
			{
				_maximumScrollBar = value;
				RaisePropertyChanged(() => Maximum_ScrollBar);
			}
		}

		/// <summary>
		/// Значение выбранной сноски для отображения
		/// </summary>
		public FootNote AddFootNote_SelectedItem
		{
			get { return _addFootNote_SelectedItem; }
			set
			{
				_addFootNote_SelectedItem = value;

				RaisePropertyChanged(() => AddFootNote_SelectedItem);
			}
		}

		/// <summary>
		/// Свойство - находится ли область поиска в активном состоянии(отображается ли панель поиска)
		/// </summary>
		public bool IsSearchPanelActive
		{
			get { return _isSearchPanelActive; }
			set
			{
				_isSearchPanelActive = value;
				RaisePropertyChanged(() => IsSearchPanelActive);
			}
		}

		/// <summary>
		/// Команда сворачивания панели поиска
		/// </summary>
		private void CloseFindInGridCommandExecute()
		{
			Visibility_Find = Visibility.Collapsed;
			TextFindInTree = "";
			TextMsgInfo_ForFind = "";

			// The found-reports collection is cleared on the dispatcher because it may be bound to
			// the UI.
			System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				ReportsForSearch.Clear();
			}));
		}

		/// <summary>
		/// Команда возврата в верх сетки
		/// </summary>
		private void ScrollGoTopExecute()
		{
			var scrollViewer = _radTreeListView.ChildrenOfType<GridViewScrollViewer>().FirstOrDefault();
			scrollViewer.ScrollToTop();

			// The grid has already scrolled, so the slider is only synced here and NeedScroll
			// stays off while it is set, keeping the setter from scrolling again.
			NeedScroll = false;
			// Offsets are divided by 10 and rounded to match the slider scale: an offset of 1234
			// gives a slider value of 123.
			Value_ScrollBar = Convert.ToInt32(scrollViewer.VerticalOffset / 10);
			NeedScroll = true;
		}

		/// <summary>
		/// Команда возврата в конец сетки
		/// </summary>
		private void ScrollGoBottomExecute()
		{
			var scrollViewer = _radTreeListView.ChildrenOfType<GridViewScrollViewer>().FirstOrDefault();
			scrollViewer.ScrollToBottom();

			NeedScroll = false;
			Value_ScrollBar = Convert.ToInt32(scrollViewer.VerticalOffset / 10);
			NeedScroll = true;
		}

		/// <summary>
		/// Текущий индекс в коллекции найденных отчетов
		/// </summary>
		public int SearchIndex { get; set; } = 0;

		/// <summary>
		/// Свойство - подготовленная коллекция отчетов для поиска
		/// </summary>
		public List<TreeViewItem> ItemsSearchPrepared { get; set; }

		#endregion

		public bool ClosePackageCommand_param
		{
			get { return _closePackageCommand_param; }
			set { _closePackageCommand_param = value; }
		}

		#region Private methods

		/// <summary>
		/// Переходит к указанному элементу дерева
		/// </summary>
		private void MoveCommandExecute(TreeViewItem item)
		{
			ReportForSearch = item;
			_radTreeListView?.ExpandItemIntoView(item, CurrentTreeViewItem);
		}

		/// <summary>
		/// Метод для проверки того, полностью ли загружена ветка
		/// </summary>
		private bool CheckIfBranchFullyLoaded(TreeViewItem node, CancellationToken token)
		{
			// A filter node whose leaf count fails CheckMaxCountOfLeafs makes the whole branch
			// count as not fully loaded.
			if (node.IsNodeForFilter)
				if (!CheckMaxCountOfLeafs(null, node))
					return false;

			// Nodes not yet filled are loaded here, so a full check can load the whole subtree;
			// the token is passed on so a cancelled search can stop the loading.
			if (!node.IsNodeFilled)
				node.ReLoadChildrenNode(Builder, token);

			if (node.Children.Count > 0)
				foreach (var child in node.Children)
					if (!CheckIfBranchFullyLoaded(child, token))
						return false;

			return true;
		}

		/// <summary>
		/// Ищет среди элементов, следующих за текущим, определенный элемент
		/// </summary>
		private bool SearchAmongParentChildren(ObservableCollection<TreeViewItem> items, TreeViewItem currentItem, bool isReportSelected, CancellationToken token)
		{
			int i = items.IndexOf(currentItem);
			// Search starts at the item after the current one; when currentItem is not in the
			// list, IndexOf returns -1 and the search starts at index 0.
			if (SearchAmongTreeViewItems(items, i + 1, isReportSelected, token))
				return true;

			return false;
		}

		/// <summary>
		/// Доп метод для поиска нового элемента
		/// </summary>
		private bool SearchAmongTreeViewItems(ObservableCollection<TreeViewItem> items, int indexForSearch, bool isForReport, CancellationToken token)
		{
			// A list whose first item is the temporary placeholder for an unloaded branch is
			// treated as empty and is not searched.
			if (items == null || !items.Any() || items[0].IsEmptyTemporaryItem)
				return false;

			for (int i = indexForSearch; i < items.Count; i++)
			{
				if (token.IsCancellationRequested)
					return false;

				var item = items[i];

				var name = item.Name.ToUpper();
				// The match is a case-insensitive substring test on Name against TextFindInTree.
				if (name.Contains(TextFindInTree.ToUpper()))
					if (isForReport || !item.IsAbstract)
					{
						// Expanding the tree touches UI elements, so it is marshalled to the
						// dispatcher, as this search can run off the UI thread.
						Application.Current.Dispatcher.Invoke(new Action(() =>
						{
							//отображение элемента
							_radTreeListView?.ExpandItemIntoViewForSearch(item, CurrentTreeViewItem);
						}));

						return true;
					}

				// Only the non-report search descends into children, depth-first, and only within
				// already loaded children.
				if (!isForReport && SearchAmongTreeViewItems(item.Children, 0, isForReport, token))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Сообщение окну о его загрузке
		/// </summary>
		private void Loaded_WindowExecute(RoutedEventArgs e)
		{
			if (e.OriginalSource is MainWindow mainWindow)
			{
				MainWindow = mainWindow;

				_radTreeListView = MainWindow.radTreeListView;
				_grLogCsv = MainWindow.GrLogCsv;
				_radPaneLog = MainWindow.RadPaneLog;
				_txtFindInTree = MainWindow.TxtFindInTree;

				// Past-period columns need both the grid, available only after the window loads,
				// and an open package; the flag keeps them from being added twice.
				if (!isPastPeriodsColumnsAdded && Package != null)
					AddColumnsForAllPastPeriods(_radTreeListView);
			}
		}

		/// <summary>
		/// Событие - изменение прокрутки грида
		/// </summary>
		private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			if (sender is GridViewScrollViewer scrollViewer)
			{
				// The slider's range follows the grid's, on the same scale.
				Maximum_ScrollBar = Convert.ToInt32(scrollViewer.ScrollableHeight / 10);
				// Same scale as the setter: offset divided by 10 and rounded, so offsets that
				// differ by less than 5 pixels can give the same slider value.
				var newValue = Convert.ToInt32(scrollViewer.VerticalOffset / 10);

				// The property is written only when the rounded value changes, which limits change
				// notifications while the grid scrolls continuously.
				if (newValue != Value_ScrollBar)
				{
					// NeedScroll is cleared so setting the slider from the grid does not scroll
					// the grid back and fire this handler again.
					NeedScroll = false;
					Value_ScrollBar = newValue;
					NeedScroll = true;
				}
			}
		}

		/// <summary>
		/// Событие - обработка потери фокуса
		/// </summary>
		private void TextBoxInTree_LostFocus_Execute(RoutedEventArgs e)
		{
			if (e.OriginalSource is TextBox)
			{
				(e.OriginalSource as TextBox).Select(0, 0);

				var parentsOfTextBox = (e.OriginalSource as TextBox).GetParents();

				var textBox = e.OriginalSource as TextBox;

				var textBoxParent = textBox.ParentOfType<GridViewCell>();

				if (textBoxParent != null)
				{
					var viewItem =
						(
							textBoxParent
								?.Content as FrameworkElement
						)?.DataContext;

					// When the cell's Content is a FrameworkElement, its DataContext is taken to
					// be a TreeViewItem whose Fact carries the value pattern.
					var pattern = (viewItem as TreeViewItem).Fact.Pattern;

					if (!string.IsNullOrEmpty(pattern))
					{
						if (!string.IsNullOrEmpty(textBox.Text))
						{
							// A non-empty value that fails the pattern is cleared, and focus is
							// put back at Input priority, after the focus change in progress has
							// finished.
							if (!Regex.IsMatch(textBox.Text, pattern))
							{
								e.Handled = true;

								// Очистка
								textBox.Text = "";

								textBox.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(
									delegate { textBox.Focus(); }));
							}

						}

					}

				}

			}

		}

		/// <summary>
		/// Событие - проверка значения при потере фокуса клавиатуры
		/// </summary>
		private void TextBoxInTree_PreviewLostKeyboardFocus_Execute(RoutedEventArgs e)
		{
			if (e.OriginalSource is TextBox)
			{
				(e.OriginalSource as TextBox).Select(0, 0);

				var parentsOfTextBox = (e.OriginalSource as TextBox).GetParents();

				var textBox = e.OriginalSource as TextBox;

				var textBoxParent = textBox.ParentOfType<GridViewCell>();

				if (textBoxParent != null)
				{
					var viewItem =
						(
							textBoxParent
								?.Content as FrameworkElement
						)?.DataContext;

					var pattern = (viewItem as TreeViewItem).Fact.Pattern;

					if (!string.IsNullOrEmpty(pattern))
					{
						if (!string.IsNullOrEmpty(textBox.Text))
						{
							// The preview handler shows the pattern and sets Handled so focus does
							// not leave a value that fails it; an empty value always passes.
							if (!Regex.IsMatch(textBox.Text, pattern))
							{
								MessageBox.Show("Значение не соответствует шаблону показателя - " + pattern, "Ошибка",
									MessageBoxButton.OK, MessageBoxImage.Stop);
								e.Handled = true;

								textBox.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(
									delegate { textBox.Focus(); }));
							}

						}

					}

				}

			}

		}

		/// <summary>
		/// Событие - нажатие клавиши в гриде
		/// </summary>
		private void GridKeyDownExecute(System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				// Escape moves the grid selection back to the first item.
				RadGridViewCommands.MoveFirst.Execute(null);
			}
			else if(e.Key == Key.Down || e.Key == Key.Up || e.Key == Key.Next || e.Key == Key.Prior
				|| ((e.Key == Key.Home || e.Key == Key.End) && Keyboard.IsKeyDown(Key.LeftCtrl)))
			{
				// After keyboard navigation the grid moves on its own, and only the slider is
				// synced to the new offset, without scrolling back.
				NeedScroll = false;
				var scrollViewer = _radTreeListView.ChildrenOfType<GridViewScrollViewer>().FirstOrDefault();
				Value_ScrollBar = Convert.ToInt32(scrollViewer.VerticalOffset / 10);
				NeedScroll = true;
			}
		}

		/// <summary>
		/// Событие - прокрутка колесом мыши
		/// </summary>
		private void MouseWheelExecute(MouseWheelEventArgs e)
		{
			NeedScroll = false;
			var scrollViewer = _radTreeListView.ChildrenOfType<GridViewScrollViewer>().FirstOrDefault();
			NeedScroll = true;
		}

		/// <summary>
		/// Событие - изменение значения точности
		/// </summary>
		private void Precision_ValueChanged_Execute(RadRangeBaseValueChangedEventArgs e)
		{
		}

		/// <summary>
		/// Событие - обработка события вставки значения в поле точности
		/// </summary>
		private void RadNumericUpDown_PreviewExecuted_Execute(ExecutedRoutedEventArgs e)
		{
			if (e.Command == ApplicationCommands.Paste)
			{
				try
				{
					var str = Clipboard.GetText();
					// Commas become dots and line breaks and quotes are dropped so a value copied
					// from a spreadsheet, such as "1,5\r\n", parses as 1.5 under the invariant
					// culture.
					str = str?.Replace(',', '.').Replace("\n", "").Replace("\r", "").Replace("\"", "");

					// Clipboard text longer than 15 characters is accepted only in a text box; in
					// a numeric box it is dropped, as e.Handled is still set below.
					if (str.Length <= 15 || (e.Source is TextBox))
					{
						if (double.TryParse(str, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
							CultureInfo.InvariantCulture, out var valueConvertedFromString))
						{
							// A pasted fraction is rejected entirely when the numeric box accepts
							// no decimal digits, so "1.5" is not rounded into an integer field.
							if (str.Contains(".") && (e.Source as RadNumericUpDown) != null
							                      && ((e.Source as RadNumericUpDown).NumberDecimalDigits == 0))
							{
								e.Handled = true;
								return;
							}

							EventTrigger eventTrigger = null;

							// The PreviewLostKeyboardFocus trigger is detached while the value is
							// written and focus is moved, so the focus jump below does not run the
							// lost-focus check on a half-updated value.
							var sourceTriggers =
								Interaction.GetTriggers(e.Source as System.Windows.Controls.Control).ToList();

							for (int i = 0; i < sourceTriggers.Count; i++)
							{
								eventTrigger = (sourceTriggers[i] as EventTrigger);

								if (eventTrigger != null && eventTrigger.EventName == "PreviewLostKeyboardFocus")
								{
									eventTrigger.Detach();
									break;
								}
							}
							// The binding is pushed to the source at once so the pasted value
							// reaches the model without waiting for the control to lose focus.
							if ((e.Source as RadNumericUpDown) != null)
							{
								(e.Source as RadNumericUpDown).Value = valueConvertedFromString;
								(e.Source as RadNumericUpDown)
									.GetBindingExpression(RadNumericUpDown.ValueProperty)
									.UpdateSource();
							}
							else if((e.Source as PreviewTextBox) != null)
							{
								(e.Source as PreviewTextBox).Text = str;
								(e.Source as PreviewTextBox).GetBindingExpression(System.Windows.Controls.TextBox.TextProperty).UpdateSource();
							}


							// Прыжок на новый элемент
							(e.Source as System.Windows.Controls.Control)
								.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
							(e.Source as System.Windows.Controls.Control)
								.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
							(e.Source as System.Windows.Controls.Control).Focus();

							// Восстановление триггера
							if (eventTrigger != null && eventTrigger.EventName == "PreviewLostKeyboardFocus")
							{
								eventTrigger.Attach(e.Source as System.Windows.Controls.Control);
							}
						}
					}

					// The paste is always marked handled, so the control's own paste never runs,
					// including when the text does not parse.
					e.Handled = true;
				}
				catch (Exception ex)
				{
					Logger.Log.Error(nameof(RadNumericUpDown_PreviewExecuted_Execute), ex);
				}
			}
		}

		/// <summary>
		/// Событие - работа при нажатии на определенные клавишы на точности
		/// </summary>
		private void PrecisionRadNumericUpDown_PreviewKeyDown_Execute(KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Tab:
				case Key.Enter:
					if ((e.Source as RadNumericUpDown) != null)
					{
						var radNumeric = e.Source as RadNumericUpDown;
						if (radNumeric != null)
						{
							var value = -1.0;
							// If ContentText does not parse, TryParse sets value to 0, so
							// unparsable text passes the negative check.
							double.TryParse(radNumeric.ContentText, out value);

							// Only a negative value typed in the editing text box blocks Tab or
							// Enter; marking the key handled keeps focus in the field.
							if (value < 0 && (e.OriginalSource as TextBox) != null)
							{
								e.Handled = true;
								MessageBox.Show("Значение точности не может быть отрицательным!", "Ошибка",
									MessageBoxButton.OK, MessageBoxImage.Stop);
							}
						}
					}

					break;

				case Key.PageDown:
				case Key.PageUp:
				case Key.Up:
				case Key.Down:
					// Arrow and page keys are swallowed so they do not step the precision value.
					e.Handled = true;
					break;
			}
		}

		#endregion
	}
}
