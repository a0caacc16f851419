/*
 * Wraps user32 calls to move the cursor to screen coordinates and to simulate a left-button press
 * and release there.
 */
using System.Runtime.InteropServices;
namespace Welverio.CB.XBRL_Converter.Helpers
{
    public static class MouseControlHelper
    {
        public const int MOUSEEVENTF_LEFTDOWN = 0x02;
        public const int MOUSEEVENTF_LEFTUP = 0x04;

        [DllImport("user32.dll")]
        static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        public static extern void mouse_event(int dwFlags, int dx, int dy, int cButtons, int dwExtraInfo);

        public static void LeftMouseClick(int xpos, int ypos)
        {
            // The cursor is positioned first, then the down and up events together form a single
            // click at that point.
            SetCursorPos(xpos, ypos);
            mouse_event(MOUSEEVENTF_LEFTDOWN, xpos, ypos, 0, 0);
            mouse_event(MOUSEEVENTF_LEFTUP, xpos, ypos, 0, 0);
        }
    }
}
