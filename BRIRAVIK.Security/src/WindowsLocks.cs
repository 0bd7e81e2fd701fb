/*
 * Installs a keyboard hook that swallows the Windows keys, Alt+Tab and Escape pressed without
 * Control, so those keys do not take the user out of the application. The static constructor
 * installs the hook the first time the class is touched, and captureKey runs for each key event,
 * returning 1 to stop a blocked key and passing every other key on through CallNextHookEx.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Forms;
using System.Windows.Input;

namespace BRIRAVIK.Security
{
    public static class WindowsLocks
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr SetWindowsHookEx(int id,LowLevelKeyboardProc callback, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr wp, IntPtr lp);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr GetModuleHandle(string name);
        [DllImport("user32.dll",CharSet = CharSet.Auto)]
        static extern short GetAsyncKeyState(Keys key);
        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        private static IntPtr ptrHook;
        /// <summary>
        /// Kept in a static field so the delegate handed to native code is not garbage-collected
        /// while the hook is installed; a collected delegate would leave the hook calling into
        /// freed memory.
        /// </summary>
        private static LowLevelKeyboardProc objKeyboardProcess;

        private struct KBDLLHOOKSTRUCT
        {
            public Keys key;
            public int scanCode;
            public int flags;
            public int time;
            public IntPtr extra;
        }

        static WindowsLocks()
        {
            ProcessModule objCurrentModule = Process.GetCurrentProcess().MainModule; //Get Current Module
            objKeyboardProcess = new LowLevelKeyboardProc(captureKey); //Assign callback function each time keyboard process
            ptrHook = SetWindowsHookEx(13, objKeyboardProcess, GetModuleHandle(objCurrentModule.ModuleName),0);
        }

        private static IntPtr captureKey(int nCode, IntPtr wp, IntPtr lp)
        {
            // A negative nCode means the event must be passed on untouched, so only non-negative
            // codes are inspected.
            if (nCode >= 0)
            {
                // lp points to memory owned by the system; PtrToStructure copies it into the
                // struct, whose field order must match the native layout for key and flags to read
                // correctly.
                KBDLLHOOKSTRUCT objKeyInfo = (KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lp, typeof(KBDLLHOOKSTRUCT));

                // Disabling Windows keys - because alt+escape still activates the taskbar

                if (objKeyInfo.key == Keys.RWin || objKeyInfo.key == Keys.LWin // Disable windows keys
                    || (objKeyInfo.key == Keys.Tab && HasAltModifier(objKeyInfo.flags)) //Disable alt+tab
                    || (objKeyInfo.key == Keys.Escape && (Keyboard.Modifiers & ModifierKeys.Control) == 0) //Disable escape without control
                   )
                {
                    // Returning a non-zero value without calling CallNextHookEx keeps the key from
                    // reaching other hooks and windows.
                    return (IntPtr)1; // Handled.
                }

            }
            return CallNextHookEx(ptrHook, nCode, wp, lp);
        }

        #region Win32_KeyDetection

        

        #region HelperFunctions
        private static bool HasAltModifier(int flags)
        {
            return (flags & 0x20) == 0x20;
        }
        #endregion

        #endregion
    }

}
