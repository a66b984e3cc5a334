using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace TordaRa {
    // Marque affichée par l'agent : lue depuis le cache au démarrage, jamais
    // modifiée en cours de lancement ; une marque reçue du serveur remplace le
    // cache et s'affiche au lancement suivant.
    static class Marque {
        // Identifiant COURT, borné.
        static readonly Regex ReId = new Regex(@"^[a-z0-9][a-z0-9-]{1,29}$", RegexOptions.CultureInvariant);
        static readonly Regex ReCouleur = new Regex(@"^#[0-9a-fA-F]{6}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// 8 to 64 lowercase hex digits.
        /// </summary>
        static readonly Regex ReEmpreinte = new Regex(@"^[0-9a-f]{8,64}$", RegexOptions.CultureInvariant);
        // Navigateur : une copie téléchargée plusieurs fois reçoit « (1) ».
        static readonly Regex ReSuffixeNavigateur = new Regex(@"\s*\(\d+\)\s*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// One "@", 1 to 60 characters on each side, with no whitespace, quotes or angle brackets.
        /// </summary>
        static readonly Regex ReMail = new Regex(@"^[^\s@<>""']{1,60}@[^\s@<>""']{1,60}$", RegexOptions.CultureInvariant);
        static readonly byte[] SignaturePng = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Palette du carré standard.
        public const string NomParDefaut = "RALRENO Bridge";
        public const string AccentParDefaut = "#11C562";
        public const string TexteSombre = "#04150B";
        public const string TexteClair = "#FFFFFF";
        public const string FondFenetre = "#08121B";

        // Logo stocké (Base64 dans la marque) : 150 Kio décodés au maximum.
        public const int MaxLogo = 150 * 1024;

        public const string FichierJson = "marque.json";
        public const string FichierLogo = "marque.png";
        public const string FichierId = "marque-id.txt";

        // Valeurs RUNTIME, valables pour CE lancement (issues du cache au
        // démarrage).
        public static bool Active = false;
        public static string Id = "";         // identifiant en vigueur ("" = aucun)
        public static string IdExplicite = ""; // ligne de commande ou nom de fichier
        public static string Nom = NomParDefaut;
        public static string Accent = AccentParDefaut;
        public static string AccentTexte = TexteSombre;
        public static string AccentClair = "#7FE3A8";
        public static string Aide = "";
        public static string Mail = "";
        public static string Tel = "";
        public static bool Signature = false;
        public static byte[] LogoPng = null;  // png décodé et validé
        public static volatile string EmpreinteCache = "";

        // Remplace toute mention de la marque par défaut dans un texte d'interface.
        public static string Ou(string parDefaut) {
            return Active ? Nom : parDefaut;
        }

        // Nom de la marque utilisable comme nom de fichier.
        public static string NomFichier() {
            StringBuilder sb = new StringBuilder();
            foreach (char c in Nom) {
                // Characters forbidden in Windows file names, and control characters, become
                // spaces.
                sb.Append("\\/:*?\"<>|".IndexOf(c) >= 0 || c < ' ' ? ' ' : c);
            }
            // Trailing dots are dropped. Example: "A/B." gives "A B". An empty result falls back
            // to the default name.
            string propre = Regex.Replace(sb.ToString(), @"\s+", " ").Trim().TrimEnd('.');
            return propre.Length > 0 ? propre : NomParDefaut;
        }

        // ----------------------------------------------------------------
        // Validation (identifiant, couleur, logo) — une donnée invalide est
        // ignorée en silence, jamais appliquée telle quelle ni affichée.
        // ----------------------------------------------------------------
        public static string NormaliserId(string s) {
            // Lowercased before matching, so "PLAYER" becomes "player".
            s = (s ?? "").Trim().ToLowerInvariant();
            return ReId.IsMatch(s) ? s : "";
        }

        // Le nom de l'exécutable copié porte l'identifiant après le dernier
        // « _ » : « mon-agent_PLAYER », « mon-agent_PLAYER.exe »,
        // « mon-agent_PLAYER (1).exe » (suffixe de copie des navigateurs).
        public static string IdDepuisNomFichier(string chemin) {
            if (String.IsNullOrEmpty(chemin)) return "";
            // With no separator, LastIndexOfAny returns -1, so the whole string is kept.
            string f = chemin.Substring(chemin.LastIndexOfAny(new char[] { '\\', '/' }) + 1).Trim();
            if (f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) f = f.Substring(0, f.Length - 4);
            f = ReSuffixeNavigateur.Replace(f, "");
            // Ids can't contain "_", so the last one starts the id. With none, no id is taken.
            int i = f.LastIndexOf('_');
            return i < 0 ? "" : NormaliserId(f.Substring(i + 1));
        }

        // Ligne de commande : --marque IDENTIFIANT ou --marque=IDENTIFIANT.
        public static string IdDepuisArguments(string[] args) {
            if (args == null) return "";
            for (int i = 0; i < args.Length; i++) {
                string a = args[i] ?? "";
                if (a.Equals("--marque", StringComparison.OrdinalIgnoreCase)) {
                    // The first "--marque" wins. As the last argument, or with an invalid value,
                    // it yields "" without looking further.
                    return i + 1 < args.Length ? NormaliserId(args[i + 1]) : "";
                }
                if (a.StartsWith("--marque=", StringComparison.OrdinalIgnoreCase)) {
                    // 9 is the length of "--marque=".
                    return NormaliserId(a.Substring(9));
                }
            }
            return "";
        }

        // Ordre : explicite (ligne de commande) > nom de fichier > mémoire.
        public static string Resoudre(string[] args, string cheminExe, string memorise, out string explicite) {
            explicite = IdDepuisArguments(args);
            if (explicite.Length == 0) explicite = IdDepuisNomFichier(cheminExe);
            // The remembered id is used only when neither the command line nor the file name gives
            // one.
            return explicite.Length > 0 ? explicite : NormaliserId(memorise);
        }

        public static bool CouleurValide(string c) {
            return c != null && ReCouleur.IsMatch(c);
        }

        // ----------------------------------------------------------------
        // Contraste WCAG : aucune couleur ne doit rendre l'agent illisible.
        // ----------------------------------------------------------------
        static void Composantes(string c, out int r, out int g, out int b) {
            // Expects a validated "#RRGGBB" string; other formats throw.
            r = Int32.Parse(c.Substring(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            g = Int32.Parse(c.Substring(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            b = Int32.Parse(c.Substring(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        static string Hex(int r, int g, int b) {
            // Clamped to 0–255 so "X2" always gives two digits.
            return "#" + Math.Max(0, Math.Min(255, r)).ToString("X2")
                 + Math.Max(0, Math.Min(255, g)).ToString("X2")
                 + Math.Max(0, Math.Min(255, b)).ToString("X2");
        }

        static double Lineaire(int v) {
            double x = v / 255.0;
            // sRGB component converted to linear light, as WCAG defines it.
            return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }

        public static double Luminance(string c) {
            int r, g, b;
            Composantes(c, out r, out g, out b);
            return 0.2126 * Lineaire(r) + 0.7152 * Lineaire(g) + 0.0722 * Lineaire(b);
        }

        public static double Contraste(string a, string b) {
            double la = Luminance(a), lb = Luminance(b);
            // Ranges from 1 to 21. The 0.05 keeps the ratio finite for black.
            return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
        }

        // Texte le plus lisible sur un fond donné : TexteSombre ou TexteClair
        // si l'un atteint 4,5:1, sinon noir pur ou TexteClair.
        public static string CouleurTexteSur(string fond) {
            double sombre = Contraste(fond, TexteSombre), clair = Contraste(fond, TexteClair);
            if (Math.Max(sombre, clair) >= 4.5) return sombre >= clair ? TexteSombre : TexteClair;
            // Neither reaches 4.5:1, so the choice is between pure black and white.
            return Contraste(fond, "#000000") >= clair ? "#000000" : TexteClair;
        }

        public static string Eclaircir(string c, double part) {
            int r, g, b;
            Composantes(c, out r, out g, out b);
            // part 0 leaves the colour unchanged and part 1 gives white. Math.Round rounds halves
            // to the even integer.
            return Hex((int)Math.Round(r + (255 - r) * part),
                       (int)Math.Round(g + (255 - g) * part),
                       (int)Math.Round(b + (255 - b) * part));
        }

        // Couleur accent la plus proche demandée mais lisible sur le fond de la
        // fenêtre (#08121B) : rapprochée du blanc pas à pas, jusqu'à 4,5:1.
        public static string AccentLisible(string couleur) {
            if (!CouleurValide(couleur)) return AccentParDefaut;
            string c = couleur.ToUpperInvariant();
            // Each step lightens the original colour by a further 5 %, not the previous result.
            // Step 20 gives pure white, which always reaches 4.5:1 on FondFenetre, so the loop
            // always ends with a readable colour.
            for (int pas = 0; pas <= 20 && Contraste(c, FondFenetre) < 4.5; pas++) {
                c = Eclaircir(couleur, pas * 0.05).ToUpperInvariant();
            }
            return c;
        }

        // Remplace trait pour trait les couleurs du carré standard par celles
        // de la marque (6 caractères de part et d'autre).
        public static string AppliquerAccent(string texte) {
            if (!Active || String.IsNullOrEmpty(texte)) return texte;
            // Substring(1) drops the "#". The six digits are replaced wherever they appear, in any
            // case.
            texte = Regex.Replace(texte, "11C562", Accent.Substring(1), RegexOptions.IgnoreCase);
            texte = Regex.Replace(texte, "04150B", AccentTexte.Substring(1), RegexOptions.IgnoreCase);
            texte = Regex.Replace(texte, "7FE3A8", AccentClair.Substring(1), RegexOptions.IgnoreCase);
            return texte;
        }

        // Dans un XAML : couleurs remplacées, et toute occurrence du nom par
        // défaut remplacée par le nom de la marque (échappé).
        public static string AppliquerXaml(string xaml) {
            if (!Active) return xaml;
            xaml = AppliquerAccent(xaml);
            // Colours are replaced before the name. The name is escaped because it is inserted
            // into markup.
            return xaml.Replace(NomParDefaut, SecurityElement.Escape(Nom));
        }

        static string Court(string s, int max) {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s ?? "") {
                sb.Append(c < ' ' || c == 127 || c == '<' || c == '>' ? ' ' : c);
            }
            string propre = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            // Trimmed again after cutting so no trailing space remains.
            return propre.Length <= max ? propre : propre.Substring(0, max).Trim();
        }

        public static bool LogoValide(byte[] b) {
            // 33 bytes is the PNG signature (8) plus an IHDR chunk (25). Only the size and the
            // signature are checked here.
            if (b == null || b.Length < 33 || b.Length > MaxLogo) return false;
            for (int i = 0; i < SignaturePng.Length; i++) {
                if (b[i] != SignaturePng[i]) return false;
            }
            return true;
        }

        public static byte[] DecoderLogo(string base64) {
            // Rejects oversized text before decoding. 150 Kio is 153600 bytes, so 153600 * 4 / 3 =
            // 204800 Base64 characters, plus 8 for padding.
            if (String.IsNullOrEmpty(base64) || base64.Length > MaxLogo * 4 / 3 + 8) return null;
            try {
                byte[] b = Convert.FromBase64String(base64);
                return LogoValide(b) ? b : null;
            } catch {
                return null;
            }
        }

        // Construit une marque validée à partir d'un objet JSON (cache ou
        // réponse) ; null si elle ne correspond pas à l'identifiant attendu ou
        // si les champs ne sont pas présentables.
        public static DonneesMarque Construire(Dictionary<string, object> m, string idAttendu, byte[] logo) {
            if (m == null || idAttendu.Length == 0) return null;
            // The id must match exactly: a cache or reply for another brand is rejected.
            if (Json.Chaine(m, "id") != idAttendu) return null;
            string nom = Court(Json.Chaine(m, "nom"), 40);
            // A name shorter than 2 characters after cleaning rejects the whole brand.
            if (nom.Length < 2) return null;
            DonneesMarque d = new DonneesMarque();
            d.Id = idAttendu;
            d.Nom = nom;
            string couleur = Json.Chaine(m, "couleur");
            // An empty colour means the default palette is used in full.
            d.Couleur = CouleurValide(couleur) ? couleur.ToLowerInvariant() : "";
            d.Aide = Court(Json.Chaine(m, "aide"), 200);
            string mail = Court(Json.Chaine(m, "mail"), 100);
            d.Mail = ReMail.IsMatch(mail) ? mail : "";
            d.Tel = Court(Json.Chaine(m, "tel"), 30);
            // A missing key means true; otherwise Json.Booleen decides.
            d.Signature = !m.ContainsKey("signature") || Json.Booleen(m, "signature");
            d.Logo = LogoValide(logo) ? logo : null;
            string emp = Json.Chaine(m, "empreinte").ToLowerInvariant();
            d.Empreinte = ReEmpreinte.IsMatch(emp) ? emp : "";
            return d;
        }

        // Écriture atomique : fichier temporaire puis remplacement, pour ne
        // jamais laisser un cache à moitié écrit.
        static void EcrireAtomique(string chemin, byte[] contenu) {
            string tmp = chemin + ".tmp";
            File.WriteAllBytes(tmp, contenu);
            // File.Replace needs an existing target and File.Move needs a missing one, hence the
            // branch.
            if (File.Exists(chemin)) File.Replace(tmp, chemin, null);
            else File.Move(tmp, chemin);
        }

        // Écrit le cache (logo, puis marque.json : le JSON NE RÉFÉRENCE LE LOGO
        // QU'UNE FOIS celui-ci écrit).
        public static bool EcrireCache(string dossier, DonneesMarque d) {
            try {
                Directory.CreateDirectory(dossier);
                string chLogo = Path.Combine(dossier, FichierLogo);
                // With no logo, an older png is deleted so it can't be shown with the new brand.
                if (d.Logo != null) EcrireAtomique(chLogo, d.Logo);
                else if (File.Exists(chLogo)) File.Delete(chLogo);

                Dictionary<string, object> o = new Dictionary<string, object>();
                o["id"] = d.Id;
                o["nom"] = d.Nom;
                o["couleur"] = d.Couleur;
                o["aide"] = d.Aide;
                o["mail"] = d.Mail;
                o["tel"] = d.Tel;
                o["signature"] = d.Signature;
                o["empreinte"] = d.Empreinte;
                // Only a flag is stored; the png lives in its own file.
                o["logo"] = d.Logo != null;
                EcrireAtomique(Path.Combine(dossier, FichierJson),
                               new UTF8Encoding(false).GetBytes(Json.Ecrire(o)));
                return true;
            } catch (Exception e) {
                Journal.Ecrire("marque : cache non écrit : " + e.Message);
                return false;
            }
        }

        // Charge le cache s'il correspond EXACTEMENT à l'identifiant attendu.
        // AUCUNE écriture, quoi qu'il se passe.
        public static DonneesMarque LireCache(string dossier, string idAttendu) {
            try {
                string chJson = Path.Combine(dossier, FichierJson);
                if (idAttendu.Length == 0 || !File.Exists(chJson)) return null;
                Dictionary<string, object> m = Json.Lire(File.ReadAllText(chJson, Encoding.UTF8));
                byte[] logo = null;
                string chLogo = Path.Combine(dossier, FichierLogo);
                if (Json.Booleen(m, "logo") && File.Exists(chLogo)
                    && new FileInfo(chLogo).Length <= MaxLogo) logo = File.ReadAllBytes(chLogo);
                DonneesMarque d = Construire(m, idAttendu, logo);
                // Un logo annoncé dans le JSON mais absent/invalide = cache corrompu.
                if (d != null && Json.Booleen(m, "logo") && d.Logo == null) d.Empreinte = "";
                return d;
            } catch {
                return null;
            }
        }

        // Supprime tout le cache.
        public static void EffacerCache(string dossier) {
            // Also removes temporaries left by an interrupted write.
            foreach (string nom in new string[] { FichierJson, FichierLogo, FichierId,
                                                  FichierJson + ".tmp", FichierLogo + ".tmp" }) {
                try { File.Delete(Path.Combine(dossier, nom)); } catch { }
            }
        }

        public static void MemoriserId(string dossier, string id) {
            try {
                string ch = Path.Combine(dossier, FichierId);
                id = NormaliserId(id);
                if (id.Length == 0) {
                    // An empty or invalid id removes the remembered file instead of writing it.
                    if (File.Exists(ch)) File.Delete(ch);
                    return;
                }
                Directory.CreateDirectory(dossier);
                EcrireAtomique(ch, Encoding.ASCII.GetBytes(id));
            } catch (Exception e) {
                Journal.Ecrire("marque : identifiant non mémorisé : " + e.Message);
            }
        }

        public static string LireIdMemorise(string dossier) {
            try {
                string ch = Path.Combine(dossier, FichierId);
                // A remembered file of 64 bytes or more is ignored.
                return File.Exists(ch) && new FileInfo(ch).Length < 64
                    ? NormaliserId(File.ReadAllText(ch, Encoding.ASCII)) : "";
            } catch {
                return "";
            }
        }

        // Applique une marque VALIDÉE aux valeurs runtime ; null = repli intégral.
        public static void Appliquer(DonneesMarque d) {
            if (d == null) {
                Active = false;
                Nom = NomParDefaut;
                Accent = AccentParDefaut; AccentTexte = TexteSombre; AccentClair = "#7FE3A8";
                Aide = ""; Mail = ""; Tel = "";
                Signature = false;
                LogoPng = null;
                return;
            }
            Active = true;
            Nom = d.Nom;
            if (d.Couleur.Length > 0) {
                // Accent must be set first: AccentTexte and AccentClair are derived from the
                // adjusted accent, not from the requested colour.
                Accent = AccentLisible(d.Couleur);
                AccentTexte = CouleurTexteSur(Accent);
                // Example: a component 0x11 becomes 17 + 238 * 0.55 = 147.9, rounded to 148
                // (0x94).
                AccentClair = Eclaircir(Accent, 0.55).ToUpperInvariant();
            } else {
                // Sans couleur : repli INTÉGRAL sur la palette par défaut.
                Accent = AccentParDefaut;
                AccentTexte = TexteSombre;
                AccentClair = "#7FE3A8";
            }
            Aide = d.Aide;
            Mail = d.Mail;
            Tel = d.Tel;
            Signature = d.Signature;
            LogoPng = d.Logo;
        }

        // Appelé au début du lancement. AUCUNE écriture de cache.
        public static void Initialiser(string[] args, string cheminExe, bool copieInstallee) {
            try {
                string dossier = Journal.Dossier;
                string explicite;
                // The remembered id is only read for the installed copy.
                Id = Resoudre(args, cheminExe, copieInstallee ? LireIdMemorise(dossier) : "", out explicite);
                IdExplicite = explicite;
                DonneesMarque d = LireCache(dossier, Id);
                Appliquer(d);
                // Kept for comparison with brands received from the server.
                EmpreinteCache = d != null ? d.Empreinte : "";
            } catch (Exception e) {
                Journal.Ecrire("marque : " + e.Message);
                // Any failure leaves the full default brand.
                Appliquer(null);
            }
        }

        // Une marque reçue dans un OK du serveur N'EST PAS appliquée
        // en direct : elle remplace le CACHE et s'affiche au PROCHAIN lancement.
        // Elle n'est retenue que si marque.id ÉGALE l'identifiant résolu.
        public static bool Recevoir(Dictionary<string, object> ok, string dossier) {
            try {
                if (ok == null || Id.Length == 0) return false;
                object o;
                if (!ok.TryGetValue("marque", out o)) return false;
                Dictionary<string, object> m = o as Dictionary<string, object>;
                if (m == null || Json.Chaine(m, "id") != Id) return false;
                // The server reports that the brand has not changed.
                if (Json.Booleen(m, "inchange")) return false;
                DonneesMarque d = Construire(m, Id, DecoderLogo(Json.Chaine(m, "logo")));
                if (d == null) { Journal.Ecrire("marque reçue ignorée (invalide)"); return false; }
                // An empty fingerprint never counts as unchanged, so such a brand is written again
                // on every reception.
                if (d.Empreinte.Length > 0 && d.Empreinte == EmpreinteCache) return false;
                if (!EcrireCache(dossier, d)) return false;
                // Updated only after the cache was written, so a failed write is retried on the
                // next reception.
                EmpreinteCache = d.Empreinte;
                Journal.Ecrire("marque « " + d.Id + " » enregistrée (affichée au prochain lancement)");
                return true;
            } catch (Exception e) {
                Journal.Ecrire("marque ignorée : " + e.Message);
                return false;
            }
        }

        // Mémorise l'identifiant explicite (et seulement lui) pour les
        // lancements suivants de la copie installée.
        public static void MemoriserPourInstallation() {
            // An empty IdExplicite makes MemoriserId delete the remembered file, so a launch with
            // no explicit id forgets the previous one.
            MemoriserId(Journal.Dossier, IdExplicite);
        }
    }
}
