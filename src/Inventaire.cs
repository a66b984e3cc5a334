/*
 * Builds the periodic inventory message. FiltrerLogiciels filters, deduplicates, sorts and caps
 * the uninstall entries, hardware comes from an ISourceInventaire, and AvecDelai runs the update
 * search under a timeout. Collecter chains these steps, then Construire shortens the software list
 * until the JSON fits LimiteJson, and Empreinte hashes that exact JSON. DoitEnvoyer compares this
 * hash and the last send time with the previous ones to decide whether to send. All members are
 * static and share no mutable state, and Net is the common text sanitiser.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace TordaRa
{
    // L'inventaire matériel et logiciel que l'agent envoie régulièrement
    // au serveur : la machine, les logiciels installés et où en sont les
    // mises à jour. La lecture des données de Windows passe par
    // ISourceInventaire.
    internal static class Inventaire
    {
        /// <summary>
        /// Cap on the software list. FiltrerLogiciels applies it after sorting, so the first 800 in
        /// sort order are kept.
        /// </summary>
        public const int LogicielsMax = 800;
        /// <summary>
        /// Limit on the message size, measured as the Length of the Json.Ecrire output, that
        /// Collecter passes to Construire.
        /// </summary>
        public const int LimiteJson = 150000;
        public const int DelaiMajMs = 90000;

        /// <summary>
        /// Past 24 hours, DoitEnvoyer resends even an inventory whose fingerprint has not changed.
        /// </summary>
        public static readonly TimeSpan AncienneteMax = TimeSpan.FromHours(24);
        public static readonly TimeSpan Periode = TimeSpan.FromHours(12);
        public static readonly TimeSpan DelaiApresConnexion = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Accepts ASCII digits only and returns true for an empty string. DateIso calls it only on
        /// 8-character strings.
        /// </summary>
        private static bool AllDigits(string s)
        {
            foreach (char c in s)
                if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>
        /// Drops control characters (below 32 and DEL) and all whitespace, and turns each run of
        /// them between visible characters into one space. The result is then cut to max chars.
        /// Example: "\t Foo\r\n  Bar \n" gives "Foo Bar". Null gives "".
        /// </summary>
        private static string Net(string s, int max)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder();
            bool espace = false;
            foreach (char c in s)
            {
                if (c < 32 || c == 127 || char.IsWhiteSpace(c))
                {
                    // espace is only set once something has been written, so leading runs never
                    // become a space; a trailing run stays pending and is dropped.
                    espace = sb.Length > 0;
                    continue;
                }
                if (espace) { sb.Append(' '); espace = false; }
                sb.Append(c);
            }
            string t = sb.ToString();
            if (t.Length > max)
            {
                t = t.Substring(0, max);
                // If the cut splits a surrogate pair, the lone high surrogate is removed too, so
                // the result can be one char shorter than max.
                if (char.IsHighSurrogate(t[t.Length - 1]))
                    t = t.Substring(0, t.Length - 1);
            }
            return t;
        }

        /// <summary>
        /// nom must be non-null. The key name or display name counts as an update when it starts
        /// with KB followed by a digit, as in KB1234, or when the name begins with one of the
        /// English or French prefixes, ignoring case.
        /// </summary>
        private static bool EstUneMiseAJour(string nom, string cle)
        {
            if (cle != null && cle.Length > 2 && cle.StartsWith("KB", StringComparison.OrdinalIgnoreCase) && char.IsDigit(cle[2])) return true;
            if (nom.Length > 2 && nom.StartsWith("KB", StringComparison.OrdinalIgnoreCase) && char.IsDigit(nom[2])) return true;
            string[] motsCles = { "Update for ", "Security Update for ", "Hotfix for ", "Mise à jour pour ", "Mise à jour de sécurité" };
            foreach (string mot in motsCles)
                if (nom.StartsWith(mot, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Le nettoyage du registre : sans nom, composant système, sous-
        // produit ou mise à jour ; un logiciel par nom et version.
        public static List<Logiciel> FiltrerLogiciels(IEnumerable<EntreeDesinstallation> entrees)
        {
            // A null input yields an empty list rather than an exception.
            List<Logiciel> r = new List<Logiciel>();
            if (entrees == null) return r;
            HashSet<string> vus = new HashSet<string>();
            foreach (EntreeDesinstallation e in entrees)
            {
                // Null entries and entries whose sanitised name is empty are skipped. System
                // components, entries attached to a parent product and update release types are
                // dropped next, before the name-based test.
                if (e == null) continue;
                string nom = Net(e.Nom, 120);
                if (nom.Length == 0) continue;
                if (e.SystemComponent) continue;
                if (!string.IsNullOrEmpty(e.ParentKeyName)) continue;
                string release = (e.ReleaseType ?? "").Trim();
                if (release.Equals("Update", StringComparison.OrdinalIgnoreCase) ||
                    release.Equals("Hotfix", StringComparison.OrdinalIgnoreCase) ||
                    release.Equals("Security Update", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (EstUneMiseAJour(nom, e.NomCle)) continue;
                string version = Net(e.Version, 40);
                // The key is the lowercase name and version joined by '|', so "Foo" 1.0 and "FOO"
                // 1.0 collapse into the first one read. A product seen in several registry views
                // therefore appears once.
                string cle = nom.ToLowerInvariant() + "|" + version.ToLowerInvariant();
                if (!vus.Add(cle)) continue;
                r.Add(new Logiciel
                {
                    Nom = nom,
                    Version = version,
                    Editeur = Net(e.Editeur, 80),
                });
            }
            // Tri indépendant de la culture : nom sans casse, puis nom
            // ordinal, puis version.
            r.Sort(delegate(Logiciel a, Logiciel b)
            {
                // Duplicates are already gone, so no two remaining entries compare equal and the
                // order does not depend on the order in which entries were read.
                int c = string.Compare(a.Nom, b.Nom, StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
                c = string.CompareOrdinal(a.Nom, b.Nom);
                return c != 0 ? c : string.CompareOrdinal(a.Version, b.Version);
            });
            // The cap comes after sorting, so it keeps the alphabetically first entries, not the
            // first read.
            if (r.Count > LogicielsMax) r.RemoveRange(LogicielsMax, r.Count - LogicielsMax);
            return r;
        }

        // Une date lue dans le registre, rendue au format AAAA-MM-JJ ; vide
        // si elle est illisible, antérieure à 1990 ou dans le futur.
        public static string DateIso(string texte, DateTime? maintenant = null)
        {
            // Null, empty or whitespace-only input returns "".
            if (string.IsNullOrWhiteSpace(texte)) return "";
            string t = texte.Trim();
            DateTime d;
            bool ok = false;
            CultureInfo fr = CultureInfo.GetCultureInfo("fr-FR");
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (t.Length == 8 && AllDigits(t))
            {
                // Deux rangements courants : AAAAMMJJ et JJMMAAAA —
                // départagés par le premier groupe : aucun millésime ne
                // descend sous 1990.
                int a = int.Parse(t.Substring(0, 4), inv);
                // Example: "20230415" has a first group of 2023, which is at least 1990, so it is
                // read as yyyyMMdd. "15042023" has 1504, so it is read as ddMMyyyy and gives
                // 2023-04-15. An impossible day or month makes the parse fail and returns "".
                ok = a >= 1990
                    ? DateTime.TryParseExact(t, "yyyyMMdd", inv, DateTimeStyles.None, out d)
                    : DateTime.TryParseExact(t, "ddMMyyyy", inv, DateTimeStyles.None, out d);
            }
            else if (t.Length >= 10 && t[4] == '-')
                ok = DateTime.TryParseExact(t.Substring(0, 10), "yyyy-MM-dd", inv, DateTimeStyles.None, out d);
            else
            {
                // Remaining forms must match one of these formats exactly under fr-FR. Any other
                // layout returns "".
                string[] formats = { "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yyyy HH:mm:ss", "d/M/yyyy H:mm:ss", "dd.MM.yyyy", "yyyy/MM/dd" };
                ok = DateTime.TryParseExact(t, formats, fr, DateTimeStyles.None, out d);
            }
            if (!ok) return "";
            DateTime reference = maintenant ?? DateTime.Now;
            // This also rejects a ddMMyyyy value whose year is before 1990. The optional
            // maintenant replaces the local clock as the reference, and anything more than two
            // days after it is rejected.
            if (d.Year < 1990 || d > reference.AddDays(2)) return "";
            return d.ToString("yyyy-MM-dd", inv);
        }

        // Les numéros de série fabricants qui ne disent rien.
        public static string NettoyerSerie(string s)
        {
            // The value is sanitised and capped at 60 chars first. A lowercase copy is checked
            // against placeholder texts, and anything made only of zeros, spaces and dashes, such
            // as "0000-0000", returns "". Otherwise the sanitised value keeps its original case.
            s = Net(s, 60);
            string b = s.ToLowerInvariant();
            if (b.Length == 0 || b.Contains("o.e.m") || b.Contains("default string") ||
                b.Contains("not specified") || b.Contains("not applicable") ||
                b == "none" || b == "unknown" || b == "system serial number" ||
                b == "0" || b.Trim('0', ' ', '-') == "")
                return "";
            return s;
        }

        /// <summary>
        /// Converts bytes to whole GiB, rounding halves away from zero. 8589934592 bytes gives 8,
        /// and 17.5 GiB gives 18. Zero, negative and NaN give 0.
        /// </summary>
        public static int RamGo(double octets)
        {
            if (octets <= 0 || double.IsNaN(octets)) return 0;
            return (int)Math.Round(octets / (1024.0 * 1024.0 * 1024.0), MidpointRounding.AwayFromZero);
        }

        // Le calcul des mises à jour, avec un plafond : une session
        // Windows Update qui ne répond pas ne doit pas bloquer l'agent,
        // et le calcul court alors à part dans un fil sans suite. Null
        // quand le calcul n'a pas fini, a échoué ou rend un compte
        // invraisemblable.
        public static ResultatMaj AvecDelai(Func<ResultatMaj> recherche, int delaiMs)
        {
            try
            {
                // LongRunning asks for a dedicated thread, so a search that hangs does not occupy
                // a pool thread.
                var tache = Task.Factory.StartNew(recherche, TaskCreationOptions.LongRunning);
                if (!tache.Wait(delaiMs))
                {
                    // On timeout the task keeps running. This continuation reads its exception if
                    // it later faults, so the fault is observed.
                    tache.ContinueWith(delegate(Task<ResultatMaj> x) { var d = x.Exception; },
                        TaskContinuationOptions.OnlyOnFaulted);
                    return null;
                }
                ResultatMaj r = tache.Result;
                // Counts outside 0..10000 are treated as failure. A fault in the search rethrows
                // through Wait or Result and is caught below, which also gives null.
                return r != null && r.EnAttente >= 0 && r.EnAttente <= 10000 ? r : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the message with the first garder software entries. misesAJour is null when the
        /// search gave no result, and derniereInstallee is left out when empty. Construire calls
        /// this repeatedly with smaller counts.
        /// </summary>
        private static Dictionary<string, object> Corps(Materiel m, ResultatMaj maj, List<Logiciel> logiciels, int garder)
        {
            Dictionary<string, object> mat = new Dictionary<string, object>();
            mat["modele"] = m.Modele;
            mat["fabricant"] = m.Fabricant;
            mat["serie"] = m.Serie;
            mat["processeur"] = m.Processeur;
            mat["ramGo"] = m.RamGo;
            mat["windows"] = m.Windows;
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["t"] = "inventaire";
            r["materiel"] = mat;
            if (maj == null)
                r["misesAJour"] = null;
            else
            {
                Dictionary<string, object> misesAJour = new Dictionary<string, object>();
                misesAJour["enAttente"] = maj.EnAttente;
                if (!string.IsNullOrEmpty(maj.DerniereInstallee)) misesAJour["derniereInstallee"] = maj.DerniereInstallee;
                r["misesAJour"] = misesAJour;
            }
            List<object> ls = new List<object>();
            for (int i = 0; i < garder && i < logiciels.Count; i++)
            {
                Dictionary<string, object> l = new Dictionary<string, object>();
                l["nom"] = logiciels[i].Nom;
                l["version"] = logiciels[i].Version;
                l["editeur"] = logiciels[i].Editeur;
                ls.Add(l);
            }
            r["logiciels"] = ls;
            return r;
        }

        // Le message, borné : la liste des logiciels est raccourcie
        // jusqu'à ce que le JSON tienne dans la limite.
        public static Dictionary<string, object> Construire(Materiel m, ResultatMaj maj,
            List<Logiciel> logiciels, int limite, out int gardes)
        {
            if (m == null) m = new Materiel();
            if (logiciels == null) logiciels = new List<Logiciel>();
            int garder = logiciels.Count;
            Dictionary<string, object> r = Corps(m, maj, logiciels, garder);
            int taille = Json.Ecrire(r).Length;
            while (taille > limite && garder > 0)
            {
                // Scales the count to the limit with a 5% margin and always lowers it by at least
                // one, so the loop ends. Example: 800 entries, size 200000, limit 150000 gives
                // 800*150000/200000 = 600, then 570. The long cast keeps the product from
                // overflowing int. If even zero entries are too large, the loop stops at zero.
                int cible = (int)((long)garder * limite / taille * 95 / 100);
                garder = Math.Max(0, Math.Min(garder - 1, cible));
                r = Corps(m, maj, logiciels, garder);
                taille = Json.Ecrire(r).Length;
            }
            gardes = garder;
            return r;
        }

        // L'empreinte : le hash du message tel qu'il serait envoyé.
        public static string Empreinte(Dictionary<string, object> message)
        {
            // Hashes the UTF-8 bytes of the same JSON serialisation and renders the 32 bytes as 64
            // lowercase hex chars. Any change in hardware, updates or kept software therefore
            // changes the fingerprint.
            using (SHA256 s = SHA256.Create())
            {
                byte[] h = s.ComputeHash(Encoding.UTF8.GetBytes(Json.Ecrire(message)));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// source must not be null. Hardware reading falls back to an empty Materiel, and the
        /// update search falls back to null, which leaves EnAttente null and appears in
        /// LigneJournal as unknown.
        /// </summary>
        public static Instantane Collecter(ISourceInventaire source, int delaiMajMs)
        {
            List<Logiciel> logiciels = FiltrerLogiciels(source.LireDesinstallation());
            Materiel m;
            try { m = source.LireMateriel() ?? new Materiel(); }
            catch { m = new Materiel(); }
            ResultatMaj maj = AvecDelai(source.RechercherMisesAJour, delaiMajMs);
            int gardes;
            Dictionary<string, object> msg = Construire(m, maj, logiciels, LimiteJson, out gardes);
            Instantane r = new Instantane();
            r.Message = msg;
            r.NbLogiciels = gardes;
            r.EnAttente = maj == null ? (int?)null : maj.EnAttente;
            r.Empreinte = Empreinte(msg);
            return r;
        }

        // Faut-il envoyer ? Jamais en mode code ; sinon au premier envoi,
        // quand l'empreinte change ou passé AncienneteMax.
        public static bool DoitEnvoyer(bool modeCode, string empreinte, string derniereEmpreinte, DateTime? dernierEnvoiUtc, DateTime maintenantUtc)
        {
            // Example: with the same hash, a last send 25 hours ago returns true and one 23 hours
            // ago returns false, since the age must strictly exceed AncienneteMax. An empty
            // fingerprint never sends, and a missing previous hash or date always does.
            if (modeCode) return false;
            if (string.IsNullOrEmpty(empreinte)) return false;
            if (derniereEmpreinte == null || dernierEnvoiUtc == null) return true;
            if (empreinte != derniereEmpreinte) return true;
            return maintenantUtc - dernierEnvoiUtc.Value > AncienneteMax;
        }

        // Une ligne du journal : le compte des mises à jour est inconnu
        // quand leur calcul n'a pas abouti.
        public static string LigneJournal(int logiciels, int? enAttente)
        {
            // Example: (312, null) gives "inventaire envoyé : 312 logiciels, mises à jour en
            // attente : inconnu".
            return "inventaire envoyé : " + logiciels + " logiciels, " +
                (enAttente == null ? "mises à jour en attente : inconnu" : enAttente.Value + " mises à jour en attente");
        }
    }
}
