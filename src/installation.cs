/*
 * Installs the program for the current user. It copies the running executable into Journal.Dossier
 * as TordaRa.exe, writes an uninstall entry and an optional Run value under HKCU, and creates
 * shortcuts through the WScript.Shell COM object. Enroler is the main path: it checks its input,
 * posts to the server's /enroll endpoint, builds a Config from the returned id and secret, stops
 * installed copies, copies itself, saves the config, creates shortcuts and startup, then launches
 * the installed copy. The TORDARA_RUN variable is read on every call to suffix registry names and
 * mutex names. The Retirer methods undo parts of this.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace TordaRa
{
    /// <summary>
    /// The uninstall entry sits under HKCU, so no elevation is needed. When TORDARA_RUN is set,
    /// its value suffixes this key, the Run value and the mutex names, so such a run keeps its own
    /// entries apart from the default ones.
    /// </summary>
    internal static class Inscription
    {
        /// <summary>
        /// Opened only under Registry.CurrentUser, so the entry is per user.
        /// </summary>
        private const string CleDesinstallation = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        public static string Nom
        {
            get
            {
                string run = Environment.GetEnvironmentVariable("TORDARA_RUN");
                if (!string.IsNullOrEmpty(run))
                    return "RALRENOBridge-" + run;
                return "RALRENOBridge";
            }
        }

        private static string Chemin
        {
            get { return CleDesinstallation + "\\" + Nom; }
        }

        /// <summary>
        /// Any failure while opening the key reads as "not present".
        /// </summary>
        public static bool Presente()
        {
            try
            {
                using (RegistryKey cle = Registry.CurrentUser.OpenSubKey(Chemin))
                {
                    return cle != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rewrites every value on each call, so a new version or location replaces the old one.
        /// InstallDate is written only when missing, so reinstalling keeps the first date.
        /// EstimatedSize is in KB with a minimum of 1: 3,500,000 bytes gives 3417. If the size
        /// cannot be read, that value is simply skipped.
        /// </summary>
        public static void Inscrire()
        {
            string cible = Installation.Cible;
            using (RegistryKey cle = Registry.CurrentUser.CreateSubKey(Chemin))
            {
                bool essai = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORDARA_RUN"));
                cle.SetValue("DisplayName", essai ? Marque.Nom + " (essai)" : Marque.Nom);
                cle.SetValue("DisplayVersion", Build.Version);
                cle.SetValue("Publisher", "DRALAREX");
                cle.SetValue("InstallLocation", Journal.Dossier);
                // The ",0" suffix points at the first icon in the executable. The uninstall
                // commands quote the path so that spaces in it survive.
                cle.SetValue("DisplayIcon", cible + ",0");
                cle.SetValue("UninstallString", "\"" + cible + "\" --desinstaller-tout");
                cle.SetValue("QuietUninstallString", "\"" + cible + "\" --desinstaller-tout --silencieux");
                cle.SetValue("NoModify", 1, RegistryValueKind.DWord);
                cle.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                try
                {
                    cle.SetValue("EstimatedSize", (int)Math.Max(1L, new FileInfo(cible).Length / 1024L), RegistryValueKind.DWord);
                }
                catch
                {
                }
                if (cle.GetValue("InstallDate") == null)
                    cle.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
        }

        /// <summary>
        /// A missing key is not an error because throwOnMissing is false, and every other failure
        /// is swallowed too.
        /// </summary>
        public static void Retirer()
        {
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(Chemin, false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Enroler converts all its failures into this type, so its message is the single error text a
    /// caller needs to show.
    /// </summary>
    internal sealed class ErreurInstallation : Exception
    {
        public ErreurInstallation(string message) : base(message)
        {
        }
    }

    internal static class Installation
    {
        /// <summary>
        /// A value here launches the installed copy with --background at user logon.
        /// </summary>
        private const string CleRun = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        /// <summary>
        /// Fixed names are kept next to the Marque-based names so shortcuts under either naming can
        /// be found and deleted. NomLienAncien is removed on every DefinirRaccourcis call.
        /// </summary>
        private const string NomLienDefaut = "RALRENO Bridge.lnk";
        private const string NomLienConsoleDefaut = "RALRENO Bridge - Console.lnk";
        private const string NomLienAncien = "RALRENO Assistance.lnk";
        /// <summary>Le serveur a refusé l'enrôlement (403).</summary>
        internal const string JetonRefuse = "Jeton d'enrôlement refusé.";

        /// <summary>
        /// Unlike Inscription.Nom, a TORDARA_RUN value is used as the whole Run value name, not as
        /// a suffix.
        /// </summary>
        public static string NomRun
        {
            get
            {
                string run = Environment.GetEnvironmentVariable("TORDARA_RUN");
                if (!string.IsNullOrEmpty(run))
                    return run;
                return "TordaRa";
            }
        }

        /// <summary>
        /// The Local\ prefix scopes the mutex to the current session. The TORDARA_RUN suffix
        /// matches the one on the registry names.
        /// </summary>
        public static string NomVerrou(string nom)
        {
            string run = Environment.GetEnvironmentVariable("TORDARA_RUN");
            return "Local\\" + nom + (string.IsNullOrEmpty(run) ? "" : "-" + run);
        }

        public static string Cible
        {
            get { return Path.Combine(Journal.Dossier, "TordaRa.exe"); }
        }

        /// <summary>
        /// Compares full paths without regard to case, matching Windows path rules, to tell whether
        /// the process is the installed copy.
        /// </summary>
        public static bool EstCible()
        {
            string courant = Process.GetCurrentProcess().MainModule.FileName;
            return string.Equals(Path.GetFullPath(courant), Path.GetFullPath(Cible), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks only that the value exists, not what command it holds. Errors count as inactive.
        /// </summary>
        public static bool DemarrageActif()
        {
            try
            {
                using (RegistryKey cle = Registry.CurrentUser.OpenSubKey(CleRun))
                {
                    return cle != null && cle.GetValue(NomRun) != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Enabling overwrites any previous command. Disabling ignores a missing value. Failures to
        /// open or create the key propagate to the caller.
        /// </summary>
        public static void DefinirDemarrage(bool actif)
        {
            using (RegistryKey cle = Registry.CurrentUser.CreateSubKey(CleRun))
            {
                if (actif)
                    cle.SetValue(NomRun, "\"" + Cible + "\" --background");
                else
                    cle.DeleteValue(NomRun, false);
            }
            Journal.Ecrire("démarrage avec Windows : " + (actif ? "activé" : "désactivé"));
        }

        private static string NomLien
        {
            get { return Marque.NomFichier() + ".lnk"; }
        }

        private static string NomLienConsole
        {
            get { return Marque.NomFichier() + " - Console.lnk"; }
        }

        /// <summary>
        /// TORDARA_LIENS redirects shortcuts to another folder. It also turns off desktop
        /// shortcuts, because DossierBureau then returns null.
        /// </summary>
        private static string DossierMenu()
        {
            string liens = Environment.GetEnvironmentVariable("TORDARA_LIENS");
            if (string.IsNullOrEmpty(liens))
                return Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            return liens;
        }

        private static string DossierBureau()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORDARA_LIENS")))
                return null;
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        /// <summary>
        /// Looks only in the menu folder and for the main shortcut, under either the branded or the
        /// default name. Console and desktop shortcuts are not checked.
        /// </summary>
        public static bool RaccourcisPresents()
        {
            return File.Exists(Path.Combine(DossierMenu(), NomLien)) || File.Exists(Path.Combine(DossierMenu(), NomLienDefaut));
        }

        /// <summary>
        /// A mutex with this name exists only while some process in the session holds it. The
        /// handle opened here is disposed at once so this check does not keep the mutex alive.
        /// </summary>
        public static bool HoteEnCours()
        {
            Mutex verrou;
            if (!Mutex.TryOpenExisting(NomVerrou("TordaRaHote"), out verrou))
                return false;
            verrou.Dispose();
            return true;
        }

        /// <summary>
        /// When already running as the installed copy, only the uninstall entry is refreshed.
        /// Otherwise the brand is recorded and the copy is overwritten. An IOException with an
        /// existing target, such as a copy locked by a running instance, keeps the old file and
        /// goes on. With no target, the exception is rethrown, and other exceptions propagate.
        /// </summary>
        public static void InstallerCopie()
        {
            if (EstCible())
            {
                Inscription.Inscrire();
                return;
            }
            Marque.MemoriserPourInstallation();
            Directory.CreateDirectory(Journal.Dossier);
            string courant = Process.GetCurrentProcess().MainModule.FileName;
            try
            {
                File.Copy(courant, Cible, true);
                Journal.Ecrire("installé : " + Cible);
            }
            catch (IOException)
            {
                if (!File.Exists(Cible))
                    throw;
                Journal.Ecrire("copie installée conservée (en cours d'utilisation)");
            }
            Inscription.Inscrire();
        }

        /// <summary>
        /// Uses late binding on the WScript.Shell ProgID, so no interop assembly is needed. Every
        /// shortcut points at Cible with its folder as working directory. Any failure is only
        /// logged, so a missing shortcut does not stop the install.
        /// </summary>
        private static void CreerLien(string chemin, string arguments, string description)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(chemin));
                Type typeShell = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(typeShell);
                object lien = typeShell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { chemin });
                Type typeLien = lien.GetType();
                typeLien.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lien, new object[] { Cible });
                typeLien.InvokeMember("Arguments", BindingFlags.SetProperty, null, lien, new object[] { arguments });
                typeLien.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lien, new object[] { Path.GetDirectoryName(Cible) });
                typeLien.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lien, new object[] { Cible + ",0" });
                typeLien.InvokeMember("Description", BindingFlags.SetProperty, null, lien, new object[] { description });
                typeLien.InvokeMember("Save", BindingFlags.InvokeMethod, null, lien, null);
            }
            catch (Exception e)
            {
                Journal.Ecrire("raccourci impossible : " + e.Message);
            }
        }

        /// <summary>
        /// The old-name shortcut is removed first in both folders. Disabling deletes all four
        /// current and default names. Enabling under an active Marque first deletes the default
        /// names, then creates both menu shortcuts. The desktop gets only the main shortcut, and
        /// only when bureau is true; false deletes an existing one. With TORDARA_LIENS set,
        /// dossierBureau is null and the desktop is skipped. The log line reflects actif even if
        /// individual steps failed.
        /// </summary>
        public static void DefinirRaccourcis(bool actif, bool bureau = true)
        {
            string menu = DossierMenu();
            string dossierBureau = DossierBureau();
            foreach (string dossier in new[] { menu, dossierBureau })
            {
                if (dossier == null)
                    continue;
                try { File.Delete(Path.Combine(dossier, NomLienAncien)); } catch { }
            }
            if (!actif)
            {
                foreach (string dossier in new[] { menu, dossierBureau })
                {
                    if (dossier == null)
                        continue;
                    try { File.Delete(Path.Combine(dossier, NomLien)); } catch { }
                    try { File.Delete(Path.Combine(dossier, NomLienConsole)); } catch { }
                    try { File.Delete(Path.Combine(dossier, NomLienDefaut)); } catch { }
                    try { File.Delete(Path.Combine(dossier, NomLienConsoleDefaut)); } catch { }
                }
            }
            else
            {
                if (Marque.Active)
                {
                    foreach (string dossier in new[] { menu, dossierBureau })
                    {
                        if (dossier == null)
                            continue;
                        try { File.Delete(Path.Combine(dossier, NomLienDefaut)); } catch { }
                        try { File.Delete(Path.Combine(dossier, NomLienConsoleDefaut)); } catch { }
                    }
                }
                // The menu folder need not exist, because CreerLien creates it before saving.
                CreerLien(Path.Combine(menu, NomLien), "", Marque.Nom + " : assistance à distance");
                CreerLien(Path.Combine(menu, NomLienConsole), "--console", Marque.Nom + " : console opérateur");
                if (dossierBureau != null)
                {
                    if (bureau)
                        CreerLien(Path.Combine(dossierBureau, NomLien), "", Marque.Nom + " : assistance à distance");
                    else
                        try { File.Delete(Path.Combine(dossierBureau, NomLien)); } catch { }
                }
            }
            Journal.Ecrire("raccourcis : " + (actif ? "créés" : "supprimés"));
        }

        /// <summary>
        /// Kills other processes named TordaRa only when they run from the install path, leaving
        /// copies elsewhere alone. MainModule can throw for processes that cannot be inspected, and
        /// those are skipped. The 3-second wait gives the file lock time to go before the copy is
        /// overwritten.
        /// </summary>
        public static void ArreterAutres()
        {
            int courant = Process.GetCurrentProcess().Id;
            string cible = Path.GetFullPath(Cible);
            foreach (Process processus in Process.GetProcessesByName("TordaRa"))
            {
                // Skips itself so that a running installer does not kill its own process.
                if (processus.Id == courant)
                    continue;
                try
                {
                    if (!string.Equals(Path.GetFullPath(processus.MainModule.FileName), cible, StringComparison.OrdinalIgnoreCase))
                        continue;
                    processus.Kill();
                    // The result of the wait is ignored. A process still running after 3 seconds
                    // just leaves the file locked.
                    processus.WaitForExit(3000);
                }
                catch
                {
                }
            }
        }

        public static Config Enroler(string serveur, string jeton, string nom, bool demarrage, bool sansUi)
        {
            serveur = (serveur ?? "").Trim();
            jeton = (jeton ?? "").Trim();
            nom = (nom ?? "").Trim();
            if (serveur.Length == 0)
                serveur = "https://relais.example/postes";
            if (!serveur.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !serveur.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                throw new ErreurInstallation("L'adresse du serveur doit commencer par https://");
            if (jeton.Length == 0)
                throw new ErreurInstallation("Jeton d'enrôlement manquant.");
            if (nom.Length == 0)
                nom = Environment.MachineName;
            if (nom.Length > 80)
                nom = nom.Substring(0, 80);
            // Every failure in this block leaves as ErreurInstallation. Its own errors are
            // rethrown unchanged. An HTTP 403 maps to JetonRefuse, other web failures, including
            // timeouts, to the unreachable-server message, and anything else is wrapped.
            try
            {
                Dictionary<string, object> demande = new Dictionary<string, object>();
                demande["token"] = jeton;
                demande["nom"] = nom;
                demande["machine"] = Environment.MachineName;
                demande["os"] = Sante.Windows();
                demande["version"] = Build.Version;
                byte[] corps = Encoding.UTF8.GetBytes(Json.Ecrire(demande));
                // A trailing slash on the server address is removed so that /enroll is not joined
                // with a double slash.
                HttpWebRequest requete = (HttpWebRequest)WebRequest.Create(serveur.TrimEnd('/') + "/enroll");
                requete.Method = "POST";
                requete.ContentType = "application/json";
                // The 20-second limit covers both opening the request stream and getting the
                // response.
                requete.Timeout = 20000;
                using (Stream flux = requete.GetRequestStream())
                {
                    flux.Write(corps, 0, corps.Length);
                }
                string texte;
                // Non-success statuses make GetResponse throw a WebException, handled in the catch
                // below.
                using (HttpWebResponse reponse = (HttpWebResponse)requete.GetResponse())
                using (StreamReader lecteur = new StreamReader(reponse.GetResponseStream(), Encoding.UTF8))
                {
                    texte = lecteur.ReadToEnd();
                }
                Dictionary<string, object> donnees = Json.Lire(texte);
                Config config = new Config
                {
                    Serveur = serveur,
                    Id = Json.Chaine(donnees, "id"),
                    Secret = Json.Chaine(donnees, "secret"),
                    Nom = nom
                };
                if (!config.Enrole)
                    throw new ErreurInstallation("Réponse inattendue du serveur.");
                Directory.CreateDirectory(Journal.Dossier);
                string courant = Process.GetCurrentProcess().MainModule.FileName;
                // Copies running from the install path are stopped before overwriting. Unlike
                // InstallerCopie, a failed copy is not tolerated here and ends as
                // ErreurInstallation.
                if (!EstCible())
                {
                    ArreterAutres();
                    Marque.MemoriserPourInstallation();
                    File.Copy(courant, Cible, true);
                }
                // The config, shortcuts and startup entry are all written before the installed
                // copy is launched.
                config.Enregistrer();
                DefinirRaccourcis(true, true);
                if (demarrage)
                    DefinirDemarrage(true);
                // The process is started without the shell and without waiting. --sans-ui is added
                // only when sansUi is true.
                Process.Start(new ProcessStartInfo(Cible, "--background --ouvrir" + (sansUi ? " --sans-ui" : "")) { UseShellExecute = false });
                Journal.Ecrire("poste mis en service (" + config.Id + ")");
                return config;
            }
            catch (ErreurInstallation)
            {
                throw;
            }
            catch (WebException e)
            {
                HttpWebResponse reponse = e.Response as HttpWebResponse;
                if (reponse != null && reponse.StatusCode == HttpStatusCode.Forbidden)
                    throw new ErreurInstallation(JetonRefuse);
                throw new ErreurInstallation("Serveur injoignable : " + e.Message);
            }
            catch (Exception e)
            {
                throw new ErreurInstallation("Mise en service impossible : " + e.Message);
            }
        }

        /// <summary>
        /// Removes the Run value (errors ignored), stops installed copies, then deletes
        /// config.json. The executable, shortcuts and uninstall entry are left in place. A failure
        /// deleting the config propagates.
        /// </summary>
        public static void Retirer()
        {
            try
            {
                using (RegistryKey cle = Registry.CurrentUser.OpenSubKey(CleRun, true))
                {
                    if (cle != null)
                        cle.DeleteValue(NomRun, false);
                }
            }
            catch
            {
            }
            ArreterAutres();
            string config = Path.Combine(Journal.Dossier, "config.json");
            if (File.Exists(config))
                File.Delete(config);
            Journal.Ecrire("poste retiré du service");
        }
    }
}
