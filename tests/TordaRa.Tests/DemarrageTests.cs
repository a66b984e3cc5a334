/*
 * Runs the packaged program's startup modes, each in a fresh home folder. These modes are console
 * install with relaunch and full uninstall, silent install from a setup-named copy, update
 * completion with --maj-finir, and branding from a cached marque.json. The server address points
 * at port 9 on the local host, so update checks fail without reaching anything. Results come from
 * the home's log, the install folder and the uninstall entry Mono keeps under .mono/registry. They
 * are polled because the relaunched copy keeps working after the first process exits.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TordaRa.Tests
{
    /// <summary>Les modes de Main, par le programme empaqueté tel que le README le démarre.</summary>
    public class DemarrageTests
    {
        const string Ferme = "http://127.0.0.1:9/postes";

        /// <summary>Mono réécrit values.xml à chaque enregistrement du registre, la copie installée comprise :
        /// on attend son contenu plutôt que de le lire une fois.</summary>
        static string Inscription(string maison)
        {
            string f = Path.Combine(maison, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "ralrenobridge", "values.xml");
            // A missing file reads as empty, which is what the uninstall test expects once the
            // entry is gone.
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        static int Executer(string arguments, string maison, string exe = null)
        {
            using (Process p = Programme.Lancer(arguments, maison, null, exe))
            {
                // Allows a minute for the process to end; the exit code is only read after that.
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
        }

        [Fact]
        public void LaConsoleSInstalleRelanceSaCopiePuisToutSeDesinstalle()
        {
            string maison = Programme.NouvelleMaison();
            string dossier = Programme.Dossier(maison);
            // The first run exits with 0 once it has installed and started its copy. The copy's
            // own log lines are awaited next.
            Assert.Equal(0, Executer("--console --serveur " + Ferme + " --sans-ui", maison));
            // The installed copy, started with the same arguments, logs its own run.
            Assert.True(Programme.Attendre(() => Programme.JournalDe(maison).Contains("ouverture ignorée (--sans-ui)")));
            Assert.Contains("installé : " + Path.Combine(dossier, "TordaRa.exe"), Programme.JournalDe(maison));
            Assert.Contains("recherche de mise à jour impossible", Programme.JournalDe(maison));
            // The uninstall entry must carry the command line that removes everything silently.
            Assert.True(Programme.Attendre(() => Inscription(maison).Contains("--desinstaller-tout --silencieux")), Inscription(maison));

            // The uninstall is run from the installed copy, not from the packaged program.
            Assert.Equal(0, Executer("--desinstaller-tout --silencieux", maison, Path.Combine(dossier, "TordaRa.exe")));
            Assert.Contains("RALRENO Bridge désinstallé", Programme.JournalDe(maison));
            Assert.Equal("", Inscription(maison));
            // cmd.exe waits about three seconds, then deletes the files and the folder.
            Assert.True(Programme.Attendre(() => !Directory.Exists(dossier)));
        }

        [Fact]
        public void UnPaquetNommeSetupInstalleEnSilenceEtLanceLaCopie()
        {
            string maison = Programme.NouvelleMaison();
            string dossier = Programme.Dossier(maison);
            Directory.CreateDirectory(dossier);
            File.WriteAllText(Path.Combine(dossier, "config.json"), "{\"serveur\":\"" + Ferme + "\"}");
            // The copy is named TordaRa-setup.exe. The config.json written beforehand supplies the
            // server, since no --serveur is passed.
            string setup = Path.Combine(maison, "TordaRa-setup.exe");
            File.Copy(Programme.Chemin, setup);
            try
            {
                Assert.Equal(0, Executer("--silencieux", maison, setup));
                Assert.True(File.Exists(Path.Combine(dossier, "TordaRa.exe")));
                Assert.True(Programme.Attendre(() => Programme.JournalDe(maison).Contains("installation terminée (silencieuse)")), Programme.JournalDe(maison));
                Assert.Contains("<value name=\"DisplayName\"", Inscription(maison));
                // The installed copy, started as the agent: no WPF here, so it goes on without windows.
                Assert.True(Programme.Attendre(() => Programme.JournalDe(maison).Contains("fenêtres de l'agent impossibles")));
            }
            finally { Programme.ArreterCopiesDe(dossier); }
        }

        [Fact]
        public void MajFinirRemplaceLaCibleEtLaRelance()
        {
            string maison = Programme.NouvelleMaison();
            string dossier = Programme.Dossier(maison);
            Directory.CreateDirectory(dossier);
            string nouveau = Path.Combine(dossier, "TordaRa.0.11.0.nouveau.exe");
            File.Copy(Programme.Chemin, nouveau);
            string cible = Path.Combine(dossier, "TordaRa.exe");
            // --maj-finir is given the target path and, after it, the arguments the relaunched
            // target runs with.
            Assert.Equal(0, Executer("--maj-finir 999999 \"" + cible + "\" --console --serveur " + Ferme + " --sans-ui", maison, nouveau));
            Assert.True(File.Exists(cible));
            // After the swap, the target exists and the temporary new copy is gone.
            Assert.False(File.Exists(nouveau));
            Assert.True(Programme.Attendre(() => Programme.JournalDe(maison).Contains("mise à jour appliquée : 0.10.58")), Programme.JournalDe(maison));
            Assert.True(Programme.Attendre(() => Programme.JournalDe(maison).Contains("ouverture ignorée (--sans-ui)")));
        }

        [Fact]
        public void LaMarqueEnCacheNommeLInstallation()
        {
            string maison = Programme.NouvelleMaison();
            string dossier = Programme.Dossier(maison);
            Directory.CreateDirectory(dossier);
            // The cached brand file is in the install folder before the run. --marque acme must
            // pick it up, and its name must label the uninstall entry.
            File.WriteAllText(Path.Combine(dossier, "marque.json"), "{\"id\":\"acme\",\"nom\":\"Acme Assistance\",\"couleur\":\"#3366FF\"}");
            Assert.Equal(0, Executer("--console --marque acme --serveur " + Ferme + " --sans-ui", maison));
            Assert.True(Programme.Attendre(() => Inscription(maison).Contains(">Acme Assistance</value>")), Inscription(maison));
            // The chosen brand id is written alone into marque-id.txt.
            Assert.Equal("acme", File.ReadAllText(Path.Combine(dossier, "marque-id.txt")));
        }
    }
}
