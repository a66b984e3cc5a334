using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace TordaRa
{
    /// <summary>Déclarations Windows (user32, dwmapi, kernel32) : crochet clavier, capture, coins arrondis, origine des saisies.</summary>
    internal static class Native
    {
        public const int WH_KEYBOARD_LL = 13;
        public const int WM_KEYDOWN = 0x0100;
        public const int WM_SYSKEYDOWN = 0x0104;
        public const int VK_CONTROL = 0x11;
        public const uint LLKHF_INJECTED = 0x10;
        public const uint LLKHF_ALTDOWN = 0x20;
        public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
        public delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);
        [StructLayout(LayoutKind.Sequential)]
        public struct KBDLLHOOKSTRUCT { public uint vkCode; public uint scanCode; public uint flags; public uint time; public IntPtr dwExtraInfo; }
        // Origine du message de saisie en cours (Windows 8 et suivants) : ProtectionInjection.
        public const int WM_NCMOUSEMOVE = 0x00A0, WM_NCXBUTTONDBLCLK = 0x00AD;
        public const int WM_KEYFIRST = 0x0100, WM_KEYLAST = 0x0109;
        public const int WM_MOUSEFIRST = 0x0200, WM_MOUSELAST = 0x020E;
        public const int IMO_INJECTED = 0x02;
        [StructLayout(LayoutKind.Sequential)]
        public struct INPUT_MESSAGE_SOURCE { public int deviceType; public int originId; }
        [DllImport("user32.dll")] public static extern bool GetCurrentInputMessageSource(out INPUT_MESSAGE_SOURCE inputMessageSource);
        [DllImport("user32.dll", SetLastError = true)] public static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll", SetLastError = true)] public static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vKey);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr GetModuleHandle(string lpModuleName);
        [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);
        [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        // Partage d'écran (Capteur.cs) : saisie injectée, bureau d'entrée et Ctrl+Alt+Suppr.
        public const uint INPUT_MOUSE = 0;
        public const uint INPUT_KEYBOARD = 1;
        public const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
        public const uint KEYEVENTF_KEYUP = 0x0002;
        public const uint KEYEVENTF_UNICODE = 0x0004;
        public const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
        public const uint MOUSEEVENTF_LEFTUP = 0x0004;
        public const uint MOUSEEVENTF_RIGHTDOWN = 0x0008;
        public const uint MOUSEEVENTF_RIGHTUP = 0x0010;
        public const uint MOUSEEVENTF_MIDDLEDOWN = 0x0020;
        public const uint MOUSEEVENTF_MIDDLEUP = 0x0040;
        public const uint MOUSEEVENTF_WHEEL = 0x0800;
        public const uint MOUSEEVENTF_HWHEEL = 0x1000;
        public const uint MAPVK_VK_TO_VSC = 0;
        public const uint DESKTOP_READOBJECTS = 0x0001;
        public const int UOI_NAME = 2;
        [StructLayout(LayoutKind.Sequential)]
        public struct MOUSEINPUT { public int dx; public int dy; public uint mouseData; public uint dwFlags; public uint time; public IntPtr dwExtraInfo; }
        [StructLayout(LayoutKind.Sequential)]
        public struct KEYBDINPUT { public ushort wVk; public ushort wScan; public uint dwFlags; public uint time; public IntPtr dwExtraInfo; }
        [StructLayout(LayoutKind.Explicit)]
        public struct INPUTUNION { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
        [StructLayout(LayoutKind.Sequential)]
        public struct INPUT { public uint type; public INPUTUNION u; }
        [DllImport("user32.dll", SetLastError = true)] public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);
        [DllImport("user32.dll", SetLastError = true)] public static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] public static extern uint MapVirtualKey(uint uCode, uint uMapType);
        [DllImport("user32.dll", SetLastError = true)] public static extern IntPtr OpenInputDesktop(uint dwFlags, bool fInherit, uint dwDesiredAccess);
        [DllImport("user32.dll", SetLastError = true)] public static extern bool CloseDesktop(IntPtr hDesktop);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] public static extern bool GetUserObjectInformation(IntPtr hObj, int nIndex, [Out] byte[] pvInfo, uint nLength, out uint lpnLengthNeeded);
        [DllImport("sas.dll")] public static extern void SendSAS(bool AsUser);
    }

    /// <summary>
    /// Les fenêtres où répond la personne devant le poste (accord, bandeau) : le technicien qui
    /// pilote la souris et le clavier à distance ne doit pas pouvoir y cliquer ni y taper.
    /// </summary>
    internal static class ProtectionInjection
    {
        /// <summary>
        /// Mouse and keyboard messages for this window that Windows marks as injected (SendInput,
        /// which is how remote control reaches the desktop) are dropped before WPF sees them.
        /// Hardware input, and input from UIAccess tools such as the on-screen keyboard, still
        /// passes. Must be called on the window's thread.
        /// </summary>
        public static void Proteger(Window w)
        {
            // The handle exists once the window's source is initialized, usually after this call.
            IntPtr h = new WindowInteropHelper(w).Handle;
            w.SourceInitialized += delegate { h = new WindowInteropHelper(w).Handle; };
            ThreadMessageEventHandler filtre = delegate (ref MSG m, ref bool traite)
            {
                if (traite || h == IntPtr.Zero || m.hwnd != h) return;
                bool saisie = (m.message >= Native.WM_KEYFIRST && m.message <= Native.WM_KEYLAST)
                    || (m.message >= Native.WM_MOUSEFIRST && m.message <= Native.WM_MOUSELAST)
                    || (m.message >= Native.WM_NCMOUSEMOVE && m.message <= Native.WM_NCXBUTTONDBLCLK);
                if (saisie && Injectee()) traite = true;
            };
            // The thread filter runs before WPF's own keyboard processing and before dispatch.
            ComponentDispatcher.ThreadFilterMessage += filtre;
            w.Closed += delegate { ComponentDispatcher.ThreadFilterMessage -= filtre; };
        }

        /// <summary>
        /// Before Windows 8 the origin cannot be read, and the input passes.
        /// </summary>
        private static bool Injectee()
        {
            try
            {
                Native.INPUT_MESSAGE_SOURCE source;
                return Native.GetCurrentInputMessageSource(out source) && source.originId == Native.IMO_INJECTED;
            }
            catch { return false; }
        }
    }

    /// <summary>Tirages cryptographiques (mot de passe fixe proposé).</summary>
    internal static class Alea
    {
        private static readonly RandomNumberGenerator Source = RandomNumberGenerator.Create();

        /// <summary>
        /// A uniform integer from 0 to max - 1. Draws at or above the last whole multiple of max
        /// are drawn again, so that no value is more likely than another.
        /// </summary>
        public static int Entier(int max)
        {
            uint limite = uint.MaxValue - uint.MaxValue % (uint)max;
            var octets = new byte[4];
            uint v;
            do
            {
                lock (Source) Source.GetBytes(octets);
                v = BitConverter.ToUInt32(octets, 0);
            }
            while (v >= limite);
            return (int)(v % (uint)max);
        }
    }

    /// <summary>Connexion Bureau à distance d'une fiche du carnet RDP (Windows : cmdkey et mstsc).</summary>
    internal static class CarnetRdp
    {
        /// <summary>
        /// The account is stored for TERMSRV/hote (cmdkey), where mstsc looks for it, so the
        /// password never goes on mstsc's command line. Without a user name mstsc asks for the
        /// account itself. Throws when a program cannot be started.
        /// </summary>
        public static void Connecter(string hote, int port, string utilisateur, string domaine, string mdp)
        {
            if (!string.IsNullOrEmpty(utilisateur))
            {
                string compte = string.IsNullOrEmpty(domaine) ? utilisateur : domaine + "\\" + utilisateur;
                Lancer("cmdkey.exe", Citer("/generic:TERMSRV/" + hote) + " " + Citer("/user:" + compte) + " " + Citer("/pass:" + mdp), true);
            }
            Lancer("mstsc.exe", Citer("/v:" + hote + ":" + port), false);
        }

        private static void Lancer(string programme, string arguments, bool attendre)
        {
            var psi = new ProcessStartInfo(programme, arguments) { UseShellExecute = false, CreateNoWindow = true };
            using (Process p = Process.Start(psi))
            {
                // mstsc must find the account already stored.
                if (attendre) p.WaitForExit(10000);
            }
        }

        /// <summary>
        /// One argument between double quotes, as the C runtime splits a command line: a quote
        /// is escaped with a backslash, and backslashes before a quote are doubled.
        /// </summary>
        private static string Citer(string s)
        {
            var sb = new StringBuilder("\"");
            int barres = 0;
            foreach (char ch in s)
            {
                if (ch == '\\') { barres++; continue; }
                sb.Append('\\', ch == '"' ? barres * 2 + 1 : barres);
                barres = 0;
                sb.Append(ch);
            }
            return sb.Append('\\', barres * 2).Append('"').ToString();
        }
    }

    /// <summary>Liste qui défile dans une boîte de dialogue.</summary>
    internal static class Defiler
    {
        /// <summary>
        /// The vertical bar shows only when the list overflows, and rows take the viewport's
        /// width instead of growing past it.
        /// </summary>
        public static void Gerer(ScrollViewer sv)
        {
            sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        }
    }

    /// <summary>Un poste tel que le serveur le connaît : son identifiant dans le parc (s'il est déjà connu) et son numéro.</summary>
    internal sealed class PosteDistant
    {
        public string Bureau = "";
        public string NumeroDistant = "";
        public string Client = "";

        /// <summary>Le dossier client du poste, « À classer » quand il n'en a pas.</summary>
        public string ClientAffiche() { return Client.Trim().Length > 0 ? Client : "À classer"; }
    }
}
