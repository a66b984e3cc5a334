using System;
using System.Diagnostics;

namespace TordaRa
{
    /// <summary>
    /// Point d'entrée : chaque mode lancé par le programme lui-même a sa méthode, pour qu'un mode
    /// sans fenêtre WPF ne charge aucun type WPF.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Options o = Options.Lire(args);
            string exe = Process.GetCurrentProcess().MainModule.FileName;
            // Before anything shows the brand; the remembered id only counts for the installed copy.
            Marque.Initialiser(o.Arguments, exe, Installation.EstCible());
            if (o.MajPid > 0) return Maj.Finir(o.MajPid, o.MajCible, o.MajArguments);
            if (o.DesinstallerTout) return Setup.DesinstallerTout(o);
            if (o.Console) return Console(o);
            string invitation = CodeInvitation.Resoudre(o.Arguments, exe);
            if (invitation.Length > 0) return Invitation.MettreSousSupervision(o.Serveur.Length > 0 ? o.Serveur : Build.ServeurParDefaut, invitation, o.Silencieux);
            if (Setup.NomInstallateur()) return Setup.Lancer(o);
            return 0;
        }

        static int Console(Options o)
        {
            ConsoleOperateur.NettoyerVues();
            return ConsoleOperateur.Lancer(o);
        }
    }
}
