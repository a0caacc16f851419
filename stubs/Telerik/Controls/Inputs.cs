// Stand-in for Telerik UI for WPF: input controls, each a plain WPF control.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Telerik.Windows.Controls
{
    public class RadComboBox : ComboBox
    {
    }

    public class RadButton : Button
    {
    }

    public class RadMaskedNumericInput : TextBox
    {
    }

    public class RadDatePicker : DatePicker
    {
    }

    /// <summary>
    /// A date picker whose SelectedValue keeps its time of day when another date is picked.
    /// </summary>
    public class RadDateTimePicker : DatePicker
    {
        public static readonly DependencyProperty DisplayFormatProperty = DependencyProperty.Register(
            "DisplayFormat", typeof(DatePickerFormat), typeof(RadDateTimePicker),
            new PropertyMetadata(DatePickerFormat.Long, (d, e) => ((RadDateTimePicker)d).SelectedDateFormat = (DatePickerFormat)e.NewValue));

        public static readonly DependencyProperty SelectedValueProperty = DependencyProperty.Register(
            "SelectedValue", typeof(DateTime?), typeof(RadDateTimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((RadDateTimePicker)d).SelectedDate = (DateTime?)e.NewValue));

        public RadDateTimePicker()
        {
            SelectedDateChanged += (sender, e) =>
                SelectedValue = SelectedDate?.Date + (SelectedValue?.TimeOfDay ?? TimeSpan.Zero);
        }

        public DatePickerFormat DisplayFormat
        {
            get { return (DatePickerFormat)GetValue(DisplayFormatProperty); }
            set { SetValue(DisplayFormatProperty, value); }
        }

        public DateTime? SelectedValue
        {
            get { return (DateTime?)GetValue(SelectedValueProperty); }
            set { SetValue(SelectedValueProperty, value); }
        }
    }

    /// <summary>
    /// A tree view with single selection that reports it as SelectedItems and SelectionChanged;
    /// its nodes are RadTreeViewItems.
    /// </summary>
    public class RadTreeView : TreeView
    {
        public static new readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            "SelectedItem", typeof(object), typeof(RadTreeView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>
        /// The selected item, which a binding receives when the selection changes.
        /// </summary>
        public new object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();

        public void ExpandAll()
        {
            foreach (var item in Items)
            {
                (ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem)?.ExpandSubtree();
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadTreeViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is RadTreeViewItem;
        }

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            SelectedItem = e.NewValue;
            var removed = SelectedItems.ToList();
            var added = new List<object>();
            SelectedItems.Clear();
            if (e.NewValue != null)
            {
                SelectedItems.Add(e.NewValue);
                added.Add(e.NewValue);
            }
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent, removed, added));
        }
    }

    /// <summary>
    /// A node of a RadTreeView, whose child nodes are RadTreeViewItems too.
    /// </summary>
    public class RadTreeViewItem : TreeViewItem
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadTreeViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is RadTreeViewItem;
        }
    }

    public class RadRangeBaseValueChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A number and the decimal digits it is shown with. The program creates none (its value
    /// editors are other controls); its handlers check whether an event comes from one.
    /// </summary>
    public class RadNumericUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double?), typeof(RadNumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty NumberDecimalDigitsProperty = DependencyProperty.Register(
            "NumberDecimalDigits", typeof(int), typeof(RadNumericUpDown), new PropertyMetadata(2));

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public int NumberDecimalDigits
        {
            get { return (int)GetValue(NumberDecimalDigitsProperty); }
            set { SetValue(NumberDecimalDigitsProperty, value); }
        }

        /// <summary>
        /// The value as shown, with NumberDecimalDigits decimals; empty for no value.
        /// </summary>
        public string ContentText => Value?.ToString("F" + Math.Max(0, NumberDecimalDigits), CultureInfo.CurrentCulture) ?? string.Empty;
    }
}
