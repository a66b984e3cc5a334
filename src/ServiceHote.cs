using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;

namespace TordaRa
{
    /// <summary>
    /// Le service Windows de l'accès écran verrouillé (Controleur.EcranVerrouilleActiver le fait
    /// installer par --installer-service, lancé avec élévation). Son exécutable est copié sous
    /// Program Files, qu'un utilisateur ne peut pas remplacer, et enregistré par sc.exe.
    /// </summary>
    internal static class ServiceHote
    {
        /// <summary>With TORDARA_RUN the name is suffixed, like the lock and the uninstall entry.</summary>
        public static string Nom
        {
            get
            {
                string run = Environment.GetEnvironmentVariable("TORDARA_RUN");
                return "TordaRaHote" + (string.IsNullOrEmpty(run) ? "" : "-" + run);
            }
        }

        static string Executable
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Nom, "TordaRa.exe"); }
        }

        /// <summary>Any failure of the service manager reads as not installed.</summary>
        public static bool Installe()
        {
            try
            {
                foreach (ServiceController s in ServiceController.GetServices())
                    using (s)
                        if (string.Equals(s.ServiceName, Nom, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// --installer-service: copies this executable, creates the service (automatic start) if
        /// missing and starts it. Also serves as the repair: a running service is stopped before its
        /// file is replaced. The exit code is what Controleur checks.
        /// </summary>
        public static int Installer()
        {
            try
            {
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                bool deja = Installe();
                if (deja) Sc("stop \"" + Nom + "\"");
                Directory.CreateDirectory(Path.GetDirectoryName(Executable));
                File.Copy(exe, Executable, true);
                if (!deja)
                {
                    int code = Sc("create \"" + Nom + "\" binPath= \"\\\"" + Executable + "\\\" --service\" start= auto DisplayName= \"" + Marque.Nom + " (écran verrouillé)\"");
                    if (code != 0) { Journal.Ecrire("service non créé : sc.exe code " + code); return code; }
                }
                Sc("start \"" + Nom + "\"");
                Journal.Ecrire("service " + Nom + " installé");
                return 0;
            }
            catch (Exception e) { Journal.Ecrire("installation du service impossible : " + e.Message); return 1; }
        }

        /// <summary>--desinstaller-service: stops and deletes the service, its copy and the machine secret.</summary>
        public static int Desinstaller()
        {
            try
            {
                Sc("stop \"" + Nom + "\"");
                int code = Sc("delete \"" + Nom + "\"");
                try { File.Delete(Executable); Directory.Delete(Path.GetDirectoryName(Executable)); } catch { }
                SecretMachine.Effacer();
                Journal.Ecrire("service " + Nom + " désinstallé (sc.exe code " + code + ")");
                return 0;
            }
            catch (Exception e) { Journal.Ecrire("désinstallation du service impossible : " + e.Message); return 1; }
        }

        /// <summary>--service: started by the service manager, never by hand.</summary>
        public static int Executer()
        {
            ServiceBase.Run(new ServiceAgent());
            return 0;
        }

        static int Sc(string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                p.WaitForExit(30000);
                return p.HasExited ? p.ExitCode : -1;
            }
        }
    }

    /// <summary>
    /// Le service lui-même : la liaison du poste en service, sans fenêtre, avec l'identité que
    /// SecretMachine a déposée, pour que le poste reste joignable écran verrouillé.
    /// </summary>
    internal sealed class ServiceAgent : ServiceBase
    {
        private Relais _relais;

        public ServiceAgent() { ServiceName = ServiceHote.Nom; }

        protected override void OnStart(string[] args)
        {
            Config cfg = SecretMachine.Lire();
            _relais = new Relais(cfg);
            _relais.Demarrer(new Controleur(_relais, cfg, true), true);
            Journal.Ecrire("service " + ServiceName + " démarré");
        }

        protected override void OnStop() { if (_relais != null) _relais.Arreter(); }
    }

    /// <summary>
    /// L'identité du poste en service, déposée pour le service : %ProgramData%\TordaRaHote\machine.bin,
    /// chiffré par DPAPI à l'échelle de la machine et lisible des seuls SYSTEM et Administrateurs.
    /// </summary>
    internal static class SecretMachine
    {
        static string Chemin
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ServiceHote.Nom, "machine.bin"); }
        }

        public static void Deposer(string serveur, string id, string secret, string nom, string consentement)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["serveur"] = serveur;
            d["id"] = id;
            d["secret"] = secret;
            d["nom"] = nom;
            d["consentement"] = consentement;
            byte[] clair = Encoding.UTF8.GetBytes(Json.Ecrire(d));
            byte[] chiffre = ProtectedData.Protect(clair, null, DataProtectionScope.LocalMachine);
            Array.Clear(clair, 0, clair.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(Chemin));
            File.WriteAllBytes(Chemin, chiffre);
            // DPAPI at machine scope lets any account decrypt: the file's access list is what keeps it.
            FileSecurity acl = new FileSecurity();
            acl.SetAccessRuleProtection(true, false);
            acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl, AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl, AccessControlType.Allow));
            File.SetAccessControl(Chemin, acl);
            Journal.Ecrire("secret machine déposé pour le service");
        }

        /// <summary>The deposited identity; throws when it is missing or does not decrypt.</summary>
        public static Config Lire()
        {
            byte[] clair = ProtectedData.Unprotect(File.ReadAllBytes(Chemin), null, DataProtectionScope.LocalMachine);
            Dictionary<string, object> d = Json.Lire(Encoding.UTF8.GetString(clair));
            return new Config
            {
                Serveur = Json.Chaine(d, "serveur"), Id = Json.Chaine(d, "id"), Secret = Json.Chaine(d, "secret"),
                Nom = Json.Chaine(d, "nom"), Consentement = Json.Chaine(d, "consentement")
            };
        }

        public static void Effacer()
        {
            try { File.Delete(Chemin); } catch { }
        }
    }
}
