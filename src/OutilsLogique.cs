/*
 * Pure decision logic for the remote console tools. It checks a process before it may be stopped,
 * turns CPU-time deltas into whole-machine percentages, gives French messages for Windows service
 * errors, and validates the fields of incoming Json orders. MachineRedemarrage is a state machine
 * for remote restart. It goes from Repos to AttenteAccord, or straight to CompteARebours, then to
 * Lance. Every side effect goes through IRedemarrageEffets and the time is passed in by the
 * caller, so its deadlines only fire when Tick is called. ContexteOutils gathers the injectable
 * dependencies, with defaults that refuse restart and tools and send nothing.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TordaRa
{
    /// <summary>Processus système qu'on ne doit JAMAIS arrêter depuis la console.</summary>
    internal static class ProcessusProteges
    {
        /// <summary>
        /// The comparer ignores case, so names must first go through Normaliser. Some entries
        /// contain spaces and only match a name given exactly that way.
        /// </summary>
        private static readonly HashSet<string> Noms = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "system", "idle", "system idle process", "smss", "csrss", "wininit",
            "winlogon", "services", "lsass", "lsaiso", "registry", "memory compression",
            "secure system", "interrupts"
        };
        /// <summary>
        /// Only the part after the last slash or backslash is kept, and a trailing .exe in any case
        /// is dropped. For example, "C:\Windows\System32\LSASS.EXE" becomes "LSASS", which matches
        /// "lsass". A null name gives an empty string.
        /// </summary>
        public static string Normaliser(string nom)
        {
            string n = (nom ?? "").Trim();
            // Taking the larger of the two indexes means whichever separator comes last wins. The
            // result is -1 when there is neither, and then the whole name is kept.
            int s = Math.Max(n.LastIndexOf('\\'), n.LastIndexOf('/'));
            if (s >= 0) n = n.Substring(s + 1);
            if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 4);
            return n;
        }
        /// <summary>"" si l'arrêt du processus est autorisé, sinon le motif du refus.</summary>
        public static string Refus(int pid, string nom, int pidAgent)
        {
            // The checks run in order: pid validity, the agent itself, pid 4, then the name list.
            // An empty or unknown name passes, so the result is the empty string, meaning allowed.
            if (pid <= 0) return "Numéro de processus invalide.";
            if (pid == pidAgent) return "Refusé : c'est l'agent RALRENO Bridge lui-même (il coupe la prise en main).";
            if (pid == 4) return "Refusé : le processus 4 est le noyau de Windows (System).";
            string n = Normaliser(nom);
            if (Noms.Contains(n)) return "Refusé : « " + n + " » est un processus système critique (son arrêt fait tomber Windows).";
            return "";
        }
    }
    /// <summary>% CPU global d'un processus : deltaCPU(ms) / (deltaMur(ms) × coeurs) × 10000.</summary>
    internal static class CalculCpu
    {
        /// <summary>
        /// The result is hundredths of a percent, clamped to 0..10000. Example: 500 ms of CPU over
        /// 1000 ms of wall time on 4 cores gives 500 / 4000 × 10000 = 1250, which is 12.50 %. Zero
        /// or negative deltas, or fewer than one core, give 0.
        /// </summary>
        public static int Centiemes(double deltaCpuMs, double deltaMurMs, int coeurs)
        {
            if (deltaMurMs <= 0 || coeurs < 1 || deltaCpuMs <= 0) return 0;
            double c = deltaCpuMs / (deltaMurMs * coeurs) * 10000.0;
            return (int)Math.Max(0, Math.Min(10000, Math.Round(c)));
        }
    }
    /// <summary>Message clair (français) pour les erreurs Windows les plus fréquentes sur un service.</summary>
    internal static class ErreurService
    {
        /// <summary>
        /// Any code not listed falls back to "Erreur Windows" followed by the number.
        /// </summary>
        public static string Message(int codeWin32)
        {
            switch (codeWin32)
            {
                case 5:
                    return "Accès refusé : ce service demande des droits d'administrateur que l'agent n'a pas (il s'exécute avec le compte de l'utilisateur, sans élévation).";
                case 1060:
                    return "Ce service n'existe pas sur ce poste.";
                case 1056:
                    return "Le service est déjà démarré.";
                case 1062:
                    return "Le service n'est pas démarré.";
                case 1058:
                    return "Le service est désactivé : il ne peut pas être démarré.";
                case 1053:
                    return "Le service n'a pas répondu à temps.";
                case 1051:
                    return "D'autres services dépendent de celui-ci : arrêtez-les d'abord.";
                case 1061:
                    return "Le service est occupé (une opération est déjà en cours).";
                case 1052:
                    return "Cette opération n'est pas acceptée par ce service.";
                default:
                    return "Erreur Windows " + codeWin32 + ".";
            }
        }
    }
    /// <summary>Validation pure des ordres Json avant d'agir (WMI/service/terminal).</summary>
    internal static class OrdreOutil
    {
        /// <summary>
        /// The maximum terminal line length, counted on the raw text before line endings are
        /// normalized.
        /// </summary>
        public const int LigneMax = 1000;
        /// <summary>
        /// Only a whole number from 1 to int.MaxValue is accepted. Values such as 0, 12.5 or NaN
        /// return false and leave pid at 0.
        /// </summary>
        public static bool Pid(Dictionary<string, object> m, out int pid)
        {
            pid = 0;
            double v = Json.Nombre(m, "pid");
            if (v < 1 || v > int.MaxValue || v != Math.Floor(v)) return false;
            pid = (int)v;
            return true;
        }
        /// <summary>
        /// After trimming, the name must have 1 to 80 characters. A single control character, slash
        /// or backslash rejects the whole name, and the empty string signals the refusal.
        /// </summary>
        public static string NomService(Dictionary<string, object> m)
        {
            string n = Json.Chaine(m, "nom").Trim();
            if (n.Length == 0 || n.Length > 80) return "";
            foreach (char c in n) if (c < 0x20 || c == '/' || c == '\\') return "";
            return n;
        }
        /// <summary>
        /// Only the three exact lowercase verbs pass. "Start" or any other text gives "".
        /// </summary>
        public static string ActionService(Dictionary<string, object> m)
        {
            string a = Json.Chaine(m, "action");
            return (a == "start" || a == "stop" || a == "restart") ? a : "";
        }
        /// <summary>
        /// Lines are refused if they are empty, longer than LigneMax, contain control characters
        /// other than tab, CR or LF, or are whitespace only. Accepted lines always end with exactly
        /// one CRLF.
        /// </summary>
        public static string LigneTerminal(Dictionary<string, object> m)
        {
            string s = Json.Chaine(m, "texte");
            if (s.Length == 0 || s.Length > LigneMax) return "";
            foreach (char c in s)
                if (c < 0x20 && c != '\t' && c != '\r' && c != '\n') return "";
            if (s.Trim().Length == 0) return ""; // ligne blanche : rien à envoyer à cmd.exe
            // CRLF is replaced before lone CR so it does not become two line breaks. Example:
            // "dir\r\n\r\n" gives "dir\n\n", trimmed to "dir", returned as "dir\r\n". Likewise
            // "a\rb" becomes "a\r\nb\r\n".
            s = s.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n');
            return s.Replace("\n", "\r\n") + "\r\n";
        }
        /// <summary>Nom du technicien, sanitisé.</summary>
        public static string NomTechnicien(string de)
        {
            // Control characters, double quotes, backticks and percent signs are dropped. The
            // result is trimmed and cut to 60 characters. A null or fully stripped name becomes
            // "Un technicien".
            var sb = new StringBuilder();
            foreach (char c in de ?? "")
                if (c >= 0x20 && c != '"' && c != '`' && c != '%') sb.Append(c);
            string n = sb.ToString().Trim();
            if (n.Length > 60) n = n.Substring(0, 60);
            return n.Length > 0 ? n : "Un technicien";
        }
    }
    /// <summary>Moteur pur du redémarrage à distance : synchrone, le temps est passé en argument, les
    /// effets passent par l'interface. La visionneuse de la session active demande l'accord ; sans elle (écran
    /// verrouillé, personne devant) un compte à rebours direct de 15 s.</summary>
    internal sealed class MachineRedemarrage
    {
        /// <summary>
        /// Both delays are in seconds and are turned into milliseconds with 1000L, so the sum stays
        /// in long.
        /// </summary>
        public const int DelaiAccordS = 30;
        public const int CompteAReboursS = 15;
        private readonly IRedemarrageEffets _e;
        private EtatRedemarrage _etat = EtatRedemarrage.Repos;
        /// <summary>
        /// A single deadline serves both waiting states. It is overwritten when the accord turns
        /// into the countdown.
        /// </summary>
        private long _echeanceMs;
        private string _sp = "";
        private string _qui = "";
        public MachineRedemarrage(IRedemarrageEffets effets) { _e = effets; }
        public EtatRedemarrage Etat { get { return _etat; } }
        public string Demandeur { get { return _sp; } }

        /// <summary>
        /// A request is accepted only from Repos. Otherwise the new requester gets "impossible" and
        /// the current request is untouched. If SessionVisible throws, it counts as no viewer, so
        /// the countdown starts directly.
        /// </summary>
        public void Demander(string sp, string qui, long maintenantMs)
        {
            if (_etat != EtatRedemarrage.Repos)
            {
                _e.Annoncer(sp, "impossible", 0, "Un redémarrage est déjà demandé ou en cours sur ce poste.");
                return;
            }
            _sp = sp; _qui = OrdreOutil.NomTechnicien(qui);
            bool visionneuse;
            try { visionneuse = _e.SessionVisible(); } catch { visionneuse = false; }
            if (visionneuse)
            {
                _etat = EtatRedemarrage.AttenteAccord;
                // Example: a request at 1000 ms expires at 31000 ms, when Tick turns it into a
                // refusal.
                _echeanceMs = maintenantMs + DelaiAccordS * 1000L;
                if (!_e.DemanderAccord(_qui, DelaiAccordS)) { _etat = EtatRedemarrage.Repos; _e.Annoncer(sp, "impossible", 0, "La demande d'accord n'a pas pu être affichée sur le poste."); return; }
                _e.Annoncer(sp, "demande", 0, "En attente de l'accord de l'utilisateur du poste.");
            }
            else
                Compter(maintenantMs, "Personne n'est devant l'écran : redémarrage dans " + CompteAReboursS + " s.");
        }

        /// <summary>
        /// Ignored unless an accord is pending. The prompt is closed in both cases. On acceptance,
        /// the countdown runs from the acceptance time, not from the request time.
        /// </summary>
        public void Accord(bool oui, long maintenantMs)
        {
            if (_etat != EtatRedemarrage.AttenteAccord) return;
            _e.Fermer();
            if (!oui) { _e.Annoncer(_sp, "refuse", 0, "L'utilisateur du poste a refusé le redémarrage."); Remettre(); return; }
            _e.Annoncer(_sp, "accepte", 0, "L'utilisateur du poste a accepté.");
            Compter(maintenantMs, "Redémarrage dans " + CompteAReboursS + " s.");
        }

        public void Annuler()
        {
            // Cancelling applies only during the countdown. An accord wait ends through Accord,
            // Tick, Abandonner, VisionneusePartie or Revoquer.
            if (_etat != EtatRedemarrage.CompteARebours) return;
            _e.Fermer();
            _e.Annoncer(_sp, "refuse", 0, "Redémarrage annulé par l'utilisateur du poste.");
            Remettre();
        }

        /// <summary>Une attente d'accord demandée par ce même demandeur est abandonnée.</summary>
        public void VisionneusePartie(string sp)
        {
            // Only the requester that started the wait can end it this way. Another sp leaves it
            // pending.
            if (_etat == EtatRedemarrage.AttenteAccord && _sp == sp) { _e.Fermer(); Remettre(); }
        }

        /// <summary>Fermeture de session : l'attente est caduque.</summary>
        public void Abandonner()
        {
            if (_etat == EtatRedemarrage.AttenteAccord) { _e.Fermer(); Remettre(); }
        }

        /// <summary>La politique redémarrage=off arrive pendant l'attente/le compte à rebours : annoncer,
        /// fermer l'overlay du poste et repartir à vide.</summary>
        public void Revoquer()
        {
            // Has no effect in Repos or Lance. Once the restart has been launched, it can no
            // longer be revoked.
            if (_etat != EtatRedemarrage.AttenteAccord && _etat != EtatRedemarrage.CompteARebours) return;
            _e.Fermer();
            _e.Annoncer(_sp, "impossible", 0, "Le redémarrage à distance vient d'être interdit sur ce poste.");
            Remettre();
        }

        /// <summary>
        /// Deadlines are checked with &gt;=, so a tick exactly at the deadline fires. An accord
        /// that expires counts as a refusal.
        /// </summary>
        public void Tick(long maintenantMs)
        {
            if (_etat == EtatRedemarrage.AttenteAccord && maintenantMs >= _echeanceMs)
            {
                _e.Fermer();
                _e.Annoncer(_sp, "refuse", 0, "Pas de réponse sur le poste au bout de " + DelaiAccordS + " s : redémarrage refusé.");
                Remettre();
            }
            else if (_etat == EtatRedemarrage.CompteARebours && maintenantMs >= _echeanceMs)
            {
                // The state moves to Lance before Redemarrer is called, so later ticks do not
                // launch it again. The state only returns to Repos if Redemarrer throws.
                _etat = EtatRedemarrage.Lance;
                try { _e.Redemarrer(_qui); }
                catch (Exception ex) { _e.Fermer(); _e.Annoncer(_sp, "impossible", 0, "Le redémarrage a échoué : " + ex.Message); Remettre(); }
            }
        }

        /// <summary>
        /// State and deadline are set before the countdown is shown. If showing it fails, the
        /// caller's request is announced as impossible and everything is reset.
        /// </summary>
        private bool Compter(long maintenantMs, string message)
        {
            _etat = EtatRedemarrage.CompteARebours;
            _echeanceMs = maintenantMs + CompteAReboursS * 1000L;
            if (!_e.AfficherCompteARebours(_qui, CompteAReboursS))
            {
                _e.Annoncer(_sp, "impossible", 0, "Le compte à rebours n'a pas pu être affiché sur le poste : pas de redémarrage.");
                Remettre();
                return false;
            }
            _e.Annoncer(_sp, "en_cours", CompteAReboursS, message);
            return true;
        }

        /// <summary>
        /// Clears the requester and the technician name together with the state, so
        /// VisionneusePartie cannot match a stale sp.
        /// </summary>
        private void Remettre() { _etat = EtatRedemarrage.Repos; _sp = ""; _qui = ""; }
    }
    /// <summary>Dépendances injectables de l'outillage.</summary>
    internal sealed class ContexteOutils
    {
        /// <summary>
        /// By default, restart and tools are refused and Envoyer and Journal discard their input.
        /// EnArriere runs the action synchronously on the caller's thread, and Attendre blocks it.
        /// Poste and Redemarrage are not set here and stay null until assigned.
        /// </summary>
        public ContexteOutils()
        {
            RedemarrageAutorise = () => false;
            RedemarrageLance = () => { };
            OutilsAutorise = () => false;
            Envoyer = _ => { };
            Journal = _ => { };
            // The default time base is the monotonic clock, in milliseconds, which does not wrap.
            Maintenant = UiOutils.Mono;
            EnArriere = a => a();
            Attendre = ms => System.Threading.Thread.Sleep(ms);
            DebitTerminalParSeconde = 64000;
            RafaleTerminal = 64000;
        }
        public IPoste Poste;
        public IRedemarrageEffets Redemarrage;
        public int PidAgent;
        public Func<bool> RedemarrageAutorise; // politique poste redémarrage ≠ off
        public Action RedemarrageLance;         // le redémarrage part : l'hôte garde ce qu'il doit retrouver après
        public Func<bool> OutilsAutorise;
        public Action<Dictionary<string, object>> Envoyer;
        public Action<string> Journal;
        public Func<long> Maintenant;
        public Action<Action> EnArriere;
        public Action<int> Attendre;            // Thread.Sleep injectable, les tests n'attendent pas le vrai compte à rebours
        public int DebitTerminalParSeconde;
        public int RafaleTerminal;
    }
}
