using System;
using System.Collections.Generic;

namespace TordaRa
{
    /// <summary>La ligne de commande, lue une fois au démarrage.</summary>
    internal sealed class Options
    {
        public string[] Arguments = new string[0];
        public string Serveur = "";
        public bool SansRun, SansUi, Silencieux, SansBureau, SansLancer;
        public bool Console, DesinstallerTout, Background, Ouvrir, ApresMaj;
        public bool InstallerService, DesinstallerService, Service;
        /// <summary>--maj-finir PID CIBLE ARGUMENTS… : PID 0 quand l'option est absente.</summary>
        public int MajPid;
        public string MajCible = "";
        public string MajArguments = "";

        /// <summary>
        /// Unknown arguments are ignored, so --invitation and --marque stay for CodeInvitation and
        /// Marque, which read Arguments themselves.
        /// </summary>
        public static Options Lire(string[] args)
        {
            Options o = new Options { Arguments = args ?? new string[0] };
            string[] a = o.Arguments;
            for (int i = 0; i < a.Length; i++)
            {
                switch ((a[i] ?? "").ToLowerInvariant())
                {
                    case "--serveur": if (i + 1 < a.Length) o.Serveur = a[++i].Trim(); break;
                    case "--sans-run": o.SansRun = true; break;
                    case "--sans-ui": o.SansUi = true; break;
                    case "--silencieux": o.Silencieux = true; break;
                    case "--sans-bureau": o.SansBureau = true; break;
                    case "--sans-lancer": o.SansLancer = true; break;
                    case "--console": o.Console = true; break;
                    case "--desinstaller-tout": o.DesinstallerTout = true; break;
                    case "--background": o.Background = true; break;
                    case "--ouvrir": o.Ouvrir = true; break;
                    case "--apres-maj": o.ApresMaj = true; break;
                    case "--installer-service": o.InstallerService = true; break;
                    case "--desinstaller-service": o.DesinstallerService = true; break;
                    case "--service": o.Service = true; break;
                    case "--maj-finir":
                        // Maj.Appliquer writes the pid, the target, then the arguments to replay.
                        if (i + 2 >= a.Length || !int.TryParse(a[i + 1], out o.MajPid)) break;
                        o.MajCible = a[i + 2];
                        List<string> suite = new List<string>();
                        for (int j = i + 3; j < a.Length; j++) suite.Add(a[j].IndexOf(' ') >= 0 ? "\"" + a[j] + "\"" : a[j]);
                        o.MajArguments = string.Join(" ", suite);
                        return o;
                }
            }
            return o;
        }
    }
}
