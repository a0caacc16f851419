using System;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace Welverio.CB.XBRL_Converter.View
{
    /// <summary>
    /// Класс для перехвата кликов по системной кнопке помощь в заголовке диалогового окна 
    /// </summary>
    public class WindowWithButtonHelp : System.Windows.Window
    {
        #region методы работы с api интерфейсом для добавления кнопки помощь в заголовок диалогового окна

        private const uint WS_EX_CONTEXTHELP = 0x00000400;
        private const uint WS_MINIMIZEBOX = 0x00020000;
        private const uint WS_MAXIMIZEBOX = 0x00010000;
        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        private const int SWP_NOSIZE = 0x0001;
        private const int SWP_NOMOVE = 0x0002;
        private const int SWP_NOZORDER = 0x0004;
        private const int SWP_FRAMECHANGED = 0x0020;
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_CONTEXTHELP = 0xF180;

        // получить стиль окна
        [DllImport("user32.dll")]
        private static extern uint GetWindowLong(IntPtr hwnd, int index);

        // задать стиль окна
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, uint newStyle);

        // перерисовать окно
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int width, int height, uint flags);

        private System.Action _helpAction;
        /// <summary>
        /// Действие при нажатии на кнопку помощь
        /// </summary>
        public System.Action HelpAction { get { return _helpAction; } set { _helpAction = value; } }

        private bool _isNotClose;
        /// <summary>
        /// Признак того, что закрытие окна по кнопке escape запрещено
        /// </summary>
        public bool IsNotClose { get { return _isNotClose; } set { _isNotClose = value; } }

        /// <summary>
        /// The handle only exists after the source is initialized, so the style changes must run
        /// here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            IntPtr hwnd = (new System.Windows.Interop.WindowInteropHelper(this)).Handle;

            // get the window style
            uint style = GetWindowLong(hwnd, GWL_STYLE);
            // remove the minimizebox and maximizebox styles from the window
            style &= ~(WS_MINIMIZEBOX | WS_MAXIMIZEBOX);
            // apply the modified window style
            SetWindowLong(hwnd, GWL_STYLE, style);

            // get the extended window style
            style = GetWindowLong(hwnd, GWL_EXSTYLE);
            // add the context help style to the window
            style |= WS_EX_CONTEXTHELP;
            // apply the modified extended window style
            SetWindowLong(hwnd, GWL_EXSTYLE, style);

            // force a redraw to have the system apply the changes
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_FRAMECHANGED | SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER);

            // hook the window so we can intercept the messages it receives

            ((HwndSource)HwndSource.FromVisual(this)).AddHook(new HwndSourceHook(HelpHook));
        }

        // a hook method to receive the window messages
        private IntPtr HelpHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // check if the event is for the help button and then show the help
            if ((msg == WM_SYSCOMMAND) && ((int)wParam & 0xfff0) == SC_CONTEXTHELP)
            {
                // HelpAction must be assigned before the help button is pressed, because it is
                // called here without a null check.
                HelpAction();
                // Marking the message handled stops the default handling, so the cursor does not
                // switch to the question mark help mode.
                handled = true;
            }
            return IntPtr.Zero;
        }
        #endregion методы работы с api интерфейсом для добавления кнопки помощь в заголовок диалогового окна

        // если обработка escape запрещена
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Escape closes the window unless IsNotClose is set.
            base.OnPreviewKeyDown(e);
            if (!IsNotClose && e.Key == Key.Escape)
                this.Close();
        }
    }
}
