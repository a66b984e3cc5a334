using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace TordaRa
{
    /// <summary>Instruments communs des fenêtres de l'agent : accès aux éléments, horloge monotone et barre commune (§15).</summary>
    internal static class UiOutils
    {
        /// <summary>Accès court aux éléments d'une fenêtre : un nom de moins de partout, autant introuvable qu'avant.</summary>
        public static T F<T>(Window fen, string nom) where T : class { return fen.FindName(nom) as T; }

        /// <summary>L'heure monotone, en millisecondes : l'horloge du système recule quand le poste se corrige tout seul, pas elle.</summary>
        public static long Mono()
        {
            // GetTimestamp seul est un compteur routinier ; on le passe à l'unité décidée plutôt que de la refaire à chaque mesure.
            return Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency;
        }

        /// <summary>La barre commune (§15) : mêmes boutons et même logo partout, seul le titre change. Le reste reste au code-behind.</summary>
        public static void Barre(Window fen, string titre)
        {
            var logo = Ui.Logo();
            fen.Icon = Ui.Icone();
            // L'écran verrouillé n'a pas de bandeau : il est facultatif.
            var logoImage = F<Image>(fen, "Logo");
            if (logoImage != null) logoImage.Source = logo;
            // Titre, BtnReduire and BtnFermer are required. A window without one of them throws
            // here, unlike Logo.
            F<TextBlock>(fen, "Titre").Text = titre;
            fen.Title = titre + " - " + TordaRa.Marque.Nom;
            // The handlers are added, not replaced, so calling Barre twice on the same window
            // wires each button twice.
            F<Button>(fen, "BtnReduire").Click += (s, e) => fen.WindowState = WindowState.Minimized;
            F<Button>(fen, "BtnFermer").Click += (s, e) => fen.Close();
        }

        /// <summary>Une fenêtre hors de la vue du technicien : celui qui partage avec Teams, Meet ou Zoom ne voit pas le mot demandé.</summary>
        public static void ExclureDeLaCapture(Window fen)
        {
            // The handle only exists once the source is initialized, so this must be wired before
            // the window is shown, or the event is missed.
            fen.SourceInitialized += (s, e) =>
            {
                var h = new WindowInteropHelper(fen).Handle;
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORDARA_RUN")))
                {
                    // A failure is swallowed: the window still opens, just without the display
                    // affinity.
                    try { Native.SetWindowDisplayAffinity(h, Native.WDA_EXCLUDEFROMCAPTURE); }
                    catch { }
                }
            };
            // This runs immediately, not in the SourceInitialized handler.
            ProtectionInjection.Proteger(fen);
        }
    }
}
