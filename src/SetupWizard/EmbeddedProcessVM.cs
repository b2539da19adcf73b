/*
 * Starts the intl.cpl control panel applet when it is constructed, waits until it accepts input,
 * then keeps its process and main window handle. The user32 imports allow that window to be
 * reparented and resized. FryMeNow logs how many Rundll32 processes are running.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ToolControlDevice.SetupWizard
{
    public class EmbeddedProcessVM
    {
        Process mProcess;
        IntPtr mHandle;

        #region  Native

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32")]
        static extern IntPtr SetParent(IntPtr hWnd, IntPtr hWndParent);


        [DllImport("user32")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, int uFlags);


        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        #endregion
        
        public EmbeddedProcessVM()
        {
            ProcessStartInfo processStart = new ProcessStartInfo("intl.cpl");
            // Process.Start can return null when no new process is started. In that case mHandle
            // stays IntPtr.Zero.
            mProcess = Process.Start(processStart);
            if (mProcess == null)
                return;
            try
            {
                // Throws InvalidOperationException if the process has no message loop or has
                // already exited. The empty catch then leaves mHandle as IntPtr.Zero.
                mProcess.WaitForInputIdle();

                mHandle = mProcess.MainWindowHandle;
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void FryMeNow()
        {
            // The log gets only the count, not the process details.
            Process[] allRunningProcess = Process.GetProcessesByName("Rundll32");

            var fry = allRunningProcess.Length;
            Common.Log.Write((object)fry);
        }

        
    }
}
