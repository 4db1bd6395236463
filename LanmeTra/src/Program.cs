/*
 * Starts the Windows Forms application so that only one copy runs. A named mutex decides whether
 * this process is the first; a later process broadcasts a registered window message and exits
 * without a window. The first process then calls the licence check and runs MainForm, owning the
 * mutex until the message loop ends.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace LanmeTra
{
    internal static class Program
    {
        /// <summary>
        /// Kept in a field so Main can dispose it once the message loop returns.
        /// </summary>
        private static Mutex _singleInstanceMutex;

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Checked before anything else runs; a second copy only posts the message and quits.
            if (!AcquireSingleInstance())
            {
                SingleInstanceMessenger.NotifyExistingInstance();
                return;
            }

            if (!LicenseManager.EnsureLicensed()) return;

            using (_singleInstanceMutex)
            {
                Application.Run(new MainForm());
            }
        }

        private static bool AcquireSingleInstance()
        {
            string identity = "MelraFen 2026 Free".Replace(" ", "");
            bool createdNew;
            // Asks for ownership on creation; createdNew is false when a process already holds
            // this name.
            _singleInstanceMutex = new Mutex(true, @"MelraFen2026.SingleInstance." + identity, out createdNew);
            return createdNew;
        }
    }

    internal static class SingleInstanceMessenger
    {
        private const int HWND_BROADCAST = 0xffff;
        private static readonly int MessageId = RegisterWindowMessage(@"MelraFen2026.BringToFront.MelraFen 2026 Free");

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public static int BringToFrontMessageId
        {
            get { return MessageId; }
        }

        public static void NotifyExistingInstance()
        {
            // RegisterWindowMessage returns 0 on failure, and then nothing is posted.
            // HWND_BROADCAST posts to every top-level window, which can recognise the message by
            // BringToFrontMessageId.
            if (MessageId == 0) return;
            PostMessage(new IntPtr(HWND_BROADCAST), MessageId, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
