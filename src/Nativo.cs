/*
 * Declares Win32 entry points and the constants passed to them. The structs are laid out field by
 * field like the native ones, so the marshaller can copy them across the call. None of these
 * declarations frees anything. Handles, device contexts and WTS buffers returned by these calls
 * stay with the caller, who must release each one with its partner here: CloseHandle, ReleaseDC,
 * DeleteDC, DeleteObject or WTSFreeMemory.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TieMark
{
    // Chamadas à API do Windows usadas pelo serviço (sessões, tokens, processos),
    // pelo overlay (janelas em camadas) e pela janela (console).
    internal static class Nativo
    {
        /// <summary>
        /// Extended window styles, OR-ed together and written with SetWindowLong at GWL_EXSTYLE.
        /// LAYERED plus TRANSPARENT lets mouse input pass through the window, TOOLWINDOW keeps it
        /// off the taskbar and Alt+Tab, and NOACTIVATE stops it from taking focus.
        /// </summary>
        public const int WS_EX_TOPMOST = 0x8;
        public const int WS_EX_TRANSPARENT = 0x20;
        public const int WS_EX_TOOLWINDOW = 0x80;
        public const int WS_EX_LAYERED = 0x80000;
        public const int WS_EX_NOACTIVATE = 0x8000000;
        public const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Shows a window without activating it, so focus stays where it was.
        /// </summary>
        public const int SW_SHOWNOACTIVATE = 4;
        /// <summary>
        /// SetWindowPos flags; NOSIZE and NOMOVE make it ignore the position and size arguments, so
        /// only the Z order and visibility change.
        /// </summary>
        public const int SWP_NOSIZE = 0x1;
        public const int SWP_NOMOVE = 0x2;
        public const int SWP_NOACTIVATE = 0x10;
        public const int SWP_SHOWWINDOW = 0x40;
        /// <summary>
        /// WM_CLOSE, and WM_SYSCOMMAND carrying SC_CLOSE, are the two messages by which a window is
        /// asked to close.
        /// </summary>
        public const int WM_CLOSE = 0x10;
        public const int WM_SYSCOMMAND = 0x112;
        public const int SC_CLOSE = 0xF060;
        /// <summary>
        /// Virtual-key code of the Print Screen key, read with GetAsyncKeyState.
        /// </summary>
        public const int VK_SNAPSHOT = 0x2C;

        /// <summary>
        /// Entries of the array WTSEnumerateSessions returns; pWinStationName points into that same
        /// buffer, so the name must be read before WTSFreeMemory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WTS_SESSION_INFO
        {
            public int SessionID;
            public IntPtr pWinStationName;
            public int State;
        }

        /// <summary>
        /// Field order and types follow the native STARTUPINFOW; cb must hold Marshal.SizeOf of
        /// this struct before the call, and the strings go as UTF-16 because of CharSet.Unicode.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        /// <summary>
        /// Filled by CreateProcessAsUser; both handles come back open and must each be closed with
        /// CloseHandle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)]
        public struct PONTO { public int x, y; }
        [StructLayout(LayoutKind.Sequential)]
        public struct TAMANHO { public int cx, cy; }
        /// <summary>
        /// Pack = 1 keeps the four bytes of BLENDFUNCTION contiguous; SourceConstantAlpha scales
        /// the whole bitmap's alpha from 0 to 255.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BLEND { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

        // ---------- kernel32 ----------
        [DllImport("kernel32.dll")]
        public static extern ulong GetTickCount64();
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool TerminateProcess(IntPtr processo, uint codigo);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr h, uint milissegundos);
        [DllImport("kernel32.dll")]
        public static extern uint SetErrorMode(uint modo);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ProcessIdToSessionId(int pid, out int sessao);
        /// <summary>
        /// Writes up to tamanho process ids into lista and returns how many processes share the
        /// console, which can exceed tamanho; zero means the call failed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint GetConsoleProcessList(uint[] lista, uint tamanho);

        // ---------- wtsapi32 ----------
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSEnumerateSessionsW")]
        public static extern bool WTSEnumerateSessions(IntPtr servidor, int reservado, int versao, out IntPtr info, out int quantos);
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
        public static extern bool WTSQuerySessionInformation(IntPtr servidor, int sessao, int classe, out IntPtr buffer, out int bytes);
        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr memoria);
        /// <summary>
        /// With esperar true the call returns only after the logoff has finished.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSLogoffSession(IntPtr servidor, int sessao, bool esperar);

        // ---------- advapi32 ----------
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr processo, uint acesso, out IntPtr token);
        /// <summary>
        /// nivel is the impersonation level and tipo the token type; CreateProcessAsUser needs a
        /// primary token.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateTokenEx(IntPtr token, uint acesso, IntPtr atributos, int nivel, int tipo, out IntPtr novo);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CreateRestrictedToken(IntPtr token, uint flags, uint nDesabilitar, IntPtr sidsDesabilitar,
            uint nPrivilegios, IntPtr privilegios, uint nRestritos, IntPtr sidsRestritos, out IntPtr novo);
        /// <summary>
        /// valor is passed by reference as one int with its byte size in tamanho, which suits token
        /// classes whose value is a single integer.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool SetTokenInformation(IntPtr token, int classe, ref int valor, int tamanho);
        /// <summary>
        /// The command line goes as a StringBuilder because CreateProcessW may write into that
        /// buffer, which a plain string cannot allow.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
        public static extern bool CreateProcessAsUser(IntPtr token, string aplicativo, StringBuilder linha, IntPtr atribProcesso,
            IntPtr atribThread, bool herdar, uint flags, IntPtr ambiente, string pasta, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

        // ---------- user32 ----------
        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();
        /// <summary>
        /// contexto is a pseudo-handle value defined by Windows, not a pointer to memory.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool SetProcessDpiAwarenessContext(IntPtr contexto);
        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr h, out RECT r);
        /// <summary>
        /// The W entry points; the extended style fits in 32 bits, so the Long forms also work in a
        /// 64-bit process.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        public static extern int GetWindowLong(IntPtr h, int indice);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        public static extern int SetWindowLong(IntPtr h, int indice, int valor);
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr h, int comando);
        /// <summary>
        /// depoisDe takes a window handle or a special value such as HWND_TOPMOST, which is
        /// (IntPtr)(-1).
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowPos(IntPtr h, IntPtr depoisDe, int x, int y, int cx, int cy, int flags);
        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr h, IntPtr dc);
        /// <summary>
        /// Copies the bitmap selected into dcOrigem onto the layered window at pos and size; chave
        /// is a color key and flags choose whether blend or key applies.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UpdateLayeredWindow(IntPtr h, IntPtr dcDestino, ref PONTO pos, ref TAMANHO tamanho, IntPtr dcOrigem,
            ref PONTO origem, int chave, ref BLEND blend, int flags);
        /// <summary>
        /// The high bit, 0x8000 in the returned short, is set while the key is held down.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int tecla);

        // ---------- gdi32 ----------
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr dc);
        /// <summary>
        /// Returns the object that was selected before, which should be selected back before
        /// DeleteDC.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr dc, IntPtr objeto);
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr objeto);
        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr dc);
    }
}
