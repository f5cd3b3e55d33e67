/*
 * Shows a modal message box that closes itself after a timeout. The constructor starts a one-shot
 * timer and then blocks in MessageBox.Show until the box closes. When the timer fires on a
 * thread-pool thread, it looks up the box by its caption and sends it WM_CLOSE.
 */
namespace TaldaZo
{
    using System;
    using System.Threading;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    public class AutoClosingMessageBox
    {
        private System.Threading.Timer _timeoutTimer;
        private string _caption;
        private const int WM_CLOSE = 0x0010;

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(
            ref Guid gClass, string Enumerator, IntPtr hParent, uint nFlags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        private AutoClosingMessageBox(string text, string caption, bool bBtnPresent,
            MessageBoxButtons MsgButton, MessageBoxIcon MsgIcon, int timeout)
        {
            // A zero or negative timeout becomes 30000 ms, so Show("x", "y", 0) closes after 30
            // seconds.
            if (timeout <= 0)
                timeout = 30000;
            _caption = caption;
            // A period of Timeout.Infinite makes the timer fire only once, after the due time.
            _timeoutTimer = new System.Threading.Timer(OnTimerElapsed,
                null, timeout, Timeout.Infinite);

            if (bBtnPresent == true)
            {
                MessageBox.Show(text, caption, MsgButton, MsgIcon);
            }
            else
            {
                MessageBox.Show(text, caption);
            }
            // The box is closed, so the timer must not find a later box with the same caption.
            _timeoutTimer.Dispose();
        }

        public static void Show(string text, string caption, MessageBoxButtons MsgButton, MessageBoxIcon MsgIcon, int timeout)
        {
            new AutoClosingMessageBox(text, caption, true, MsgButton, MsgIcon, timeout);
        }

        public static void Show(string text, string caption, int timeout)
        {
            // These zero values are never used, because passing false makes the constructor call
            // the two-argument MessageBox.Show.
            MessageBoxButtons button = new MessageBoxButtons();
            MessageBoxIcon icon = new MessageBoxIcon();
            new AutoClosingMessageBox(text, caption, false, button, icon, timeout);
        }
        
        private void OnTimerElapsed(object state)
        {
            // A null class name makes FindWindow match on the window title alone, so the caption
            // is what identifies the box.
            IntPtr mbWnd = FindWindow(null, _caption);
            if (mbWnd != IntPtr.Zero)
                SendMessage(mbWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            // Disposed here too; if the user closed the box first, the constructor has already
            // disposed the timer and it does not fire.
            _timeoutTimer.Dispose();
        }
    }
}
