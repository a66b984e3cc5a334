using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace TordaRa
{
    // ÉBAUCHE : à remplacer (issue 8).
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
        [DllImport("user32.dll", SetLastError = true)] public static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll", SetLastError = true)] public static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vKey);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr GetModuleHandle(string lpModuleName);
        [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);
        [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
    }
    internal static class ProtectionInjection { public static void Proteger(Window w) { throw new NotImplementedException(); } }
    internal static class Alea { public static int Entier(int max) { throw new NotImplementedException(); } }
    internal static class CarnetRdp { public static void Connecter(string hote, int port, string utilisateur, string domaine, string mdp) { throw new NotImplementedException(); } }
    internal static class Defiler { public static void Gerer(ScrollViewer sv) { throw new NotImplementedException(); } }
    internal sealed class PosteDistant
    {
        public string Bureau = "";
        public string NumeroDistant = "";
        public string ClientAffiche() { throw new NotImplementedException(); }
    }
}
