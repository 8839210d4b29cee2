/*
 * Finds and closes a process's windows through user32 calls. EnumerateProcessWindowHandles
 * collects the windows of each thread in the process. FindWindowRetry polls that list for windows
 * whose title exactly equals a given name. CloseWindow sends WM_CLOSE to a handle, either blocking
 * or with a timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

using IntPtr = System.IntPtr;

namespace SetupLibrary
{
    class WindowHelper
    {
        private delegate bool EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "EnumThreadWindows")]
        private static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SendMessageTimeout", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessageTimeout(
                IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam, uint fuFlags, uint uTimeout, IntPtr lpdwResult);

        [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetWindowText(IntPtr hWnd, [Out] StringBuilder lpString, int nMaxCount);

        /// <summary>
        /// EnumThreadWindows visits each thread's top-level windows; the callback returns true so
        /// enumeration continues through all of them.
        /// </summary>
        internal static List<IntPtr> EnumerateProcessWindowHandles(Process process)
        {
            var handles = new List<IntPtr>();

            foreach (ProcessThread thread in process.Threads)
                EnumThreadWindows(thread.Id,
                    (hWnd, lParam) => { handles.Add(hWnd); return true; }, IntPtr.Zero);

            return handles;
        }

        internal static void CloseWindow(IntPtr hwnd, int timeout)
        {
            if (hwnd == IntPtr.Zero)
                return;

            uint WM_CLOSE = 0x0010;
            uint SMTO_ABORTIFHUNG = 0x0002;

            // A negative timeout sends WM_CLOSE with SendMessage, which blocks until the window
            // procedure returns.
            if (timeout < 0)
            {
                SendMessage(hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                return;
            }

            // Otherwise waits up to timeout milliseconds, returning early if the target thread is
            // hung; the reply is discarded.
            SendMessageTimeout(hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero, SMTO_ABORTIFHUNG,
                        (uint)timeout, IntPtr.Zero);
        }

        /// <summary>
        /// The buffer length counts the terminating null, so at most textLength - 1 characters come
        /// back; with 10, a 12-character title is cut to 9.
        /// </summary>
        internal static string GetWindowText(IntPtr hwnd, int textLength)
        {
            StringBuilder sb = new StringBuilder(textLength);
            GetWindowText(hwnd, sb, textLength);

            return sb.ToString();
        }

        /// <summary>
        /// Polls up to findRetry times, findInterval ms apart. Returns the handles from the first
        /// pass that finds an exact, case-sensitive title match, or an empty list. windowNameCount
        /// must exceed windowName's length, or truncated titles never match. A findRetry of zero or
        /// less returns an empty list immediately.
        /// </summary>
        internal static List<IntPtr> FindWindowRetry(
            Process process, string windowName,
            int windowNameCount, int findInterval, int findRetry)
        {
            List<IntPtr> ret = new List<IntPtr>();

            for (int i = 0; i < findRetry; i++)
            {
                var handleList = EnumerateProcessWindowHandles(process);
                foreach (IntPtr handle in handleList)
                {
                    var winName = GetWindowText(handle, windowNameCount);

                    if (winName.Equals(windowName))
                        ret.Add(handle);
                }

                if (ret.Count > 0)
                    break;

                // The delay also runs after the last unsuccessful pass, so a complete miss costs
                // findRetry times findInterval ms.
                Task.Delay(findInterval).Wait();
            }

            return ret;
        }
    }
}
