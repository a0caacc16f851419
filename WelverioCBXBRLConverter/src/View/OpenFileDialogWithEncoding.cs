/*
 * Lets the user pick a file with the native Win32 open dialog that has an extra encoding
 * drop-down, and reports the chosen path and encoding back to the caller. A static list of
 * Cyrillic and Unicode encodings is built once. ShowDialog fills an OPENFILENAME structure and
 * installs HookProc as the dialog hook. HookProc adds a label and a combo box to the dialog when
 * it opens, copies the combo selection into m_EncodingType on notifications, and destroys both
 * controls on close. The caller sets Filter, DefaultExt, FileName and optionally EncodingType
 * before ShowDialog, then reads FileName and EncodingType afterwards.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using Welverio.CB.XBRL_Converter.Common;

namespace Welverio.CB.XBRL_Converter.View
{
    //класс для предоставления интерфейса к функционалу OpenFileDialogWithEncoding
    public class OpenFileDialogWithEncoding
    {
        public string DefaultExt
        {
            get { return m_DefaultExt; }
            set { m_DefaultExt = value; }
        }
        public string Filter
        {
            get { return m_Filter; }
            set { m_Filter = value; }
        }
        public string FileName
        {
            get { return m_FileName; }
            set { m_FileName = value; }
        }

        /// <summary>
        /// Shared by all instances and filled once by the static constructor; the combo box lists
        /// these entries in this order, and m_EncodingType indexes into it.
        /// </summary>
        protected static EncodingInfo[] awailableEncodings;
        private string m_Filter = "";
        private string m_DefaultExt = "";
        private string m_FileName = "";

        static OpenFileDialogWithEncoding()
        {
            // Matches on the display name in both English and Russian, because DisplayName follows
            // the UI language; a case-insensitive substring match keeps entries such as any name
            // containing "unicode". Code that reads element 0 relies on at least one encoding
            // matching.
            awailableEncodings = Encoding.GetEncodings().Where(enc => enc.DisplayName.ToLower().Contains("cyrillic") 
                || enc.DisplayName.ToLower().Contains("unicode")
                || enc.DisplayName.ToLower().Contains("кирилл")
                || enc.DisplayName.ToLower().Contains("юникод")).ToArray();
        }

        // возвращает объект EncodingInfo соответствующий кодировке с именем переданным в параметре name
        public static EncodingInfo GetEncodingInfo(string name)
        {
            // Compares the short Name (for example "utf-8") case-insensitively; any name not in
            // the filtered list yields the first filtered encoding instead of null.
            EncodingInfo encodingInfo = awailableEncodings.Where(
                        enc => enc.Name.ToLower().Equals(name.ToLower())).FirstOrDefault();
            return encodingInfo != null ? encodingInfo : awailableEncodings[0];
        }

        public EncodingInfo EncodingType
        {
            // m_EncodingType starts at 0, so before any set or dialog use this returns the first
            // filtered encoding.
            get { return awailableEncodings[m_EncodingType]; }
            set
            {
                // Linear search by Equals; a value that is not in the filtered list leaves the
                // previous selection unchanged.
                for (int i = 0; i < awailableEncodings.Length; i++)
                {
                    if (awailableEncodings[i].Equals(value))
                    {
                        m_EncodingType = i;
                        break;
                    }
                }
            }
        }

        private int HookProc(int hdlg, int msg, int wParam, int lParam)
        {
            if (msg == WM_INITDIALOG)
            {
                RECT rctCood;//координаты OpenFileDialog
                rctCood = new RECT();
                // hdlg is the hook's own child dialog inside the Explorer-style dialog; its parent
                // is the visible dialog window, which is the one moved and extended.
                int m_ParentHandle = GetParent(hdlg);

                GetWindowRect(m_ParentHandle, ref rctCood);

                System.Windows.Window mw = System.Windows.Application.Current.MainWindow;
                // The centre of the WPF main window, e.g. Left 100 and Width 800 give x = 500;
                // SetWindowPos places the dialog's top-left corner at that point.
                int x = (int)(mw.Left + mw.Width / 2);
                int y = (int)(mw.Top + mw.Height / 2);

                //перемешение окна OpenFileDialog для попадания этого окна в центр главного окна приложения 
                SetWindowPos(m_ParentHandle, 0, x, y, rctCood.Right - rctCood.Left, rctCood.Bottom - rctCood.Top + 32, SWP_NOZORDER);

                //вычисление координат для вставки текста "Кодировка:" на интерфейс OpenFileDialog
                int dlgItemend = GetDlgItem(m_ParentHandle, 1089);
                RECT rct;
                rct = new RECT();
                // The label is placed 12 pixels under the bottom-left corner of the control with
                // ID 1089, after converting that corner from screen to dialog-client coordinates.
                GetWindowRect(dlgItemend, ref rct);
                POINT point;
                point = new POINT();
                point.X = rct.Left;
                point.Y = rct.Bottom;
                ScreenToClient(m_ParentHandle, ref point);

                //создание дочернего окна на интерфейсе OpenFileDialog с текстом "Кодировка:"
                int labelIntPtr = CreateWindowEx(0, "STATIC", "mylabel", WS_CHILD | WS_VISIBLE | WS_TABSTOP, point.X, point.Y + 12, 200, 100, m_ParentHandle, 0, 0, 0);
                SetWindowText(labelIntPtr, "К&одировка:");

                //Сделать шрифт элемента с текстом "Кодировка:" как стандартный для Windows
                int font = SendMessage(dlgItemend, WM_GETFONT, 0, 0);
                SendMessage(labelIntPtr, WM_SETFONT, font, 0);

                //получение координат для вставки выпадающего списка кодировок на интерфейс OpenFileDialog
                int editend = GetDlgItem(m_ParentHandle, 1136);
                rct = new RECT();
                // The combo box takes its left edge and width from the control with ID 1136 (right
                // minus left in client coordinates) and sits 8 pixels below its bottom; the height
                // of 300 is the space for the opened list.
                GetWindowRect(editend, ref rct);
                point = new POINT();
                point.X = rct.Left;
                point.Y = rct.Bottom;
                ScreenToClient(m_ParentHandle, ref point);
                POINT point2;
                point2 = new POINT();
                point2.X = rct.Right;
                point2.Y = rct.Top;
                ScreenToClient(m_ParentHandle, ref point2);

                //создание окна типа выпадающий список внутри родительского окна (с наследованием параметров отображения родительского окна) 
                //с размерами и координатами соответствующими отображению внутри окна OpenFileDialog
                int comboIntPtr = CreateWindowEx(0, "ComboBox", "mycombobox", CBS_DROPDOWNLIST | CBS_HASSTRINGS | WS_CHILD | WS_VISIBLE | WS_TABSTOP, point.X, point.Y + 8, point2.X - point.X, 300, m_ParentHandle, 0, 0, 0);

                //Сделать элементы списка с кодировками как стандартные для Windows
                SendMessage(comboIntPtr, WM_SETFONT, font, 0);

                //заполнение выпадающего списка кодировками
                foreach (EncodingInfo item in awailableEncodings)
                {
                    // Items are added in the same order as awailableEncodings, so a combo index
                    // equals an index into that array.
                    SendMessage(comboIntPtr, CB_ADDSTRING, 0, item.DisplayName);
                }

                //установка начального выбранного значения выпадающего списка кодировок на интерфейс OpenFileDialog
                SendMessage(comboIntPtr, CB_SETCURSEL, m_EncodingType, 0);
         
                // The handles are kept for the later WM_NOTIFY and WM_DESTROY messages; they stay
                // 0 until WM_INITDIALOG has run.
                m_LabelHandle = labelIntPtr;
                m_ComboHandle = comboIntPtr;
            }
            else if (msg == WM_NOTIFY)
            {
                //при клике по кнопке сохранить сохраняем выбранный в выпадающем списке тип кодировки
                m_EncodingType = SendMessage(m_ComboHandle, CB_GETCURSEL, 0, 0);
            }
            else if (msg == WM_DESTROY)
            {
                //при закрытии диалогового окна - удаляем наследуемые из родительского окна элементы
                if (m_ComboHandle != 0) DestroyWindow(m_ComboHandle);
                if (m_LabelHandle != 0) DestroyWindow(m_LabelHandle);
            }
            // Returning 0 lets the dialog run its default handling for every message.
            return 0;
        }

        /// <summary>
        /// m_EncodingType is shared by the EncodingType property and HookProc; the two handles are
        /// only valid between WM_INITDIALOG and WM_DESTROY.
        /// </summary>
        private int m_LabelHandle, m_ComboHandle, m_EncodingType;

        //необходимые дял работы методы
        const int OFN_ENABLEHOOK = 0x00000020;
        const int OFN_EXPLORER = 0x80000;
        const int OFN_FILEMUSTEXIST = 0x00001000;
        const int OFN_HIDEREADONLY = 0x00000004;
        const int OFN_CREATEPROMPT = 0x00002000;
        const int OFN_NOTESTFILECREATE = 0x00010000;
        const int OFN_OVERWRITEPROMPT = 0x00000002;
        const int OFN_PATHMUSTEXIST = 0x00000800;
        const int SWP_NOSIZE = 1;
        const int SWP_NOMOVE = 2;
        const int SWP_NOZORDER = 4;
        const int WM_INITDIALOG = 0x0110;
        const int WM_DESTROY = 0x0002;
        const int WM_SETFONT = 0x0030;
        const int WM_GETFONT = 0x0031;
        const int CBS_DROPDOWNLIST = 0x3;
        const int CBS_HASSTRINGS = 0x200;
        const int CB_ADDSTRING = 0x0143;
        const int CB_SETCURSEL = 0x014E;
        const int CB_GETCURSEL = 0x0147;
        const uint WS_VISIBLE = 0x10000000;
        const uint WS_CHILD = 0x40000000;
        const uint WS_TABSTOP = 0x10000;
        const int CDN_FILEOK = -606;
        const int WM_NOTIFY = 0x00004E;
        [DllImport("Comdlg32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetOpenFileName(ref OPENFILENAME lpofn);
        [DllImport("Comdlg32.dll")]
        private static extern int CommDlgExtendedError();
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(int hWnd, int hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(int hWnd, ref RECT lpRect);
        [DllImport("user32.dll")]
        private static extern int GetParent(int hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool SetWindowText(int hWnd, string lpString);
        [DllImport("user32.dll")]
        private static extern int SendMessage(int hWnd, int Msg, int wParam, int lParam);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int SendMessage(int hWnd, int Msg, int wParam, string lParam);
        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(int hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetDlgItem(int hDlg, int nIDDlgItem);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int CreateWindowEx(
                int dwExStyle,
                string lpClassName, // class name
                string lpWindowName, // window name
                uint dwStyle, // window style
                int x, // horizontal position of window
                int y, // vertical position of window
                int nWidth, // window width               
                int nHeight, // window height           
                int hWndParent, // handle to parent// window
                int hMenu, // menu handle or child identifier
                int hInstance, // handle to application instance
                int lpParam
        );
        [DllImport("user32.dll")]
        private static extern bool ScreenToClient(int hWnd, ref POINT lpPoint);
        [DllImport("User32.Dll")]
        private static extern System.IntPtr GetActiveWindow();

        //диалоговое окно OpenFileDialog с поддержкой интерфейса для включения кодировок и обработкой выбранного значения текущей кодировки
        public DialogResult ShowDialog()
        {
            // Builds the Win32 structure from the current properties; the hook reads and writes
            // instance fields, so one instance should not show two dialogs at once.
            OPENFILENAME ofn = new OPENFILENAME();

            ofn.lStructSize = Marshal.SizeOf(ofn);
            // The dialog expects name/pattern pairs separated by null characters with a double
            // null at the end, e.g. "XML|*.xml" becomes "XML\0*.xml\0", and the marshalled string
            // adds the final terminator.
            ofn.lpstrFilter = m_Filter.Replace('|', '\0') + "\0";
            // The 512 trailing spaces reserve buffer room for the selected path, and nMaxFile
            // reports that full length to the dialog.
            ofn.lpstrFile = m_FileName + new string(' ', 512);
            ofn.nMaxFile = ofn.lpstrFile.Length;
            ofn.lpstrFileTitle = Path.GetFileName(m_FileName) + new string(' ', 512);
            ofn.nMaxFileTitle = ofn.lpstrFileTitle.Length;
            ofn.lpstrTitle = "Открыть";
            ofn.lpstrDefExt = m_DefaultExt;

            // Owning the dialog by the active window keeps it modal to that window.
            ofn.hwndOwner = GetActiveWindow();
            ofn.Flags = OFN_EXPLORER | OFN_NOTESTFILECREATE | OFN_PATHMUSTEXIST | OFN_ENABLEHOOK | OFN_HIDEREADONLY | OFN_OVERWRITEPROMPT;
            // Only OFN_ENABLEHOOK together with OFN_EXPLORER makes the dialog call HookProc as an
            // Explorer-style child hook.
            ofn.lpfnHook = new OFNHookProcDelegate(HookProc);

            // On non-NT platforms the size is reduced by 12 bytes, hiding the last three 4-byte
            // fields (pvReserved, dwReserved, FlagsEx) from the API.
            if (Environment.OSVersion.Platform != System.PlatformID.Win32NT)
                ofn.lStructSize -= 12;

            if (!GetOpenFileName(ref ofn))
            {
                // An extended error of 0 means the user dismissed the dialog, which maps to
                // Cancel; any other code becomes an exception carrying that code.
                int error = CommDlgExtendedError();

                if (error != 0)
                    throw new System.ApplicationException("Couldn't show file open dialog - "
                            + error.ToString());
                else
                    return DialogResult.Cancel;
            }

            // The path the dialog wrote into the buffer becomes the new FileName; the encoding
            // choice is already in m_EncodingType through the hook.
            m_FileName = ofn.lpstrFile;
            return DialogResult.OK;
        }

        #region структуры
        /// <summary>
        /// Field order matches the Win32 RECT and POINT layouts that GetWindowRect and
        /// ScreenToClient fill in.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        };

        private struct POINT
        {
            public int X;
            public int Y;
        };

        private struct NMHDR
        {
            public int HwndFrom;
            public int IdFrom;
            public int Code;
        };

        /// <summary>
        /// Signature of the hook that the dialog calls through lpfnHook; HookProc is passed as this
        /// delegate.
        /// </summary>
        private delegate int OFNHookProcDelegate(int hdlg, int msg, int wParam, int lParam);

        /// <summary>
        /// Sequential layout in the Win32 OPENFILENAME field order; CharSet.Auto selects the
        /// wide-character form on NT, matching GetOpenFileName's CharSet.Auto import.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct OPENFILENAME
        { 
            public int lStructSize;
            public System.IntPtr hwndOwner;
            public int hInstance;
            [MarshalAs(UnmanagedType.LPTStr)] public string lpstrFilter;
            [MarshalAs(UnmanagedType.LPTStr)] public string lpstrCustomFilter;
            public int nMaxCustFilter;
            public int nFilterIndex;
            [MarshalAs(UnmanagedType.LPTStr)] public string lpstrFile; 
            public int nMaxFile;
            [MarshalAs(UnmanagedType.LPTStr)] public string lpstrFileTitle;
            public int nMaxFileTitle;
            [MarshalAs(UnmanagedType.LPTStr)] public string lpstrInitialDir;
            [MarshalAs(UnmanagedType.LPTStr)] public string lpstrTitle;
            public int Flags;
            public short nFileOffset;
            public short nFileExtension;
            [MarshalAs(UnmanagedType.LPTStr)] public string lpstrDefExt;
            public int lCustData;
            public OFNHookProcDelegate lpfnHook;
            [MarshalAs(UnmanagedType.LPTStr)] public string lpTemplateName;
            public int pvReserved;
            public int dwReserved;
            public int FlagsEx;
        }
        #endregion
    }
}
