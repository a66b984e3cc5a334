using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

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
            if (o.InstallerService) return ServiceHote.Installer();
            if (o.DesinstallerService) return ServiceHote.Desinstaller();
            if (o.Service) return ServiceHote.Executer();
            if (o.Console) return Console(o);
            string invitation = CodeInvitation.Resoudre(o.Arguments, exe);
            if (invitation.Length > 0) return Invitation.MettreSousSupervision(o.Serveur.Length > 0 ? o.Serveur : Build.ServeurParDefaut, invitation, o.Silencieux);
            if (Setup.NomInstallateur()) return Setup.Lancer(o);
            return Agent(o);
        }

        static int Console(Options o)
        {
            ConsoleOperateur.NettoyerVues();
            return ConsoleOperateur.Lancer(o);
        }

        /// <summary>Les mises à jour automatiques sont cherchées une fois par jour, hors session.</summary>
        static readonly TimeSpan PeriodeMaj = TimeSpan.FromHours(24);
        static readonly object VerrouMaj = new object();

        /// <summary>
        /// L'agent : Config, Relais, Controleur, puis les fenêtres et l'icône (AgentFenetres), ou rien
        /// d'autre avec --sans-ui. This method names no WPF type, so the --sans-ui path runs under
        /// Mono. One agent per session: Installation.HoteEnCours looks for this lock.
        /// </summary>
        static int Agent(Options o)
        {
            using (Mutex verrou = new Mutex(false, Installation.NomVerrou("TordaRaHote")))
            {
                bool pris;
                // An agent restarted in the background (update, enrolment) waits for the one it
                // replaces to exit; another start leaves at once.
                try { pris = verrou.WaitOne(o.Background || o.ApresMaj ? 10000 : 0); }
                catch (AbandonedMutexException) { pris = true; }
                if (!pris) { Journal.Ecrire("agent déjà en cours : ce lancement s'arrête"); return 0; }
                try
                {
                    Maj.Nettoyer();
                    if (o.ApresMaj) Journal.Ecrire("agent relancé après la mise à jour");
                    Config cfg = Config.Charger();
                    if (o.Serveur.Length > 0) cfg.Serveur = o.Serveur;
                    Relais relais = new Relais(cfg);
                    Controleur c = new Controleur(relais, cfg, cfg.Enrole);
                    string apres = ArgumentsApresMaj(o);
                    c.MajMaintenant = () => ThreadPool.QueueUserWorkItem(_ => MettreAJour(c, apres));
                    ManualResetEvent fin = new ManualResetEvent(false);
                    c.Quitter += () => fin.Set();
                    relais.Demarrer(c, o.SansUi);
                    // Right after an update the next search waits a full period.
                    DateTime prochaine = DateTime.UtcNow + (o.ApresMaj ? PeriodeMaj : TimeSpan.Zero);
                    using (new Timer(_ =>
                    {
                        if (!cfg.MajAuto || DateTime.UtcNow < prochaine || relais.Spectateurs > 0) return;
                        prochaine = DateTime.UtcNow + PeriodeMaj;
                        MettreAJour(c, apres);
                    }, null, 5000, 60000))
                    {
                        if (o.SansUi) fin.WaitOne();
                        else
                        {
                            try { AgentFenetres(relais, c, o); }
                            catch (Exception e) when (e is TypeLoadException || e is System.IO.FileNotFoundException)
                            {
                                // Without WPF (Mono) the agent stays reachable, with no window nor icon.
                                Journal.Ecrire("fenêtres de l'agent impossibles : " + e.Message);
                                fin.WaitOne();
                            }
                        }
                    }
                    relais.Arreter();
                    return 0;
                }
                finally { verrou.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// The window thread (FenetreApp) and the tray icon (Barre) on this thread: --ouvrir or a
        /// plain start opens the main window, --background only shows the icon. An enrolled post or
        /// a --background start keeps the icon when the window closes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AgentFenetres(Relais relais, Controleur c, Options o)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            FenetreApp fenetres = new FenetreApp(c);
            Barre barre = new Barre(relais, c, fenetres, o.Background || c.Hote, c.Hote);
            // Quitter comes from another thread: the message loop is ended on its own.
            SynchronizationContext ui = SynchronizationContext.Current;
            c.Quitter += () => ui.Post(_ => barre.ExitThread(), null);
            if (o.Ouvrir || !o.Background) fenetres.Ouvrir("");
            System.Windows.Forms.Application.Run(barre);
            fenetres.Arreter();
        }

        /// <summary>The arguments this agent was started with, replayed after an update, in the background.</summary>
        static string ArgumentsApresMaj(Options o)
        {
            List<string> a = new List<string> { "--background" };
            foreach (string x in o.Arguments)
            {
                string bas = (x ?? "").ToLowerInvariant();
                if (bas == "--background" || bas == "--ouvrir" || bas == "--apres-maj") continue;
                a.Add(x.IndexOf(' ') >= 0 ? "\"" + x + "\"" : x);
            }
            return string.Join(" ", a);
        }

        /// <summary>
        /// As ConsoleOperateur.Lancer does for the console: Maj.Verifier, Recuperer, then Appliquer
        /// on this executable (--maj-finir, which restarts it with --apres-maj) and this agent
        /// quits. MajEtat and MajDisponible are what the window shows. One search at a time.
        /// </summary>
        static void MettreAJour(Controleur c, string apres)
        {
            if (!Monitor.TryEnter(VerrouMaj)) return;
            try
            {
                c.MajEtat = "verification";
                Maj.Info i = Maj.Verifier(c.Serveur, "agent");
                if (i == null)
                {
                    c.MajDisponible = "";
                    c.MajEtat = Maj.Erreur.Length > 0 ? "erreur" : "a_jour";
                    return;
                }
                c.MajDisponible = i.Version;
                c.MajEtat = "installation " + i.Version;
                string chemin = Maj.Recuperer(c.Serveur, i);
                if (chemin != null && Maj.Appliquer(chemin, Process.GetCurrentProcess().MainModule.FileName, apres))
                {
                    Journal.Ecrire("mise à jour vers " + i.Version);
                    c.QuitterBientot();
                    return;
                }
                c.MajEtat = "erreur";
            }
            catch (Exception e) { Journal.Ecrire("mise à jour impossible : " + e.Message); c.MajEtat = "erreur"; }
            finally { Monitor.Exit(VerrouMaj); }
        }
    }
}
