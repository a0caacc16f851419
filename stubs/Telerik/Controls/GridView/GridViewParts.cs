// Stand-in for Telerik UI for WPF: the rows, cells and event arguments of the grid controls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    public abstract class RadRowItem : ContentControl
    {
        /// <summary>
        /// The data item the row shows.
        /// </summary>
        public object Item { get; internal set; }
    }

    /// <summary>
    /// A control template that draws the control's background and border around its content.
    /// </summary>
    internal static class BorderedTemplate
    {
        public static readonly ControlTemplate Instance = Create();

        private static ControlTemplate Create()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            var template = new ControlTemplate(typeof(ContentControl)) { VisualTree = border };
            template.Seal();
            return template;
        }
    }
}

namespace Telerik.Windows.Controls.GridView
{
    /// <summary>
    /// One item's row: an optional expander, then a cell per column.
    /// </summary>
    public class GridViewRow : RadRowItem
    {
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            "IsSelected", typeof(bool), typeof(GridViewRow),
            new PropertyMetadata(false, (d, e) => ((GridViewRow)d).OnIsSelectedChanged((bool)e.NewValue)));

        private UIElement _expander;

        internal GridViewRow()
        {
            Template = BorderedTemplate.Instance;
            Background = Brushes.Transparent;
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        internal GridViewDataControl Owner { get; private set; }

        internal List<GridViewCell> Cells { get; } = new List<GridViewCell>();

        internal IEnumerable<GridViewCell> VisibleCells => Cells.Where(cell => cell.Column.IsVisible);

        internal void Prepare(GridViewDataControl owner, object item)
        {
            Owner = owner;
            Item = item;
            DataContext = item;
            IsSelected = owner.SelectedItems.Contains(item);
            BuildCells();
        }

        internal void BuildCells()
        {
            var panel = new Grid();
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "E" });
            Cells.Clear();
            for (var i = 0; i < Owner.Columns.Count; i++)
            {
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "C" + i });
                var cell = new GridViewCell(Owner.Columns[i], this);
                Grid.SetColumn(cell, i + 1);
                panel.Children.Add(cell);
                Cells.Add(cell);
            }
            Content = panel;
            _expander = null;
            RefreshExpander();
        }

        internal void RefreshExpander()
        {
            var panel = (Grid)Content;
            if (_expander != null)
            {
                panel.Children.Remove(_expander);
            }
            _expander = Owner.CreateExpander(this);
            if (_expander != null)
            {
                panel.Children.Add(_expander);
            }
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            Owner?.SelectRow(this, Keyboard.Modifiers == ModifierKeys.Control);
        }

        private void OnIsSelectedChanged(bool isSelected)
        {
            Background = isSelected ? Brushes.LightSteelBlue : Brushes.Transparent;
            if (Owner != null && isSelected != Owner.SelectedItems.Contains(Item))
            {
                if (isSelected)
                {
                    Owner.SelectRow(this, false);
                }
                else
                {
                    Owner.SelectedItems.Remove(Item);
                }
            }
        }
    }

    /// <summary>
    /// A cell: the column's CellTemplate applied to the row item, or else the column's value as
    /// text.
    /// </summary>
    public class GridViewCell : ContentControl
    {
        public static readonly DependencyProperty IsCurrentProperty = DependencyProperty.Register(
            "IsCurrent", typeof(bool), typeof(GridViewCell),
            new PropertyMetadata(false, (d, e) => ((GridViewCell)d).OnIsCurrentChanged((bool)e.NewValue)));

        internal GridViewCell(GridViewColumn column, GridViewRow row)
        {
            Column = column;
            ParentRow = row;
            Template = BorderedTemplate.Instance;
            BorderBrush = SystemColors.ControlLightBrush;
            BorderThickness = new Thickness(0, 0, 1, 1);
            KeyboardNavigation.SetTabNavigation(this, column.TabStopMode);
            if (!double.IsNaN(column.Width))
            {
                Width = column.Width;
            }
            if (!column.IsVisible)
            {
                Visibility = Visibility.Collapsed;
            }
            if (column.CellTemplate != null)
            {
                ContentTemplate = column.CellTemplate;
                SetBinding(ContentProperty, new Binding());
            }
            else
            {
                var text = new TextBlock { TextWrapping = column.TextWrapping, Margin = new Thickness(4, 2, 4, 2) };
                var binding = column.DisplayBinding;
                if (binding != null)
                {
                    text.SetBinding(TextBlock.TextProperty, binding);
                }
                Content = text;
            }
        }

        public GridViewColumn Column { get; }

        public bool IsCurrent
        {
            get { return (bool)GetValue(IsCurrentProperty); }
            set { SetValue(IsCurrentProperty, value); }
        }

        internal GridViewRow ParentRow { get; }

        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);
            if ((bool)e.NewValue)
            {
                IsCurrent = true;
            }
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            IsCurrent = true;
        }

        private void OnIsCurrentChanged(bool isCurrent)
        {
            BorderBrush = isCurrent ? SystemColors.HighlightBrush : SystemColors.ControlLightBrush;
            if (isCurrent)
            {
                ParentRow.Owner?.SetCurrentCell(this);
            }
        }
    }

    public class GridViewScrollViewer : ScrollViewer
    {
    }

    public class RowEventArgs : EventArgs
    {
        internal RowEventArgs(RadRowItem row)
        {
            Row = row;
        }

        public RadRowItem Row { get; }
    }

    public class RowCancelEventArgs : RowEventArgs
    {
        internal RowCancelEventArgs(RadRowItem row)
            : base(row)
        {
        }

        public bool Cancel { get; set; }
    }

    public class GridViewAutoGeneratingColumnEventArgs : EventArgs
    {
        internal GridViewAutoGeneratingColumnEventArgs(GridViewColumn column)
        {
            Column = column;
        }

        public GridViewColumn Column { get; }
    }

    public class GridViewCurrentCellChangedEventArgs : EventArgs
    {
    }

    public class ExcelMLNumberFormat
    {
        public string Format { get; set; }
    }

    /// <summary>
    /// A named ExcelML cell style that exported cells refer to by StyleId.
    /// </summary>
    public class ExcelMLStyle
    {
        public ExcelMLStyle(string styleId)
        {
            StyleId = styleId;
        }

        public string StyleId { get; }

        public ExcelMLNumberFormat NumberFormat { get; } = new ExcelMLNumberFormat();
    }

    public class ExcelMLStylesEventArgs : EventArgs
    {
        public List<ExcelMLStyle> Styles { get; } = new List<ExcelMLStyle>();
    }
}
