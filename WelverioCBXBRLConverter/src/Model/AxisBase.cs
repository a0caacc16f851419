using GalaSoft.MvvmLight;

namespace Welverio.CB.XBRL_Converter.Model
{
    /// <summary>
    /// Для оси и его домена добавляются общие свойства 
    /// </summary>
    public abstract class AxisBase : ObservableObject
    {
        /// <summary>
        /// Protected so that AxisMember's Label override can set it and keep Id in step.
        /// </summary>
        protected string _label;

        private bool _isSelected;

        /// <summary>
        /// Id raises no change notification. For typed members it follows Label.
        /// </summary>
        public string Id { get; set; }

        public virtual string Label
        {
            get { return _label; }
            set
            {
                // Raises a notification only on a real change, so assigning the same value is
                // silent.
                if (_label != value)
                {
                    _label = value;
                    RaisePropertyChanged("Label");
                }
            }
        }

        /// <summary>
        /// Если true это типизированный элемент для размерности Dimension
        /// </summary>
        public bool IsTyped { get; set; }

        /// <summary>
        /// для определения того, какая ось сейчас выбрана, чтобы была возможность взаимодействовать с интерфейсом.
        /// </summary>
        public bool IsCurrentAxis { get; set; }

        /// <summary>
        /// Raises a notification only when the value actually changes.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged("IsSelected");
                }
            }
        }

        protected AxisBase() { }
        public abstract bool HasSelectedMembers();
    }
}
