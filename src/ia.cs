/*
 * Builds JSON request bodies for an assistant relay and turns each HTTP status and response body
 * into a result object, then formats those results as short display lines. On the request side,
 * Tronquer caps text, Contexte makes a sanitized bracketed prefix and Preparer fits prefix plus
 * question into MaxQuestion before CorpsChat serializes it. On the response side, Lire parses
 * leniently, and Texte, Objet and Entier read bounded fields with fallbacks of "", null or -1. The
 * Analyser methods check the status first and look at the body's content only after that. All
 * members are static and no state is kept between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TordaRa
{
    internal static class Ia
    {
        /// <summary>
        /// Character budget for the question. Preparer spends part of it on the context prefix, and
        /// CorpsChat applies it again to the final text.
        /// </summary>
        public const int MaxQuestion = 2000;
        public const string Etiquette = "Assistant IA";

        /// <summary>
        /// Null becomes "", and the text is trimmed before measuring. A negative max is treated as
        /// 0. The cut never leaves a lone high surrogate at the end: with "abc" plus a two-char
        /// emoji and max 4, q[3] is a high surrogate, so fin drops to 3 and the result is "abc".
        /// </summary>
        public static string Tronquer(string q, int max)
        {
            q = (q ?? "").Trim();
            if (max < 0)
                max = 0;
            if (q.Length <= max)
                return q;
            int fin = max;
            if (fin > 0 && char.IsHighSurrogate(q[fin - 1]))
                fin--;
            // TrimEnd after the cut can make the result shorter than max.
            return q.Substring(0, fin).TrimEnd();
        }

        /// <summary>
        /// Drops guillemets and square brackets from the name, because they are the characters that
        /// delimit the prefix. Other control characters, including DEL, become spaces. Any system
        /// value other than a case-insensitive "Android", null included, is reported as Windows.
        /// The trailing space lets the question follow directly.
        /// </summary>
        public static string Contexte(string nomPoste, string systeme)
        {
            StringBuilder nettoye = new StringBuilder();
            foreach (char car in nomPoste ?? "")
            {
                if (car == '«' || car == '»' || car == '[' || car == ']')
                    continue;
                nettoye.Append(car < ' ' || car == 127 ? ' ' : car);
            }
            // Tronquer also trims, so a name made only of control characters ends up empty and
            // falls back to "sans nom".
            string nom = Tronquer(nettoye.ToString(), 60);
            if (nom.Length == 0)
                nom = "sans nom";
            string plateforme = string.Equals(systeme, "Android", StringComparison.OrdinalIgnoreCase) ? "Android" : "Windows";
            return "[Contexte : prise en main du poste « " + nom + " » (" + plateforme + ")] ";
        }

        /// <summary>
        /// The context is cut to 300 characters and is not trimmed. The question gets whatever
        /// remains of MaxQuestion. For example, a 120-char context leaves 1880 for the question.
        /// Since the context is at most 300, the question budget is at least 1700 and the total
        /// stays within 2000.
        /// </summary>
        public static string Preparer(string question, string contexte)
        {
            contexte = contexte ?? "";
            if (contexte.Length > 300)
                contexte = contexte.Substring(0, 300);
            return contexte + Tronquer(question, MaxQuestion - contexte.Length);
        }

        /// <summary>
        /// The question is truncated and trimmed again here. id_conversation is sent only when
        /// positive, so a first message leaves it out. profil is left out when null or empty.
        /// </summary>
        public static string CorpsChat(string q, int idConversation, string profil)
        {
            Dictionary<string, object> corps = new Dictionary<string, object>();
            corps["q"] = Tronquer(q, MaxQuestion);
            if (idConversation > 0)
                corps["id_conversation"] = idConversation;
            if (!string.IsNullOrEmpty(profil))
                corps["profil"] = profil;
            return Json.Ecrire(corps);
        }

        public static string CorpsModeles()
        {
            return "{}";
        }

        /// <summary>
        /// Null credentials are sent as empty strings. The compte field is added only when bridge
        /// is true.
        /// </summary>
        public static string CorpsConnexion(string login, string passe, bool bridge = false)
        {
            Dictionary<string, object> corps = new Dictionary<string, object>();
            corps["login"] = login ?? "";
            corps["passe"] = passe ?? "";
            if (bridge)
                corps["compte"] = "bridge";
            return Json.Ecrire(corps);
        }

        public static string CorpsRenvoi(string challenge)
        {
            Dictionary<string, object> corps = new Dictionary<string, object>();
            corps["challenge"] = challenge ?? "";
            return Json.Ecrire(corps);
        }

        /// <summary>
        /// The code is trimmed of surrounding spaces, but the challenge is passed as is.
        /// </summary>
        public static string CorpsDeuxFacteurs(string challenge, string code)
        {
            Dictionary<string, object> corps = new Dictionary<string, object>();
            corps["challenge"] = challenge ?? "";
            corps["code"] = (code ?? "").Trim();
            return Json.Ecrire(corps);
        }

        /// <summary>
        /// A blank body and any parse exception both yield null, so callers treat an unreadable
        /// body the same as no body.
        /// </summary>
        private static Dictionary<string, object> Lire(string corps)
        {
            if (string.IsNullOrWhiteSpace(corps))
                return null;
            try
            {
                return Json.Lire(corps);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns "" for a null dictionary. It removes control characters except newline, carriage
        /// return and tab, then cuts to max. Because filtering runs first, max counts only the
        /// characters that were kept.
        /// </summary>
        private static string Texte(Dictionary<string, object> d, string cle, int max)
        {
            string brut = d == null ? "" : Json.Chaine(d, cle);
            StringBuilder filtre = new StringBuilder();
            foreach (char car in brut)
            {
                if (car >= ' ' || car == '\n' || car == '\r' || car == '\t')
                    filtre.Append(car);
            }
            string texte = filtre.ToString();
            if (texte.Length <= max)
                return texte;
            return texte.Substring(0, max);
        }

        /// <summary>
        /// Returns null when the dictionary is null, the key is absent, or the value is not a
        /// nested JSON object.
        /// </summary>
        private static Dictionary<string, object> Objet(Dictionary<string, object> d, string cle)
        {
            object valeur;
            if (d == null || !d.TryGetValue(cle, out valeur))
                return null;
            return valeur as Dictionary<string, object>;
        }

        /// <summary>
        /// Returns -1 for a missing, null or unconvertible value. Going through double accepts
        /// numeric strings in invariant culture, and Convert.ToInt64 rounds halves to even: 12.5
        /// gives 12 and 13.5 gives 14. A value outside the long range throws, which is caught and
        /// turns into -1.
        /// </summary>
        private static long Entier(Dictionary<string, object> d, string cle)
        {
            object valeur;
            if (d == null || !d.TryGetValue(cle, out valeur) || valeur == null)
                return -1L;
            try
            {
                return Convert.ToInt64(Convert.ToDouble(valeur, CultureInfo.InvariantCulture));
            }
            catch
            {
                return -1L;
            }
        }

        /// <summary>
        /// Any status other than 200 returns at once with a Genre and a message. For 400, 409 and
        /// unlisted codes, the server's erreur text is preferred when present. On 200, an
        /// unreadable body fails. Quota, ids, flags and alerts are read before success is checked,
        /// so they are filled even when success is false. Ok becomes true only when success is true
        /// and texte is not blank.
        /// </summary>
        public static ReponseIa AnalyserChat(int statut, string corps)
        {
            ReponseIa reponse = new ReponseIa();
            Dictionary<string, object> donnees = Lire(corps);
            // Read before the switch so the same text serves the error statuses and the
            // success-false case below.
            string erreur = Texte(donnees, "erreur", 300);
            switch (statut)
            {
                case 200:
                    break;
                case -1:
                    return Echec(reponse, GenreIa.Delai, "L'assistant n'a pas répondu à temps : réessayez.");
                case 0:
                    return Echec(reponse, GenreIa.Injoignable, "Le relais est injoignable : vérifiez la connexion.");
                case 400:
                    return Echec(reponse, GenreIa.Requete, erreur.Length > 0 ? erreur : "Question refusée : reformulez-la.");
                case 401:
                    return Echec(reponse, GenreIa.Session, "Votre session a expiré : reconnectez-vous à Bridge.");
                case 409:
                    return Echec(reponse, GenreIa.Indisponible, erreur.Length > 0 ? erreur : "L'assistant n'est plus disponible : reconnectez-vous.");
                case 429:
                    return Echec(reponse, GenreIa.Occupee, "Une question est déjà en cours : attendez sa réponse.");
                case 502:
                case 503:
                    return Echec(reponse, GenreIa.Injoignable, "RALRENO est injoignable pour le moment : réessayez dans un instant.");
                default:
                    return Echec(reponse, GenreIa.Autre, erreur.Length > 0 ? erreur : "Erreur du service (code " + statut + ").");
            }

            if (donnees == null)
                return Echec(reponse, GenreIa.Autre, "Réponse illisible de l'assistant : réessayez.");
            LireQuota(reponse, Objet(donnees, "quota"));
            // Entier's -1 for a missing id clamps to 0, and oversized values clamp to
            // int.MaxValue: 5000000000 becomes 2147483647.
            reponse.IdConversation = (int)Math.Max(0L, Math.Min(int.MaxValue, Entier(donnees, "id_conversation")));
            reponse.Propositions = (int)Math.Max(0L, Math.Min(10000L, Entier(donnees, "propositions")));
            reponse.Simulee = Json.Booleen(donnees, "mock");
            reponse.Modele = Texte(donnees, "local", 60).Trim();
            object alertes;
            // A string is also IEnumerable, so it is excluded to stop it from being split into
            // single characters. Blank entries are skipped, at most 5 alerts are kept, and each is
            // cut to 300 characters.
            if (donnees.TryGetValue("alertes", out alertes) && alertes is IEnumerable && !(alertes is string))
            {
                foreach (object element in (IEnumerable)alertes)
                {
                    string alerte = Convert.ToString(element ?? "").Trim();
                    if (alerte.Length > 0 && reponse.Alertes.Count < 5)
                        reponse.Alertes.Add(alerte.Length > 300 ? alerte.Substring(0, 300) : alerte);
                }
            }
            // With success false, the answer text is not read at all. Genre becomes Autre and Ok
            // stays unset.
            if (!Json.Booleen(donnees, "success"))
            {
                reponse.Genre = GenreIa.Autre;
                reponse.Erreur = erreur.Length > 0 ? erreur : "L'assistant n'a pas pu répondre.";
                return reponse;
            }
            // The blank check uses a trimmed copy. The untrimmed text, up to 20000 characters, is
            // what gets stored.
            reponse.Texte = Texte(donnees, "texte", 20000);
            if (reponse.Texte.Trim().Length == 0)
                return Echec(reponse, GenreIa.Autre, "L'assistant a renvoyé une réponse vide.");
            reponse.Ok = true;
            return reponse;
        }

        /// <summary>
        /// Sets only Genre and Erreur, leaving Ok at its default, and returns the same instance so
        /// callers can use it in a single return.
        /// </summary>
        private static ReponseIa Echec(ReponseIa r, GenreIa genre, string message)
        {
            r.Genre = genre;
            r.Erreur = message;
            return r;
        }

        /// <summary>
        /// Without a quota object, QuotaConnu stays false. A missing limite or reste becomes -1,
        /// which LigneQuota reads as unknown.
        /// </summary>
        private static void LireQuota(ReponseIa r, Dictionary<string, object> q)
        {
            if (q == null)
                return;
            r.QuotaConnu = true;
            r.QuotaIllimite = Json.Booleen(q, "illimite");
            r.QuotaLimite = Entier(q, "limite");
            r.QuotaReste = Entier(q, "reste");
        }

        /// <summary>
        /// A non-200 status or an unreadable body returns the untouched default instance. Espace is
        /// filled, up to 80 characters, only when disponible is true.
        /// </summary>
        public static DisponibiliteIa AnalyserDisponibilite(int statut, string corps)
        {
            DisponibiliteIa disponibilite = new DisponibiliteIa();
            Dictionary<string, object> donnees = statut == 200 ? Lire(corps) : null;
            if (donnees == null)
                return disponibilite;
            disponibilite.Disponible = Json.Booleen(donnees, "disponible");
            disponibilite.Espace = disponibilite.Disponible ? Texte(donnees, "espace", 80) : "";
            return disponibilite;
        }

        /// <summary>
        /// Unless the status is 200 and local is true, the untouched default instance is returned.
        /// Each profile entry that is not an object, or that has no profil, is skipped. An empty
        /// libelle falls back to the profil text.
        /// </summary>
        public static ModelesIa AnalyserModeles(int statut, string corps)
        {
            ModelesIa modeles = new ModelesIa();
            Dictionary<string, object> donnees = statut == 200 ? Lire(corps) : null;
            if (donnees == null || !Json.Booleen(donnees, "local"))
                return modeles;
            modeles.Local = true;
            object joignable;
            // Counts as reachable unless the key holds a real boolean false. A missing key or a
            // non-boolean value both give true.
            modeles.Joignable = !donnees.TryGetValue("joignable", out joignable) || !(joignable is bool) || (bool)joignable;
            modeles.Defaut = Texte(donnees, "defaut", 30);
            modeles.Choix = Texte(donnees, "choix", 30);
            object profils;
            if (donnees.TryGetValue("profils", out profils) && profils is IEnumerable && !(profils is string))
            {
                foreach (object element in (IEnumerable)profils)
                {
                    Dictionary<string, object> fiche = element as Dictionary<string, object>;
                    if (fiche == null)
                        continue;
                    ModeleIa modele = new ModeleIa
                    {
                        Profil = Texte(fiche, "profil", 30),
                        Libelle = Texte(fiche, "libelle", 60),
                        Description = Texte(fiche, "description", 200),
                        Actif = Json.Booleen(fiche, "actif"),
                        Installe = Json.Booleen(fiche, "installe")
                    };
                    if (modele.Profil.Length == 0)
                        continue;
                    if (modele.Libelle.Length == 0)
                        modele.Libelle = modele.Profil;
                    // Only the adding stops after 12 profiles. The loop still reads later entries
                    // and drops them.
                    if (modeles.Profils.Count < 12)
                        modeles.Profils.Add(modele);
                }
            }
            return modeles;
        }

        /// <summary>
        /// On 200 with a readable body, the two-factor step wins when etape is "2fa" and a
        /// challenge is present. Otherwise the connected step needs ok plus a user object, and
        /// anything else gets a generic message with Etape left at its default. A 200 with an
        /// unreadable body falls into the switch and yields "Connexion impossible (code 200)."
        /// </summary>
        public static ResultatConnexion AnalyserConnexion(int statut, string corps, bool deuxFacteurs)
        {
            ResultatConnexion resultat = new ResultatConnexion();
            Dictionary<string, object> donnees = Lire(corps);
            // Reads the error key, unlike AnalyserChat's erreur. It is capped at 60 characters and
            // compared to fixed codes in the 403 and 503 branches.
            string erreur = Texte(donnees, "error", 60);
            if (statut == 200 && donnees != null)
            {
                if (Texte(donnees, "etape", 10) == "2fa" && Texte(donnees, "challenge", 200).Length > 0)
                {
                    resultat.Etape = EtapeConnexion.DeuxFacteurs;
                    resultat.Challenge = Texte(donnees, "challenge", 200);
                    resultat.EmailMasque = Texte(donnees, "emailMasque", 120);
                    return resultat;
                }
                Dictionary<string, object> utilisateur = Objet(donnees, "user");
                if (Json.Booleen(donnees, "ok") && utilisateur != null)
                {
                    resultat.Etape = EtapeConnexion.Connecte;
                    resultat.Email = Texte(utilisateur, "email", 120);
                    return resultat;
                }
                resultat.Message = "Réponse inattendue du relais.";
                return resultat;
            }

            switch (statut)
            {
                case -1:
                    resultat.Message = "Le relais n'a pas répondu à temps.";
                    break;
                case 0:
                    resultat.Message = "Le relais est injoignable : vérifiez la connexion.";
                    break;
                case 401:
                    if (deuxFacteurs)
                    {
                        // With tentativesRestantes 2 the message is "Code incorrect (2 essais
                        // restants).", and with 1 the singular form is used. A value of 0, a
                        // missing value or an unreadable body gives "Code incorrect ou expiré."
                        long restantes = donnees == null ? -1L : Entier(donnees, "tentativesRestantes");
                        resultat.Message = "Code incorrect" + (restantes > 0L
                            ? " (" + restantes + (restantes > 1L ? " essais restants)." : " essai restant).")
                            : " ou expiré.");
                    }
                    else
                    {
                        resultat.Message = "Identifiant ou mot de passe incorrect.";
                    }
                    break;
                case 403:
                    // These are exact matches. Any other code is shown in parentheses, or left out
                    // when empty.
                    if (erreur == "DEUXFA_REQUIS")
                        resultat.Message = "La double authentification est obligatoire : activez-la sur votre compte RALRENO, puis reconnectez-vous.";
                    else if (erreur == "DROIT_SUPPORT_REQUIS")
                        resultat.Message = "Ce compte n'a pas le droit d'utiliser ce service (droit « support » requis).";
                    else
                        resultat.Message = "Connexion refusée par le relais" + (erreur.Length > 0 ? " (" + erreur + ")." : ".");
                    break;
                case 429:
                    resultat.Message = "Trop de tentatives : réessayez dans quelques minutes.";
                    break;
                case 502:
                    // The upstream status is added only when positive.
                    resultat.Message = "Réponse inattendue de RALRENO" + (donnees != null && Entier(donnees, "statutAmont") > 0L
                        ? " (code " + Entier(donnees, "statutAmont") + ")."
                        : ".");
                    break;
                case 503:
                    // These are prefix matches, so any error starting with either prefix gets the
                    // temporary-unavailability message.
                    resultat.Message = erreur.StartsWith("COMPTE_BRIDGE") || erreur.StartsWith("BRIDGE_")
                        ? "Les comptes Bridge sont momentanément indisponibles : réessayez plus tard."
                        : "RALRENO est injoignable pour le moment.";
                    break;
                default:
                    resultat.Message = erreur.Length > 0 ? "Connexion refusée (" + erreur + ")." : "Connexion impossible (code " + statut + ").";
                    break;
            }
            return resultat;
        }

        /// <summary>
        /// Returns "" when the quota is unknown, and an unlimited quota takes priority. With reste
        /// unknown, only a known limit is shown. Otherwise singular or plural wording is used, and
        /// " sur limite" is added only for a positive limit: reste 3 and limite 10 give "3
        /// questions restantes sur 10", while reste 0 gives "Plus aucune question".
        /// </summary>
        public static string LigneQuota(ReponseIa r)
        {
            if (r == null || !r.QuotaConnu)
                return "";
            if (r.QuotaIllimite)
                return "Quota illimité";
            if (r.QuotaReste < 0L)
            {
                if (r.QuotaLimite < 0L)
                    return "";
                return "Quota : " + r.QuotaLimite + " questions";
            }
            string reste = r.QuotaReste == 0L
                ? "Plus aucune question"
                : r.QuotaReste + (r.QuotaReste > 1L ? " questions restantes" : " question restante");
            if (r.QuotaLimite <= 0L)
                return reste;
            return reste + " sur " + r.QuotaLimite;
        }

        /// <summary>
        /// Empty for zero or negative counts. 1 uses the singular form and 2 or more the plural.
        /// </summary>
        public static string LignePropositions(int n)
        {
            if (n <= 0)
                return "";
            return n + (n > 1 ? " propositions à valider" : " proposition à valider") + " dans la console RALRENO ou l'application Jalrodex.";
        }

        /// <summary>
        /// Unlike LigneQuota, this expects a non-null r. It returns "" when neither mention applies
        /// and otherwise joins the mentions with " · ".
        /// </summary>
        public static string LigneMentions(ReponseIa r)
        {
            List<string> mentions = new List<string>();
            if (r.Simulee)
                mentions.Add("réponse simulée");
            if (r.Modele.Length > 0)
                mentions.Add("modèle : " + r.Modele);
            return string.Join(" · ", mentions.ToArray());
        }

        /// <summary>
        /// Looks up the caller's profile, or the server's choix when none is given. A found model
        /// gives its label. If nothing is found and no profile was given, an empty choix shows
        /// "Automatique" and a non-empty one is shown raw. An unknown explicit profile is returned
        /// as is.
        /// </summary>
        public static string LibelleChoix(ModelesIa m, string profilChoisi)
        {
            if (m == null || !m.Local)
                return "";
            ModeleIa modele = m.Trouver(string.IsNullOrEmpty(profilChoisi) ? m.Choix : profilChoisi);
            if (modele != null)
                return modele.Libelle;
            if (string.IsNullOrEmpty(profilChoisi))
            {
                if (m.Choix.Length <= 0)
                    return "Automatique";
                return m.Choix;
            }
            return profilChoisi;
        }
    }
}
