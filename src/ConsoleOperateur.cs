using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace TordaRa
{
    /// <summary>
    /// Console opérateur : mode --console du même binaire, installé puis mis à
    /// jour, qui ouvre le Bridge dans une fenêtre applicative dédiée.
    /// </summary>
    internal static class ConsoleOperateur
    {
        /// <summary>Lancé depuis l'exe ZenvaTra.exe ?</summary>
        public static bool NomHeritage()
        {
            var chemin = Process.GetCurrentProcess().MainModule.FileName;
            return string.Equals(
                Path.GetFileNameWithoutExtension(chemin), "ZenvaTra",
                StringComparison.OrdinalIgnoreCase);
        }

        public static int Lancer(Options o)
        {
            var serveur = o.Serveur.Length > 0 ? o.Serveur : "https://bridge.example/postes";
            // These arguments are replayed to the installed copy or the updated binary, so it
            // starts in the same mode.
            var arguments = "--console"
                + (o.Serveur.Length > 0 ? " --serveur " + o.Serveur : "")
                + (o.SansRun ? " --sans-run" : "")
                + (o.SansUi ? " --sans-ui" : "");
            // When not running from the install target, copy there, start the copy with the same
            // arguments and exit. If installing fails, this process carries on from where it is.
            if (!Installation.EstCible())
            {
                try
                {
                    var source = Process.GetCurrentProcess().MainModule.FileName;
                    Installation.InstallerCopie();
                    if (!o.SansRun) Installation.DefinirRaccourcis(true, true);
                    // The source path is read before copying. Migration runs only when started as
                    // ZenvaTra.exe.
                    if (NomHeritage()) OublierAncienneApplication(source);
                    Process.Start(new ProcessStartInfo(Installation.Cible, arguments) { UseShellExecute = false });
                    return 0;
                }
                catch (Exception ex)
                {
                    Journal.Ecrire("installation impossible, lancement direct : " + ex.Message);
                }
            }
            Maj.Nettoyer();
            if (!Installation.HoteEnCours())
            {
                var maj = Maj.Verifier(serveur, "agent");
                // With no update or a failed download, chemin stays null and the console opens
                // normally.
                var chemin = maj == null ? null : Maj.Recuperer(serveur, maj);
                // When Appliquer succeeds, this process returns without opening the console.
                if (chemin != null && Maj.Appliquer(chemin, Installation.Cible, arguments))
                {
                    Journal.Ecrire("mise à jour vers " + maj.Version);
                    return 0;
                }
            }
            if (o.SansUi)
            {
                Journal.Ecrire("ouverture ignorée (--sans-ui) : " + Build.Version);
                return 0;
            }
            Ouvrir(serveur);
            return 0;
        }

        /// <summary>Ancien dossier %LOCALAPPDATA%\ZenvaTra : supprimé par un
        /// processus détaché qui attend quelques secondes (ce processus tourne
        /// encore depuis ce dossier). Échec journalisé.
        /// </summary>
        static void OublierAncienneApplication(string moi)
        {
            try
            {
                var dossier = Path.GetDirectoryName(moi);
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Delete only a folder named ZenvaTra under LocalApplicationData that does not
                // contain the install target. Its path must have no quote or percent, because it
                // is inserted into a quoted cmd.exe line.
                if (!string.Equals(Path.GetFileName(dossier), "ZenvaTra", StringComparison.OrdinalIgnoreCase)) return;
                if (!dossier.StartsWith(local, StringComparison.OrdinalIgnoreCase)) return;
                if (Installation.Cible.StartsWith(dossier + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
                if (dossier.IndexOfAny(new[] { '"', '%' }) >= 0) return;
                // ping -n 4 waits about three seconds, leaving time for this process to exit
                // before rmdir runs.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 4 >nul & rmdir /s /q \"" + dossier + "\"")
                {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                });
                Journal.Ecrire("migration depuis ZenvaTra : ancien dossier supprimé");
            }
            catch (Exception ex)
            {
                Journal.Ecrire("ancien dossier non supprimé : " + ex.Message);
            }
        }

        /// <summary>Ouvre Bridge dans la fenêtre applicative la plus dépouillée
        /// possible : Edge (--app) sinon navigateur par défaut.</summary>
        public static void Ouvrir(string serveur)
        {
            var url = (string.IsNullOrEmpty(serveur) ? "https://bridge.example/postes" : serveur).TrimEnd('/') + "/";
            var edge = Navigateur.TrouverEdge();
            try
            {
                if (edge != null)
                {
                    // A fixed Edge profile under Journal.Dossier, reused on every launch and
                    // separate from the user's own profile.
                    var profil = Path.Combine(Journal.Dossier, "profil");
                    Process.Start(new ProcessStartInfo(edge,
                        "--app=" + url + " --user-data-dir=\"" + profil + "\" --window-size=1360,860"
                        + " --no-first-run --no-default-browser-check --disable-extensions --disable-sync --force-dark-mode")
                    { UseShellExecute = false });
                }
                else
                {
                    // Without Edge, the URL goes through the shell and opens in the default
                    // browser.
                    Process.Start(url);
                }
            }
            catch (Exception ex)
            {
                Journal.Ecrire("ouverture de la console impossible : " + ex.Message);
                MessageBox.Show("Impossible d'ouvrir la console : " + ex.Message,
                    "RALRENO Bridge", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Fiche de l'appareil : fenêtre applicative Edge sur le serveur,
        /// l'identifiant et le mot de passe étant passés dans l'adresse.
        ///
        /// Profil Edge jetable, dans le dossier temporaire, distinct de celui de la
        /// console : la page se suffit à elle-même.
        /// </summary>
        public static void OuvrirVue(string serveur, string id, string mdp)
        {
            var edge = Navigateur.TrouverEdge();
            // id and password are escaped so that '&' or '#' in them cannot split the fragment.
            var url = (string.IsNullOrEmpty(serveur) ? "https://bridge.example/postes" : serveur).TrimEnd('/')
                + "/#join=" + Uri.EscapeDataString(id) + "&mdp=" + Uri.EscapeDataString(mdp);
            if (edge == null) { Process.Start(url); return; }
            // The "jalrodex-vue-" prefix is what NettoyerVues looks for.
            var profil = Path.Combine(Path.GetTempPath(), "jalrodex-vue-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Process.Start(new ProcessStartInfo(edge,
                "--app=" + url + " --user-data-dir=\"" + profil + "\" --window-size=1280,820"
                + " --no-first-run --no-default-browser-check --disable-extensions --disable-sync --force-dark-mode")
            { UseShellExecute = false });
        }

        /// <summary>Profils jetables de vue créés par OuvrirVue : supprimés
        /// s'ils ont plus de 24 h.</summary>
        public static void NettoyerVues()
        {
            try
            {
                foreach (var d in Directory.GetDirectories(Path.GetTempPath(), "jalrodex-vue-*"))
                {
                    try
                    {
                        // Age is taken from the creation time. Folders that cannot be deleted, for
                        // example while in use, are skipped silently.
                        if ((DateTime.UtcNow - Directory.GetCreationTimeUtc(d)).TotalHours > 24)
                            Directory.Delete(d, true);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
