namespace TordaRa
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;

    // Mise à jour de l'agent : l'exécutable en cours télécharge la nouvelle
    // version, puis lance une seconde instance (processus indépendant de cette
    // exécution) qui attend la fin de celle-ci, remplace son exécutable et
    // redémarre l'application.
    // Le manifeste listant les produits et leurs versions est servi par le
    // serveur JALRODEX (/dl/version.json).

    internal static class Maj
    {
        public sealed class Info
        {
            public string Version = "";
            public string Sha256 = "";
            public string Url = ""; // chemin relatif au serveur : "/dl/TordaRa.exe"
            public string Signature = "";
        }

        public static string Erreur = "";

        // Contenu couvert par la signature : produit, version, empreinte, URL.
        // Clé publique du manifeste : base64 d'un blob ECCPUBLICBLOB P-256 de
        // 72 octets.
        const string ClePubliqueB64 = Build.CleMajPublique;

        public static string Contenu(string produit, Info i)
        {
            // The hash is lowercased so that the case used in the manifest does not change the
            // signed bytes. Example: "JALRODEX|TordaRa|0.11.0|<hex>|/dl/TordaRa.exe".
            return "JALRODEX|" + produit + "|" + i.Version + "|" + i.Sha256.ToLowerInvariant() + "|" + i.Url;
        }

        static string Telecharger(string url, int delaiMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = delaiMs;
            req.UserAgent = "TordaRa/" + Build.Version;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (StreamReader r = new StreamReader(s, Encoding.UTF8))
            {
                return r.ReadToEnd();
            }
        }

        // true seulement si la signature correspond à la clé embarquée, au
        // produit demandé, à la version proposée et à l'empreinte de l'URL.
        public static bool SignatureValide(string produit, Info i)
        {
            // Any failure, such as bad base64, a bad key blob or a missing signature, counts as an
            // invalid signature rather than an exception.
            try
            {
                if (string.IsNullOrEmpty(ClePubliqueB64)) return false;
                byte[] blobCle = Convert.FromBase64String(ClePubliqueB64);
                byte[] sig = Convert.FromBase64String(i.Signature);
                using (CngKey cle = CngKey.Import(blobCle, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ecdsa = new ECDsaCng(cle))
                    return ecdsa.VerifyData(Encoding.UTF8.GetBytes(Contenu(produit, i)), sig,
                                            HashAlgorithmName.SHA256);
            }
            catch { return false; }
        }

        // Retourne le produit proposé au serveur s'il existe ET que sa version
        // dépasse celle en cours, sinon null. JSON : {"TordaRa":{"version":"...",
        // "sha256":"...","url":"...","signature":"..."}}.
        public static Info Verifier(string serveur, string produit)
        {
            // Erreur is cleared on every call, so a null result with an empty Erreur means there
            // is no newer signed version rather than a failure.
            Erreur = "";
            try
            {
                // The manifest uses a 10 s timeout. The binary download in Recuperer allows 60 s.
                var racine = Json.Lire(Telecharger(serveur.TrimEnd('/') + "/dl/version.json", 10000));
                object brut;
                if (!racine.TryGetValue(produit, out brut)) return null;
                var f = brut as Dictionary<string, object>;
                if (f == null) return null;
                Info i = new Info
                {
                    Version = Json.Chaine(f, "version"),
                    Sha256 = Json.Chaine(f, "sha256"),
                    Url = Json.Chaine(f, "url"),
                    Signature = Json.Chaine(f, "signature")
                };
                Version distante, locale;
                // Version compares each part as a number, so "0.10.9" is lower than "0.10.58" and
                // is ignored. A version that does not parse is treated as no update.
                if (!Version.TryParse(i.Version, out distante) ||
                    !Version.TryParse(Build.Version, out locale)) return null;
                if (distante <= locale) return null;
                // Only server-relative paths are accepted. Recuperer joins this value to the
                // server's scheme and host, so a full URL or ".." is refused before the signature
                // is checked.
                if (i.Url.Length == 0 || i.Url.Contains("://") || i.Url.Contains("..")) return null;
                if (!SignatureValide(produit, i))
                {
                    Erreur = "signature invalide";
                    Journal.Ecrire("mise à jour " + i.Version + " refusée : signature invalide");
                    return null;
                }
                return i;
            }
            catch (Exception e) { Erreur = e.Message; Journal.Ecrire("recherche de mise à jour impossible : " + e.Message); return null; }
        }

        // Télécharge la version distante dans le dossier du journal et
        // vérifie son empreinte ; retourne le chemin du téléchargement, ou null.
        public static string Recuperer(string serveur, Info i)
        {
            try
            {
                Directory.CreateDirectory(Journal.Dossier);
                // The ".nouveau.exe" suffix lets Nettoyer find leftovers. The name also differs
                // from the running executable, so Finir can later copy over the target.
                string cible = Path.Combine(Journal.Dossier, Journal.Nom + "." + i.Version + ".nouveau.exe");
                string racine = new Uri(serveur.TrimEnd('/') + "/").GetLeftPart(UriPartial.Authority);
                string url = racine + (i.Url.StartsWith("/") ? "" : "/") + i.Url;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 60000;
                req.UserAgent = "TordaRa/" + Build.Version;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (FileStream f = File.Create(cible))
                    s.CopyTo(f);
                string sha;
                using (SHA256 sh = SHA256.Create())
                using (FileStream f = File.OpenRead(cible))
                    sha = BitConverter.ToString(sh.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
                // The hash is checked only after the whole file is written. A mismatch deletes the
                // file, so only a file matching the signed hash is returned.
                if (sha != i.Sha256.ToLowerInvariant())
                {
                    File.Delete(cible);
                    Journal.Ecrire("mise à jour " + i.Version + " refusée : empreinte différente de celle signée");
                    return null;
                }
                return cible;
            }
            catch (Exception e) { Journal.Ecrire("téléchargement de la mise à jour impossible : " + e.Message); return null; }
        }

        // Lance la seconde instance (issue du téléchargement, de nom distinct) ;
        // les arguments fixes permettent le redémarrage de l'application derrière.
        // L'exécutable en cours doit se terminer juste après.
        public static bool Appliquer(string nouveau, string cible, string argumentsApres)
        {
            try
            {
                int pid = Process.GetCurrentProcess().Id;
                // The target path is quoted because it may contain spaces. argumentsApres is
                // passed on unchanged.
                string args = "--maj-finir " + pid + " \"" + cible + "\" " + argumentsApres;
                ProcessStartInfo psi = new ProcessStartInfo(nouveau, args);
                psi.UseShellExecute = false;
                Process.Start(psi);
                return true;
            }
            catch (Exception e) { Journal.Ecrire("lancement de la mise à jour impossible : " + e.Message); return false; }
        }

        // Appelé par la seconde instance : attend la fin du processus de
        // l'ancienne version, remplace son exécutable (l'ancien étant libéré),
        // redémarre l'application et s'efface.
        public static int Finir(int pidAncien, string cible, string argumentsApres)
        {
            try
            {
                // The update goes ahead even if the old process is still running after 30 s.
                // ArgumentException means the process has already exited.
                try { System.Diagnostics.Process.GetProcessById(pidAncien).WaitForExit(30000); }
                catch (ArgumentException) { }
                string nouvelle = Process.GetCurrentProcess().MainModule.FileName;
                // The copy is retried while the old executable stays locked. It gives up on the
                // 32nd failure, after about 15.5 s of pauses.
                int essais = 0;
                while (true)
                {
                    try { File.Copy(nouvelle, cible, true); break; }
                    catch (IOException) { if (essais++ > 30) throw; System.Threading.Thread.Sleep(500); }
                }
                Journal.Ecrire("mise à jour appliquée : " + Build.Version);
                // "--apres-maj" tells the restarted application that an update has just been
                // applied.
                Process.Start(new ProcessStartInfo(cible, argumentsApres + " --apres-maj") { UseShellExecute = false });
                // Deleting the running file can fail. The error is ignored, and Nettoyer removes
                // the file on a later start.
                try { File.Delete(nouvelle); } catch { }
                return 0;
            }
            catch (Exception e) { Journal.Ecrire("mise à jour non appliquée : " + e.Message); return 1; }
        }

        // Au démarrage : retire un éventuel téléchargement abandonné.
        public static void Nettoyer()
        {
            try
            {
                // This removes both abandoned downloads and second instances that could not delete
                // themselves.
                foreach (string f in Directory.GetFiles(Journal.Dossier, "*.nouveau.exe"))
                    try { File.Delete(f); } catch { }
            }
            catch { }
        }
    }
}
