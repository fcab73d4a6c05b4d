using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace GoldRemote
{
    // ------------------------------------------------------------------ //
    //  Windows — sessões e processos para o serviço
    // ------------------------------------------------------------------ //
    static class W
    {
        const uint TOKEN_ALL_ACCESS = 0xF01FF;
        const int SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

        [DllImport("kernel32.dll")] public static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("advapi32.dll")] static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll")] static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attrs, int level, int type, out IntPtr dup);
        [DllImport("advapi32.dll")] static extern bool SetTokenInformation(IntPtr token, int cls, ref uint info, int len);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern bool CreateProcessAsUserW(IntPtr token, string app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit,
            uint flags, IntPtr env, string dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

        /// <summary>
        /// Starts commandLine as this service's account (LocalSystem) on the desktop of session sid,
        /// so the worker can draw its window and still reach the locked screen; 0 when it fails.
        /// </summary>
        public static int StartSystemInSession(uint sid, string commandLine, string workDir)
        {
            IntPtr tok, dup = IntPtr.Zero;
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ALL_ACCESS, out tok)) return 0;
            try
            {
                if (!DuplicateTokenEx(tok, TOKEN_ALL_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out dup)) return 0;
                if (!SetTokenInformation(dup, TokenSessionId, ref sid, 4)) return 0;
                STARTUPINFO si = new STARTUPINFO { lpDesktop = "winsta0\\default" };
                si.cb = Marshal.SizeOf(si);
                PROCESS_INFORMATION pi;
                if (!CreateProcessAsUserW(dup, null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, false, 0,
                    IntPtr.Zero, workDir, ref si, out pi)) return 0;
                CloseHandle(pi.hThread); CloseHandle(pi.hProcess);
                return pi.dwProcessId;
            }
            finally
            {
                if (dup != IntPtr.Zero) CloseHandle(dup);
                CloseHandle(tok);
            }
        }
    }
}
