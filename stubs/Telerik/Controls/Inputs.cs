// Stand-in for Telerik UI for WPF: input controls, each a plain WPF control.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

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
    /// A tree view with single selection that reports it as SelectedItems and SelectionChanged.
    /// </summary>
    public class RadTreeView : TreeView
    {
        public event SelectionChangedEventHandler SelectionChanged;

        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();

        public void ExpandAll()
        {
            foreach (var item in Items)
            {
                (ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem)?.ExpandSubtree();
            }
        }

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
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

    public class RadRangeBaseValueChangedEventArgs : EventArgs
    {
    }

    public class RadRangeBase : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double?), typeof(RadRangeBase),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((RadRangeBase)d).OnValueChanged()));

        public event EventHandler<RadRangeBaseValueChangedEventArgs> ValueChanged;

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        protected virtual void OnValueChanged()
        {
            ValueChanged?.Invoke(this, new RadRangeBaseValueChangedEventArgs());
        }
    }

    /// <summary>
    /// A number in a text box with up and down buttons. The typed text becomes Value, rounded to
    /// NumberDecimalDigits, on Enter or when the box loses focus; the Up and Down keys and the
    /// buttons step it by one.
    /// </summary>
    public class RadNumericUpDown : RadRangeBase
    {
        public static readonly DependencyProperty NumberDecimalDigitsProperty = DependencyProperty.Register(
            "NumberDecimalDigits", typeof(int), typeof(RadNumericUpDown),
            new PropertyMetadata(2, (d, e) => ((RadNumericUpDown)d).ShowValue()));

        private static readonly ControlTemplate UpDownTemplate = CreateTemplate();
        private TextBox _textBox;

        public RadNumericUpDown()
        {
            Template = UpDownTemplate;
        }

        public int NumberDecimalDigits
        {
            get { return (int)GetValue(NumberDecimalDigitsProperty); }
            set { SetValue(NumberDecimalDigitsProperty, value); }
        }

        /// <summary>
        /// The text in the box, as typed so far.
        /// </summary>
        public string ContentText => _textBox?.Text ?? FormattedValue();

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _textBox = (TextBox)GetTemplateChild("PART_Text");
            _textBox.LostFocus += (sender, e) => Commit();
            _textBox.PreviewKeyDown += (sender, e) => OnTextKeyDown(e);
            ((ButtonBase)GetTemplateChild("PART_Up")).Click += (sender, e) => Step(1);
            ((ButtonBase)GetTemplateChild("PART_Down")).Click += (sender, e) => Step(-1);
            ShowValue();
        }

        protected override void OnValueChanged()
        {
            ShowValue();
            base.OnValueChanged();
        }

        /// <summary>
        /// Runs after the control's own PreviewKeyDown handlers, so they can keep a key from
        /// stepping the value.
        /// </summary>
        private void OnTextKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Commit();
            }
            else if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Step(e.Key == Key.Up ? 1 : -1);
                e.Handled = true;
            }
        }

        private void Step(int delta)
        {
            Commit();
            Value = (Value ?? 0) + delta;
        }

        private void Commit()
        {
            var text = ContentText.Trim();
            if (text.Length == 0)
            {
                Value = null;
            }
            else if (double.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value))
            {
                Value = Math.Round(value, Math.Max(0, Math.Min(15, NumberDecimalDigits)));
            }
            ShowValue();
        }

        private void ShowValue()
        {
            if (_textBox != null)
            {
                _textBox.Text = FormattedValue();
            }
        }

        private string FormattedValue()
        {
            return Value?.ToString("F" + Math.Max(0, NumberDecimalDigits), CultureInfo.CurrentCulture) ?? string.Empty;
        }

        private static ControlTemplate CreateTemplate()
        {
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            var buttons = new FrameworkElementFactory(typeof(UniformGrid));
            buttons.SetValue(UniformGrid.ColumnsProperty, 1);
            buttons.SetValue(DockPanel.DockProperty, Dock.Right);
            buttons.AppendChild(StepButton("PART_Up", "\u25B2"));
            buttons.AppendChild(StepButton("PART_Down", "\u25BC"));
            var text = new FrameworkElementFactory(typeof(TextBox), "PART_Text");
            text.SetValue(TextBox.TextAlignmentProperty, TextAlignment.Right);
            panel.AppendChild(buttons);
            panel.AppendChild(text);
            var template = new ControlTemplate(typeof(RadNumericUpDown)) { VisualTree = panel };
            template.Seal();
            return template;
        }

        private static FrameworkElementFactory StepButton(string name, string glyph)
        {
            var button = new FrameworkElementFactory(typeof(RepeatButton), name);
            button.SetValue(ContentControl.ContentProperty, glyph);
            button.SetValue(Control.FontSizeProperty, 6.0);
            button.SetValue(UIElement.FocusableProperty, false);
            return button;
        }
    }
}
