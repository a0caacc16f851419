// Stand-in for Telerik UI for WPF: RadGridView, RadTreeListView and the grid navigation
// commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Windows.Controls.GridView;

namespace Telerik.Windows.Controls
{
    public class RadGridView : GridViewDataControl
    {
    }

    /// <summary>
    /// A grid whose rows form a tree. With a table definition in ChildTableDefinitions, each
    /// item's children (its ItemsSource binding read on the item) are shown below it, indented,
    /// while it is expanded; its expanded state is read and written through IsExpandedBinding, or
    /// kept by the control when that is not set. Changes to the bound properties and collections
    /// are followed.
    /// </summary>
    public class RadTreeListView : GridViewDataControl
    {
        private readonly ObservableCollection<object> _shownItems = new ObservableCollection<object>();
        private readonly Dictionary<object, int> _levels = new Dictionary<object, int>();
        private readonly HashSet<object> _expandedItems = new HashSet<object>();
        private readonly List<INotifyPropertyChanged> _watchedItems = new List<INotifyPropertyChanged>();
        private readonly List<INotifyCollectionChanged> _watchedLists = new List<INotifyCollectionChanged>();
        private Binding _isExpandedBinding;
        private bool _rebuildPending;

        public RadTreeListView()
        {
            ChildTableDefinitions.CollectionChanged += (sender, e) => RebuildRows();
        }

        /// <summary>
        /// Raised before a row is expanded or collapsed by its expander; Cancel keeps it as it is.
        /// </summary>
        public event EventHandler<RowCancelEventArgs> RowIsExpandedChanging;

        public event EventHandler<RowEventArgs> RowIsExpandedChanged;

        /// <summary>
        /// The hierarchy: the first definition's ItemsSource binds an item to its children.
        /// </summary>
        public ObservableCollection<TreeListViewTableDefinition> ChildTableDefinitions { get; } =
            new ObservableCollection<TreeListViewTableDefinition>();

        /// <summary>
        /// Binds an item to its expanded state (a bool), read and written by the control.
        /// </summary>
        public Binding IsExpandedBinding
        {
            get { return _isExpandedBinding; }
            set
            {
                _isExpandedBinding = value;
                RebuildRows();
            }
        }

        private Binding ChildrenBinding => ChildTableDefinitions.FirstOrDefault()?.ItemsSource;

        /// <summary>
        /// The row that shows the item, or null while the item is not shown.
        /// </summary>
        public GridViewRow GetRowForItem(object item)
        {
            return RowsHost.ItemContainerGenerator.ContainerFromItem(item) as GridViewRow;
        }

        internal override IEnumerable ItemsToShow()
        {
            RebuildRows();
            return _shownItems;
        }

        internal override UIElement CreateExpander(GridViewRow row)
        {
            if (ChildrenBinding == null)
            {
                return null;
            }
            var isExpanded = IsExpanded(row.Item);
            var hasChildren = Children(row.Item)?.Cast<object>().Any() == true;
            var expander = new ToggleButton
            {
                Content = isExpanded ? "\u2212" : "+",
                IsChecked = isExpanded,
                Width = 16,
                Height = 16,
                Padding = new Thickness(0),
                Focusable = false,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(LevelOf(row.Item) * 16, 2, 2, 0),
                Visibility = hasChildren ? Visibility.Visible : Visibility.Hidden
            };
            expander.Click += (sender, e) => ToggleRow(row);
            return expander;
        }

        private void ToggleRow(GridViewRow row)
        {
            var expand = !IsExpanded(row.Item);
            var changing = new RowCancelEventArgs(row);
            RowIsExpandedChanging?.Invoke(this, changing);
            if (!changing.Cancel)
            {
                SetExpanded(row.Item, expand);
            }
            RebuildRows();
            if (!changing.Cancel)
            {
                RowIsExpandedChanged?.Invoke(this, new RowEventArgs(row));
            }
        }

        private int LevelOf(object item)
        {
            return item != null && _levels.TryGetValue(item, out var level) ? level : 0;
        }

        private bool IsExpanded(object item)
        {
            if (item == null)
            {
                return false;
            }
            if (IsExpandedBinding == null)
            {
                return _expandedItems.Contains(item);
            }
            return BindingEvaluator.Evaluate(IsExpandedBinding, item) as bool? == true;
        }

        private void SetExpanded(object item, bool isExpanded)
        {
            if (IsExpandedBinding != null)
            {
                BindingEvaluator.Write(IsExpandedBinding, item, isExpanded);
            }
            else if (isExpanded)
            {
                _expandedItems.Add(item);
            }
            else
            {
                _expandedItems.Remove(item);
            }
        }

        private IEnumerable Children(object item)
        {
            return item == null || ChildrenBinding == null ? null : BindingEvaluator.Evaluate(ChildrenBinding, item) as IEnumerable;
        }

        /// <summary>
        /// Works out the rows anew and changes the shown list only where it differs, so the rows
        /// that stay keep their state.
        /// </summary>
        private void RebuildRows()
        {
            _rebuildPending = false;
            foreach (var item in _watchedItems)
            {
                item.PropertyChanged -= OnItemPropertyChanged;
            }
            foreach (var list in _watchedLists)
            {
                list.CollectionChanged -= OnListChanged;
            }
            _watchedItems.Clear();
            _watchedLists.Clear();
            _levels.Clear();
            var rows = new List<object>();
            if (ItemsSource != null)
            {
                Watch(ItemsSource as INotifyCollectionChanged);
                foreach (var item in ItemsSource)
                {
                    AddRow(rows, item, 0);
                }
            }
            Synchronize(rows);
            foreach (var row in RealizedRows())
            {
                row.RefreshExpander();
            }
        }

        private void AddRow(List<object> rows, object item, int level)
        {
            rows.Add(item);
            if (item == null || ChildrenBinding == null)
            {
                return;
            }
            _levels[item] = level;
            if (item is INotifyPropertyChanged notifying)
            {
                notifying.PropertyChanged += OnItemPropertyChanged;
                _watchedItems.Add(notifying);
            }
            var children = Children(item);
            Watch(children as INotifyCollectionChanged);
            if (children != null && IsExpanded(item))
            {
                foreach (var child in children)
                {
                    AddRow(rows, child, level + 1);
                }
            }
        }

        private void Watch(INotifyCollectionChanged list)
        {
            if (list != null)
            {
                list.CollectionChanged += OnListChanged;
                _watchedLists.Add(list);
            }
        }

        private void Synchronize(List<object> rows)
        {
            var start = 0;
            while (start < _shownItems.Count && start < rows.Count && Equals(_shownItems[start], rows[start]))
            {
                start++;
            }
            var end = 0;
            while (end < _shownItems.Count - start && end < rows.Count - start
                && Equals(_shownItems[_shownItems.Count - 1 - end], rows[rows.Count - 1 - end]))
            {
                end++;
            }
            for (var i = _shownItems.Count - end - 1; i >= start; i--)
            {
                _shownItems.RemoveAt(i);
            }
            for (var i = start; i < rows.Count - end; i++)
            {
                _shownItems.Insert(i, rows[i]);
            }
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == IsExpandedBinding?.Path?.Path
                || e.PropertyName == ChildrenBinding?.Path?.Path)
            {
                ScheduleRebuild();
            }
        }

        private void OnListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ScheduleRebuild();
        }

        /// <summary>
        /// Rebuilds once on the control's thread, however many changes come in before.
        /// </summary>
        private void ScheduleRebuild()
        {
            if (!_rebuildPending)
            {
                _rebuildPending = true;
                Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(RebuildRows));
            }
        }
    }

    /// <summary>
    /// A level of a RadTreeListView's hierarchy: ItemsSource binds an item to its children.
    /// </summary>
    public class TreeListViewTableDefinition
    {
        public Binding ItemsSource { get; set; }
    }

    /// <summary>
    /// Moves the current cell of the grid that holds the keyboard focus.
    /// </summary>
    public static class RadGridViewCommands
    {
        public static ICommand MoveFirst { get; } = new GridViewNavigationCommand(GridViewNavigation.First);

        public static ICommand MovePrevious { get; } = new GridViewNavigationCommand(GridViewNavigation.Previous);

        public static ICommand MoveRight { get; } = new GridViewNavigationCommand(GridViewNavigation.Right);
    }

    internal sealed class GridViewNavigationCommand : ICommand
    {
        private readonly GridViewNavigation _direction;

        public GridViewNavigationCommand(GridViewNavigation direction)
        {
            _direction = direction;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            var focused = Keyboard.FocusedElement as DependencyObject;
            var grid = focused as GridViewDataControl ?? focused?.ParentOfType<GridViewDataControl>();
            grid?.MoveCurrentCell(_direction);
        }
    }
}
