using System;
using System.Runtime.InteropServices;

namespace TordaRa {
  // Annexe I.9 : crochet clavier bas niveau pendant la prise en main. Il retient les
  // raccourcis reserves de l'hote (touches Windows, Alt+Tab, Alt+Echap, Ctrl+Echap)
  // frappes physiquement, les transmet via le rappel fourni et les empeche d'aller
  // plus loin sur ce poste. Les frappes injectees passent sans etre retenues.
  internal sealed class CrochetClavier : IDisposable {
    IntPtr _crochet;
    readonly Native.HookProc _rappel;       // a garder : le GC ne doit pas le ramasser
    readonly Func<bool> _actif;             // vrai quand on retient les touches
    readonly Action<int, bool> _vers;       // transmission de la touche retenue

    public CrochetClavier(Func<bool> actif, Action<int, bool> vers) {
      _actif = actif;
      _vers = vers;
      _rappel = Rappel;
      // Thread 0 makes the hook global. The callback runs on this thread, which must pump
      // messages. If installation fails, the handle stays zero and Installe is false.
      _crochet = Native.SetWindowsHookEx(
        Native.WH_KEYBOARD_LL, _rappel, Native.GetModuleHandle(null), 0);
    }

    public bool Installe { get { return _crochet != IntPtr.Zero; } }

    IntPtr Rappel(int code, IntPtr w, IntPtr l) {
      try {
        // Negative codes must go straight to CallNextHookEx.
        if (code >= 0 && _actif()) {
          var k = (Native.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(l, typeof(Native.KBDLLHOOKSTRUCT));
          int vk = (int)k.vkCode;
          // Key-ups are retained too, so the far side also gets the release.
          bool bas = (int)w == Native.WM_KEYDOWN || (int)w == Native.WM_SYSKEYDOWN;
          bool injecte = (k.flags & Native.LLKHF_INJECTED) != 0;
          bool alt = (k.flags & Native.LLKHF_ALTDOWN) != 0;
          // Ctrl has no flag in the hook data, so its state is read directly.
          bool ctrl = (Native.GetAsyncKeyState(Native.VK_CONTROL) & 0x8000) != 0;
          bool reservee =
            // Touches Windows gauche et droite.
            vk == 0x5B || vk == 0x5C ||
            // Alt+Tab, Alt+Echap, Ctrl+Echap.
            (alt && (vk == 0x09 || vk == 0x1B)) ||
            (ctrl && vk == 0x1B);
          if (reservee && !injecte) {
            _vers(vk, bas);
            return (IntPtr)1; // la touche ne va pas plus loin sur ce poste
          }
        }
      } catch {}
      return Native.CallNextHookEx(_crochet, code, w, l);
    }

    public void Dispose() {
      if (_crochet != IntPtr.Zero) {
        Native.UnhookWindowsHookEx(_crochet);
        _crochet = IntPtr.Zero;
      }
    }
  }
}
