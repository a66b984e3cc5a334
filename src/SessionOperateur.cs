/*
 * Holds the operator's logged-in session with the relay server and wraps each /op/ endpoint the
 * agent calls, turning JSON replies into lists, flags and messages. Every request goes through
 * Appeler with one shared cookie container, so the session cookie set at login, or rebuilt by
 * Reprendre from a DPAPI-protected file, rides on every later call. Login runs Connexion or
 * DeuxFacteurs into Terminer, which saves the cookie, loads the profile (ChargerMoi) and then the
 * assistant status (Verifier). Where an endpoint answers 401, the handler runs Oublier, which
 * clears state and the saved file. The Changement event fires through Signaler only when visible
 * state moves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TordaRa
{
    // Session de l'operateur avec son compte RALRENO
    internal sealed class SessionOperateur
    {
        /// <summary>
        /// Timeout in milliseconds (15 s) for every call except the assistant chat; Appeler uses it
        /// for both the connect and the read/write timeout.
        /// </summary>
        private const int DelaiCourtMs = 15000;
        /// <summary>
        /// Longer timeout (175 s) used only by Question, since a chat answer can take far longer
        /// than the other endpoints.
        /// </summary>
        private const int DelaiQuestionMs = 175000;
        // Revue du statut IA, au plus une fois par minute.
        private const int PeriodeVerifS = 60;
        /// <summary>
        /// Read on every call rather than stored once, so a change of server address takes effect
        /// on the next request.
        /// </summary>
        private readonly Func<string> _serveur;
        /// <summary>
        /// Guards _email and _espace, and groups the flag updates in Terminer, Reprendre,
        /// ChargerMoi, Oublier, Verifier and Retirer so a reader never sees half of one update.
        /// </summary>
        private readonly object _verrou = new object();
        /// <summary>
        /// Replaced wholesale by Reprendre and Oublier rather than cleared, so dropping the session
        /// drops every cookie at once.
        /// </summary>
        private CookieContainer _cookies = new CookieContainer();
        /// <summary>
        /// Volatile so the properties and the background check in VerifierSiBesoin read the latest
        /// value without taking the lock.
        /// </summary>
        private volatile bool _connecte;
        private volatile bool _iaDispo;
        /// <summary>
        /// Starts true and is set back to true on each login or reset; only a /op/moi answer from
        /// ChargerMoi can turn it false.
        /// </summary>
        private volatile bool _profilBridge = true;
        private volatile bool _profilSupport;
        // Vrai si le serveur juge l'exploitant capable de JALRODEX Support.
        volatile bool _supportDispoBrut;
        /// <summary>
        /// Written by ChargerMoi outside the lock; readers get it through Licence, which returns
        /// null whenever _connecte is false.
        /// </summary>
        volatile LicenceInfo _licence;
        private string _email = "";
        private string _espace = "";
        /// <summary>
        /// Tick count of the last assistant check; set at construction, so VerifierSiBesoin does
        /// nothing during the first minute unless Verifier runs first.
        /// </summary>
        private int _verifMs = Environment.TickCount;

        // Appelee quand ce qu'on VOIT change. Pas a chaque
        // verification de l'IA, seulement quand son statut change.
        public event Action Changement;

        /// <summary>
        /// serveur returns the base address of the relay; it is called afresh on every request and
        /// cookie lookup.
        /// </summary>
        public SessionOperateur(Func<string> serveur)
        {
            _serveur = serveur;
        }

        public bool Connecte { get { return _connecte; } }
        /// <summary>
        /// Each of these properties is gated by _connecte, so flags left over from an earlier
        /// session read as false or null once disconnected.
        /// </summary>
        public bool IaDisponible { get { return _connecte && _iaDispo; } }
        public bool ProfilBridge { get { return _connecte && _profilBridge; } }
        public bool SupportDisponible { get { return _connecte && _supportDispoBrut; } }
        /// <summary>
        /// Same test as SupportDisponible: attaching is allowed exactly when the server reported
        /// the support service available.
        /// </summary>
        public bool PeutRattacher { get { return _connecte && _supportDispoBrut; } }
        public LicenceInfo Licence { get { return _connecte ? _licence : null; } }
        /// <summary>
        /// Strings are read under the lock because Terminer, ChargerMoi and Oublier replace them
        /// together with other fields.
        /// </summary>
        public string Email { get { lock (_verrou) return _email; } }
        public string Espace { get { lock (_verrou) return _espace; } }

        /// <summary>
        /// Raises Changement; copying the delegate to a local first means an unsubscribe on another
        /// thread between the null test and the call cannot cause a null call.
        /// </summary>
        void Signaler()
        {
            Action a = Changement;
            if (a == null) return;
            // An exception from a subscriber is logged with its message and swallowed, so a faulty
            // handler never breaks the session code that raised the event.
            try { a(); }
            catch (Exception e) { Journal.Ecrire("session opérateur : " + e.Message); }
        }

        /// <summary>
        /// Statut holds the HTTP code, or -1 for a timeout and 0 for any other failure with no
        /// response; Corps is "" in those two cases.
        /// </summary>
        struct Retour { public int Statut; public string Corps; }

        /// <summary>
        /// Single HTTP path for the whole class: builds the request, sends a JSON body for writing
        /// methods and turns every outcome into a Retour instead of throwing, so callers only
        /// branch on Statut.
        /// </summary>
        Retour Appeler(string methode, string chemin, string corps, int delaiMs)
        {
            try
            {
                var requete = (HttpWebRequest)WebRequest.Create(_serveur().TrimEnd('/') + chemin);
                requete.Method = methode;
                requete.Timeout = delaiMs;
                requete.ReadWriteTimeout = delaiMs;
                // The shared container both sends the session cookie and stores any cookie the
                // server sets, which is how the login cookie reaches later calls.
                requete.CookieContainer = _cookies;
                requete.Headers["X-Jalrodex"] = "1";
                // Stops the request from waiting for a 100-Continue reply before sending its body.
                requete.ServicePoint.Expect100Continue = false;
                if (methode == "POST" || methode == "PATCH" || methode == "PUT")
                {
                    // A null body on a writing method is sent as an empty JSON object.
                    var charge = Encoding.UTF8.GetBytes(corps ?? "{}");
                    requete.ContentType = "application/json; charset=utf-8";
                    requete.ContentLength = charge.Length;
                    using (var flux = requete.GetRequestStream()) flux.Write(charge, 0, charge.Length);
                }
                // With HttpWebRequest a 4xx or 5xx answer arrives as a WebException, so only
                // successful codes return from here.
                using (var rep = (HttpWebResponse)requete.GetResponse())
                    return new Retour { Statut = (int)rep.StatusCode, Corps = Lire(rep) };
            }
            catch (WebException erreur)
            {
                // Error answers still carry a status and body; reading them lets callers act on
                // 401, 404, 409 or an "erreur" message.
                var rep = erreur.Response as HttpWebResponse;
                if (rep != null) using (rep) return new Retour { Statut = (int)rep.StatusCode, Corps = Lire(rep) };
                // No response at all: -1 for a timeout, 0 for DNS, connection or other transport
                // failures; both fall into the callers' non-200 branches.
                return new Retour { Statut = erreur.Status == WebExceptionStatus.Timeout ? -1 : 0, Corps = "" };
            }
            catch (Exception erreur)
            {
                // Only the exception type name is logged, not its message.
                Journal.Ecrire("appel au relais impossible : " + erreur.GetType().Name);
                return new Retour { Statut = 0, Corps = "" };
            }
        }

        /// <summary>
        /// Reads the response body as UTF-8, stopping once at least 1048576 characters are held;
        /// the check runs before each append, so the result can exceed that by up to 4095
        /// characters.
        /// </summary>
        static string Lire(HttpWebResponse rep)
        {
            using (var flux = rep.GetResponseStream())
            using (var lecteur = new StreamReader(flux, Encoding.UTF8))
            {
                // Plafond : sans lui, un relais en boucle ou mal
                // configure remplissait la memoire de l'agent.
                var sb = new StringBuilder();
                var tampon = new char[4096];
                int n;
                // Example: after 256 full reads sb holds exactly 1048576 characters, the test
                // fails and the loop ends without reading further.
                while ((n = lecteur.Read(tampon, 0, tampon.Length)) > 0 && sb.Length < 1048576)
                    sb.Append(tampon, 0, n);
                return sb.ToString();
            }
        }

        /// <summary>
        /// bridge is forwarded to the login body; the reply goes through Terminer, which only
        /// changes state when the step is Connecte.
        /// </summary>
        public ResultatConnexion Connexion(string login, string passe, bool bridge = false)
        {
            // The false third argument tells the parser this reply comes from the password step,
            // not from the two-factor step.
            var r = Appeler("POST", "/op/login", Ia.CorpsConnexion(login, passe, bridge), DelaiCourtMs);
            return Terminer(Ia.AnalyserConnexion(r.Statut, r.Corps, false));
        }

        // Le serveur annonce si son service Bridge est joignable.
        public bool ModeBridgeDisponible()
        {
            // Called without checking _connecte, so it can be asked before login; any non-200
            // status, a missing flag or a parse error all mean false.
            var r = Appeler("GET", "/op/modes", null, DelaiCourtMs);
            if (r.Statut != 200) return false;
            try
            {
                var o = Json.Lire(r.Corps);
                return o != null && Json.Booleen(o, "compteBridge");
            }
            catch { return false; }
        }

        // Nouvel envoi du code par courriel, avec le meme invite 2FA.
        public string RenvoiCode(string challenge)
        {
            // Returns "" when the server accepted the resend, otherwise the message the connection
            // parser derives from the status and body.
            var r = Appeler("POST", "/op/2fa-renvoi", Ia.CorpsRenvoi(challenge), DelaiCourtMs);
            if (r.Statut != 200)
                return Ia.AnalyserConnexion(r.Statut, r.Corps, true).Message;
            return "";
        }

        public ResultatConnexion DeuxFacteurs(string challenge, string code)
        {
            // Same finishing path as Connexion, with the parser told this is the two-factor step.
            var r = Appeler("POST", "/op/2fa", Ia.CorpsDeuxFacteurs(challenge, code), DelaiCourtMs);
            return Terminer(Ia.AnalyserConnexion(r.Statut, r.Corps, true));
        }

        /// <summary>
        /// Common end of Connexion and DeuxFacteurs; any step other than Connecte (such as a
        /// pending 2FA challenge or an error) is returned untouched.
        /// </summary>
        ResultatConnexion Terminer(ResultatConnexion res)
        {
            // State is reset before the profile and assistant calls so nothing from a previous
            // account survives while they run.
            if (res.Etape != EtapeConnexion.Connecte) return res;
            lock (_verrou)
            {
                _email = res.Email;
                _connecte = true;
                // Assistant availability and space stay false and empty until Verifier below fills
                // them.
                _iaDispo = false;
                _espace = "";
                // Le niveau exact n'est connu que de /op/moi, qui
                // tranche des son premier appel.
                _profilBridge = true;
                _profilSupport = false;
                _supportDispoBrut = false;
            }
            Journal.Ecrire("compte RALRENO connecté");
            // Must run after the login reply, since it reads the session cookie that reply put
            // into _cookies.
            Sauver();
            // ChargerMoi can call Oublier on 401, after which Verifier returns at once because
            // _connecte is false.
            ChargerMoi();
            // Le premier statut IA vient tout de suite.
            Verifier();
            // Signals unconditionally so listeners always see the new login, even when ChargerMoi
            // and Verifier found nothing changed.
            Signaler();
            return res;
        }

        // --- Reprise entre deux integrations -------------------------
        //
        // Le cookie de session est confie au poste protege par DPAPI,
        // dans le profil de l'utilisateur Windows, et rejoue au
        // demarrage. Un jeton revoque ou expire se retire tout seul
        // grace a la premiere verification : on tombe alors sur
        // l'ecran de connexion.

        static string CheminSession
        {
            // Lives in the journal folder; Sauver creates the folder before writing.
            get { return Path.Combine(Journal.Dossier, "session-op.bin"); }
        }

        // Jeton du cookie opaque : vide s'il n'y en a pas.
        string JetonCourant()
        {
            // Any failure, such as a malformed server address, yields "" so Sauver treats it as
            // having no cookie.
            try
            {
                // Looks up cookies for the server root, which is where the session cookie is
                // expected.
                var cookies = _cookies.GetCookies(new Uri(_serveur().TrimEnd('/') + "/"));
                var c = cookies["jalrodex_op"];
                return c != null ? c.Value : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Saves the server address and the session cookie value as JSON, encrypted with DPAPI for
        /// the current Windows user, so only that user on this machine can decrypt it.
        /// </summary>
        void Sauver()
        {
            try
            {
                string jeton = JetonCourant();
                // With no jalrodex_op cookie there is nothing to replay, so any old saved session is
                // deleted rather than left to be reused.
                if (jeton.Length == 0) { EffacerSession(); return; }
                var o = new Dictionary<string, object>();
                o["serveur"] = _serveur().TrimEnd('/');
                o["cookie"] = jeton;
                // A null entropy argument means the CurrentUser scope alone protects the data.
                byte[] cache = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Ecrire(o)), null,
                    DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(Journal.Dossier);
                File.WriteAllBytes(CheminSession, cache);
            }
            catch (Exception erreur)
            {
                // A failed save is logged by exception type only; the live session is unaffected,
                // it simply cannot be resumed after a restart.
                Journal.Ecrire("session non mémorisée : " + erreur.GetType().Name);
            }
        }

        /// <summary>
        /// Errors while deleting are ignored; a leftover file is checked again by LireSession and
        /// Reprendre.
        /// </summary>
        void EffacerSession()
        {
            try { if (File.Exists(CheminSession)) File.Delete(CheminSession); }
            catch { }
        }

        /// <summary>
        /// Returns true only when a non-empty cookie was read; a missing file returns false with
        /// both outputs empty.
        /// </summary>
        bool LireSession(out string serveur, out string cookie)
        {
            serveur = "";
            cookie = "";
            try
            {
                if (!File.Exists(CheminSession)) return false;
                // Unprotect throws if the file was written by another Windows user or is damaged,
                // which sends control to the catch below.
                byte[] clair = ProtectedData.Unprotect(File.ReadAllBytes(CheminSession), null,
                    DataProtectionScope.CurrentUser);
                var o = Json.Lire(Encoding.UTF8.GetString(clair));
                if (o == null) return false;
                serveur = o.ContainsKey("serveur") ? Convert.ToString(o["serveur"]) : "";
                cookie = o.ContainsKey("cookie") ? Convert.ToString(o["cookie"]) : "";
                // A file with a server but no cookie counts as no session.
                return cookie != null && cookie.Length > 0;
            }
            catch { EffacerSession(); return false; }
        }

        // Rejoue la session memorisee. Aucun resultat visible : on
        // verifie juste que le jeton vit encore ; un echec silencieux
        // laisse l'etat hors-ligne.
        public void Reprendre()
        {
            // Already connected: a resume must not overwrite a live session.
            if (_connecte) return;
            string serveur, cookie;
            if (!LireSession(out serveur, out cookie)) return;
            string hote = (serveur ?? "").TrimEnd('/');
            // The saved session belongs to one server; if the configured address changed
            // (case-insensitive, trailing slashes ignored), the file is deleted rather than
            // replayed elsewhere.
            if (!string.Equals(hote, _serveur().TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            { EffacerSession(); return; }
            try
            {
                // Rebuilds a fresh container holding only the saved cookie, scoped to the server's
                // host and path.
                var uri = new Uri(_serveur().TrimEnd('/'));
                var reprise = new CookieContainer();
                reprise.Add(uri, new Cookie("jalrodex_op", cookie, uri.AbsolutePath, uri.Host));
                lock (_verrou)
                {
                    // Marks the session connected before any server check, so that ChargerMoi and
                    // Verifier below will run.
                    _cookies = reprise;
                    _connecte = true;
                    _iaDispo = false;
                    _espace = "";
                    _profilBridge = true;
                    _profilSupport = false;
                }
            }
            catch { return; }
            // This call is the real validity test: a 401 runs Oublier, which clears the state and
            // deletes the file.
            ChargerMoi();
            if (_connecte) { Verifier(); Signaler(); }   // session revoquee : Oublier a deja tout efface
        }

        public void Deconnexion()
        {
            // The logout call is made only while connected and its result ignored; Oublier runs in
            // every case so local state and the saved file are always cleared.
            if (_connecte) Appeler("POST", "/op/logout", "{}", DelaiCourtMs);
            Oublier();
        }

        /// <summary>
        /// Returns an empty InfoEnrolement when disconnected, on any non-200 status or on a parse
        /// error; Ok is true only for a non-empty "jeton".
        /// </summary>
        public InfoEnrolement Enrolement()
        {
            if (!_connecte) return new InfoEnrolement();
            var r = Appeler("GET", "/op/enrolement", null, DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return new InfoEnrolement(); }
            if (r.Statut != 200) return new InfoEnrolement();
            try
            {
                var o = Json.Lire(r.Corps);
                string jeton = o != null && o.ContainsKey("jeton") ? Convert.ToString(o["jeton"]) : "";
                return new InfoEnrolement { Ok = (jeton ?? "").Length > 0, Jeton = jeton ?? "" };
            }
            catch { return new InfoEnrolement(); }
        }

        /// <summary>
        /// dossier and espace are sent only when non-empty, so the server applies its own defaults
        /// for the rest.
        /// </summary>
        public InfoInvitation CreerInvitation(string dossier, string espace)
        {
            if (!_connecte) return new InfoInvitation { Erreur = "Connectez-vous d'abord." };
            var corps = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(dossier)) corps["dossier"] = dossier;
            if (!string.IsNullOrEmpty(espace)) corps["espace"] = espace;
            var r = Appeler("POST", "/op/enrolements", Json.Ecrire(corps), DelaiCourtMs);
            // Unlike most methods, a non-401 failure is not returned at once: the body is parsed
            // for an "erreur" text.
            if (r.Statut == 401) { Oublier(); return new InfoInvitation { Erreur = "Session expirée : reconnectez-vous." }; }
            try
            {
                var o = Json.Lire(r.Corps);
                // Creation is reported by 201; Ok still requires a non-empty link.
                if (r.Statut == 201 && o != null)
                {
                    string lien = Json.Chaine(o, "lien");
                    var inv = o.ContainsKey("invitation") ? o["invitation"] as Dictionary<string, object> : null;
                    return new InfoInvitation { Ok = lien.Length > 0, Lien = lien, Espace = inv != null ? Json.Chaine(inv, "espace") : "" };
                }
                // Uses the server's "erreur" text when present, otherwise a message with the
                // status, e.g. "Création impossible (500)." or "(0)" when the server was
                // unreachable.
                return new InfoInvitation { Erreur = o != null && o.ContainsKey("erreur") ? Convert.ToString(o["erreur"]) : "Création impossible (" + r.Statut + ")." };
            }
            catch { return new InfoInvitation { Erreur = "Réponse inattendue du serveur." }; }
        }

        // Sert au niveau affiche et a l'acces a JALRODEX Support.
        public void ChargerMoi()
        {
            // Loads the profile flags, the server's support availability, the licence and the
            // e-mail from /op/moi, and signals only if one of the flags or the e-mail changed.
            if (!_connecte) return;
            var r = Appeler("GET", "/op/moi", null, DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return; }
            if (r.Statut != 200) return;
            try
            {
                var o = Json.Lire(r.Corps);
                // Defaults when the reply has no "profil" object: bridge allowed, support profile
                // off.
                bool bridge = true, support = false;
                object pv;
                if (o != null && o.TryGetValue("profil", out pv) && pv is Dictionary<string, object>)
                {
                    var profil = (Dictionary<string, object>)pv;
                    bridge = Json.Booleen(profil, "bridge");
                    support = Json.Booleen(profil, "support");
                }
                // Separement du profil : c'est le serveur qui juge
                // si JALRODEX Support est disponible.
                bool supportDispo = false;
                object sv;
                if (o != null && o.TryGetValue("support", out sv) && sv is Dictionary<string, object>)
                    supportDispo = Json.Booleen((Dictionary<string, object>)sv, "disponible");
                object lv;
                // LicenceInfo.Depuis receives null when "licence" is absent or not an object.
                _licence = LicenceInfo.Depuis(o != null && o.TryGetValue("licence", out lv)
                    && lv is Dictionary<string, object>
                    ? (Dictionary<string, object>)lv : null);
                string email = o != null ? Json.Chaine(o, "email") : "";
                bool changement;
                lock (_verrou)
                {
                    // The comparison is done under the lock together with the writes, so
                    // changement reflects exactly what this call replaced.
                    changement = _profilBridge != bridge || _profilSupport != support
                        || _supportDispoBrut != supportDispo
                        || (email.Length > 0 && _email != email);
                    _profilBridge = bridge;
                    _profilSupport = support;
                    _supportDispoBrut = supportDispo;
                    // An empty e-mail in the reply keeps the one stored at login instead of
                    // blanking it.
                    if (email.Length > 0) _email = email;
                }
                if (changement) Signaler();
            }
            catch (Exception erreur) { Journal.Ecrire("profil opérateur : " + erreur.GetType().Name); }
        }

        /// <summary>
        /// Each returned PosteOp is built from one object of the JSON array; entries that are not
        /// objects are skipped, and any parse error returns the entries read so far.
        /// </summary>
        public List<PosteOp> Postes()
        {
            var liste = new List<PosteOp>();
            if (!_connecte) return liste;
            var r = Appeler("GET", "/op/postes", null, DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return liste; }
            if (r.Statut != 200) return liste;
            try
            {
                // The body is a bare JSON array, not an object wrapping one.
                object[] items = Json.LireTableau(r.Corps);
                if (items == null) return liste;
                foreach (object item in items)
                {
                    var o = item as Dictionary<string, object>;
                    if (o == null) continue;
                    var p = new PosteOp
                    {
                        Id = Json.Chaine(o, "id"), Nom = Json.Chaine(o, "nom"),
                        Numero = Json.Chaine(o, "numero"), Type = Json.Chaine(o, "type"),
                        Client = Json.Chaine(o, "client"), Os = Json.Chaine(o, "os"),
                        Version = Json.Chaine(o, "version"), EnLigne = Json.Booleen(o, "enLigne"),
                        Favori = Json.Booleen(o, "favori"), Spectateurs = (int)Json.Nombre(o, "spectateurs"),
                        Derniere = Json.Chaine(o, "derniere"), MajDisponible = Json.Booleen(o, "majDisponible"),
                        VuLe = Json.Chaine(o, "vuLe"), Notes = Json.Chaine(o, "notes"),
                        Hostname = Json.Chaine(o, "machine"),
                        Supervise = Json.Booleen(o, "supervise"),
                        EspaceSupervise = (int)Json.Nombre(o, "espaceSupervise")
                    };
                    object sv;
                    if (o.TryGetValue("sante", out sv) && sv is Dictionary<string, object>)
                    {
                        var sante = (Dictionary<string, object>)sv;
                        p.Utilisateur = Json.Chaine(sante, "utilisateur");
                        p.Machine = Json.Chaine(sante, "machine");
                        // -1 signifie une valeur inconnue (pas un chiffre nul).
                        p.Cpu = sante.ContainsKey("cpu") ? Json.Nombre(sante, "cpu") : -1;
                        p.RamTotalMo = (long)Json.Nombre(sante, "ramTotalMo");
                        p.RamLibreMo = (long)Json.Nombre(sante, "ramLibreMo");
                        object dv;
                        // Strings are enumerable, so they are excluded explicitly to avoid walking
                        // a string character by character.
                        if (sante.TryGetValue("disques", out dv) && dv is System.Collections.IEnumerable && !(dv is string))
                            foreach (object de in (System.Collections.IEnumerable)dv)
                            {
                                var d = de as Dictionary<string, object>;
                                if (d != null)
                                    p.Disques.Add(new DisqueOp {
                                        Lettre = Json.Chaine(d, "lettre"),
                                        TotalGo = Json.Nombre(d, "totalGo"),
                                        LibreGo = Json.Nombre(d, "libreGo") });
                            }
                    }
                    liste.Add(p);
                }
            }
            catch (Exception erreur) { Journal.Ecrire("liste des postes : " + erreur.GetType().Name); }
            return liste;
        }
        // --- Poste supervisé par JALRODEX Support --------------------------

        public List<PosteEset> PostesSupport()
        {
            var liste = new List<PosteEset>();
            if (!_connecte) return liste;
            var r = Appeler("GET", "/op/support/postes", null, DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return liste; }
            if (r.Statut != 200) return liste;
            try
            {
                var o = Json.Lire(r.Corps);
                object pv;
                if (o == null || !o.TryGetValue("postes", out pv) || !(pv is System.Collections.IEnumerable) || pv is string)
                    return liste;
                foreach (object item in (System.Collections.IEnumerable)pv)
                {
                    var p = item as Dictionary<string, object>;
                    if (p != null)
                        liste.Add(new PosteEset {
                            IdGs = (int)Json.Nombre(p, "id_gs"), Tenant = Json.Chaine(p, "tenant"),
                            IdClient = (int)Json.Nombre(p, "id_client"), Client = Json.Chaine(p, "client"),
                            Nom = Json.Chaine(p, "nom"), NomPerso = Json.Chaine(p, "nom_perso"),
                            Os = Json.Chaine(p, "os"), OsVersion = Json.Chaine(p, "os_version"),
                            AgentVersion = Json.Chaine(p, "agent_version"),
                            Produit = Json.Chaine(p, "produit"), ProduitVersion = Json.Chaine(p, "produit_version"),
                            EtatProtect = Json.Chaine(p, "etat_protect"), NbProblemes = (int)Json.Nombre(p, "nb_problemes"),
                            DerniereVue = Json.Chaine(p, "derniere_vue"),
                            IpLocale = Json.Chaine(p, "ip_locale"), IpPublique = Json.Chaine(p, "ip_publique"),
                            Cpu = Json.Chaine(p, "cpu"), DisqueGo = (int)Json.Nombre(p, "disque_go"),
                            TypeAppareil = Json.Chaine(p, "type_appareil"), AffecteA = Json.Chaine(p, "affecte_a"),
                            Uuid = Json.Chaine(p, "uuid"), BridgeNumero = Json.Chaine(p, "bridge_numero") });
                }
            }
            catch (Exception erreur) { Journal.Ecrire("parc supervisé : " + erreur.GetType().Name); }
            return liste;
        }

        /// <summary>
        /// Nothing is sent without a uuid; bridgeNumero and affecteA default to "" so the server
        /// always receives both keys.
        /// </summary>
        public bool EditerPosteSupport(int idGs, string uuid, string bridgeNumero, string affecteA)
        {
            if (!_connecte || string.IsNullOrEmpty(uuid)) return false;
            var corps = new Dictionary<string, object>
            { { "id_gs", idGs }, { "uuid", uuid }, { "bridge_numero", bridgeNumero ?? "" }, { "affecte_a", affecteA ?? "" } };
            var r = Appeler("POST", "/op/support/poste", Json.Ecrire(corps), DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return false; }
            return r.Statut == 200;
        }

        // Affectation d'un poste au dossier perso choisi. client = nom
        // du dossier, ou "" pour « À classer ».
        public bool AffecterDossier(string idPoste, string client)
        {
            if (!_connecte || string.IsNullOrEmpty(idPoste)) return false;
            var corps = new Dictionary<string, object> { { "client", client ?? "" } };
            // Same endpoint as ModifierPoste, but the body carries only "client", so only the
            // folder assignment is sent.
            var r = Appeler("PATCH", "/op/postes/" + idPoste, Json.Ecrire(corps), DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return false; }
            return r.Statut == 200;
        }

        public bool DefinirNomSupport(int idGs, string uuid, string nom)
        {
            if (!_connecte || string.IsNullOrEmpty(uuid)) return false;
            var corps = new Dictionary<string, object>
            { { "id_gs", idGs }, { "uuid", uuid }, { "nom", nom ?? "" } };
            var r = Appeler("POST", "/op/support/poste-nom", Json.Ecrire(corps), DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return false; }
            return r.Statut == 200;
        }

        // Renvoie "" si créé, ou le message du relais.
        public string CreerTicketSupport(int idGs, int idClient, string titre, string message, string urgence)
        {
            if (!_connecte) return "Connectez-vous d'abord.";
            var corps = new Dictionary<string, object>
            {
                { "id_gs", idGs }, { "id_client", idClient },
                { "titre", titre ?? "" }, { "message", message ?? "" },
                { "urgence", urgence ?? "normale" }
            };
            var r = Appeler("POST", "/op/support/ticket", Json.Ecrire(corps), DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return "Session expirée : reconnectez-vous."; }
            if (r.Statut == 200) return "";
            string erreur = "";
            try
            {
                var o = Json.Lire(r.Corps);
                if (o != null) erreur = Json.Chaine(o, "erreur");
                if (erreur.Length == 0 && o != null) erreur = Json.Chaine(o, "error");
            }
            catch { }
            // Example: a 403 with no readable error field gives "Création refusée (code 403)."; an
            // unreachable server gives code 0 or -1.
            return erreur.Length > 0 ? erreur : "Création refusée (code " + r.Statut + ").";
        }

        public bool ModifierPoste(string idPoste, string nom, string notes)
        {
            if (!_connecte || string.IsNullOrEmpty(idPoste)) return false;
            // Both fields are always sent, with null becoming "", so a null argument sets the
            // value to empty on the server.
            var corps = new Dictionary<string, object> { { "nom", nom ?? "" }, { "notes", notes ?? "" } };
            var r = Appeler("PATCH", "/op/postes/" + idPoste, Json.Ecrire(corps), DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return false; }
            return r.Statut == 200;
        }

        /// <summary>
        /// Reads the "clients" array of the reply; entries that are not JSON objects are skipped
        /// and a parse error returns what was read so far.
        /// </summary>
        public List<ClientSupport> ClientsSupport()
        {
            var liste = new List<ClientSupport>();
            if (!_connecte) return liste;
            var r = Appeler("GET", "/op/support/clients", null, DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return liste; }
            if (r.Statut != 200) return liste;
            try
            {
                var o = Json.Lire(r.Corps);
                object cv;
                if (o == null || !o.TryGetValue("clients", out cv) || !(cv is System.Collections.IEnumerable) || cv is string)
                    return liste;
                foreach (object item in (System.Collections.IEnumerable)cv)
                {
                    var c = item as Dictionary<string, object>;
                    if (c != null)
                        liste.Add(new ClientSupport {
                            IdGs = (int)Json.Nombre(c, "id_gs"), Tenant = Json.Chaine(c, "tenant"),
                            IdClient = (int)Json.Nombre(c, "id_client"), Nom = Json.Chaine(c, "nom"),
                            NbPostes = (int)Json.Nombre(c, "nb_postes"), NbAlertes = (int)Json.Nombre(c, "nb_alertes"),
                            NbSurveiller = (int)Json.Nombre(c, "nb_surveiller"), DerniereVue = Json.Chaine(c, "derniere_vue"),
                            Groupe = Json.Chaine(c, "groupe") });
                }
            }
            catch (Exception erreur) { Journal.Ecrire("clients supervisés : " + erreur.GetType().Name); }
            return liste;
        }

        // Les tickets support confiés au relais. Liste seule.
        public List<TacheSupport> TachesSupport()
        {
            var liste = new List<TacheSupport>();
            if (!_connecte) return liste;
            var r = Appeler("GET", "/op/support/taches", null, DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return liste; }
            if (r.Statut != 200) return liste;
            try
            {
                var o = Json.Lire(r.Corps);
                object tv;
                if (o == null || !o.TryGetValue("taches", out tv) || !(tv is System.Collections.IEnumerable) || tv is string)
                    return liste;
                foreach (object item in (System.Collections.IEnumerable)tv)
                {
                    var t = item as Dictionary<string, object>;
                    if (t == null) continue;
                    // Client et état peuvent manquer ou valoir null.
                    object cv;
                    object ev;
                    // A null or non-object value gives null here, which the initializer below
                    // turns into 0 or "".
                    var client = t.TryGetValue("client", out cv) ? cv as Dictionary<string, object> : null;
                    var etat = t.TryGetValue("etat", out ev) ? ev as Dictionary<string, object> : null;
                    liste.Add(new TacheSupport {
                        Id = (int)Json.Nombre(t, "id"), IdGs = (int)Json.Nombre(t, "id_gs"),
                        Tenant = Json.Chaine(t, "tenant"), Titre = Json.Chaine(t, "titre"),
                        Categorie = Json.Chaine(t, "categorie"),
                        ClientId = client != null ? (int)Json.Nombre(client, "id") : 0,
                        ClientNom = client != null ? Json.Chaine(client, "nom") : "",
                        EtatCle = etat != null ? Json.Chaine(etat, "cle") : "",
                        EtatLibelle = etat != null ? Json.Chaine(etat, "libelle") : "",
                        Priorite = (int)Json.Nombre(t, "priorite"), Urgence = Json.Chaine(t, "urgence"),
                        Date = Json.Chaine(t, "date"), AMoi = Json.Booleen(t, "a_moi"),
                        MsgNouveau = Json.Booleen(t, "msg_nouveau") });
                }
            }
            catch (Exception erreur) { Journal.Ecrire("tickets support : " + erreur.GetType().Name); }
            return liste;
        }
        // --- Dossiers -------------------------------------------------

        static List<string> ChaineListe(object v)
        {
            var liste = new List<string>();
            var items = v as System.Collections.IEnumerable;
            if (items != null && !(v is string))
                foreach (object item in items)
                {
                    string s = Convert.ToString(item);
                    if (!string.IsNullOrEmpty(s)) liste.Add(s);
                }
            return liste;
        }

        /// <summary>
        /// Ok is true only when a 200 reply parsed to an object; missing "perso" or "support" keys
        /// leave empty lists.
        /// </summary>
        public InfoDossiers Dossiers()
        {
            var info = new InfoDossiers { Ok = false, Perso = new List<string>(), Support = new List<string>() };
            if (!_connecte) return info;
            var r = Appeler("GET", "/op/dossiers", null, DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return info; }
            if (r.Statut != 200) return info;
            try
            {
                var o = Json.Lire(r.Corps);
                if (o != null)
                {
                    if (o.ContainsKey("perso")) info.Perso = ChaineListe(o["perso"]);
                    if (o.ContainsKey("support")) info.Support = ChaineListe(o["support"]);
                    info.Ok = true;
                }
            }
            catch (Exception erreur) { Journal.Ecrire("liste des dossiers : " + erreur.GetType().Name); }
            return info;
        }

        // Cree un dossier perso (chemin "Parent/Enfant") ou un
        // emplacement de rangement des postes supervises ("support").
        public InfoDossiers CreerDossier(string chemin, bool support)
        {
            // The reply carries the full updated folder lists, read the same way as in Dossiers; a
            // parse error is ignored and leaves Ok false.
            var info = new InfoDossiers { Ok = false, Perso = new List<string>(), Support = new List<string>() };
            if (!_connecte || string.IsNullOrEmpty(chemin)) return info;
            var corps = new Dictionary<string, object> { { "chemin", chemin } };
            // Without this key the server gets only the path, which the comment above ties to a
            // personal folder.
            if (support) corps["scope"] = "support";
            var r = Appeler("POST", "/op/dossiers", Json.Ecrire(corps), DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return info; }
            if (r.Statut != 200) return info;
            try
            {
                var o = Json.Lire(r.Corps);
                if (o != null)
                {
                    if (o.ContainsKey("perso")) info.Perso = ChaineListe(o["perso"]);
                    if (o.ContainsKey("support")) info.Support = ChaineListe(o["support"]);
                    info.Ok = true;
                }
            }
            catch { }
            return info;
        }

        // Retire un poste du parc. Renvoie "" si retire, sinon le
        // message a afficher ; le serveur repond 404 si le poste n'y
        // est plus.
        public string RetirerPoste(string idPoste)
        {
            if (!_connecte || string.IsNullOrEmpty(idPoste)) return "Connectez-vous d'abord.";
            // The id is escaped because it is placed in the URL path.
            var r = Appeler("DELETE", "/op/postes/" + Uri.EscapeDataString(idPoste), null, DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return "Session expirée : reconnectez-vous."; }
            if (r.Statut == 200) return "";
            // A 404 is reported as already removed from the fleet rather than as a generic
            // failure.
            if (r.Statut == 404) return "Ce poste n'est plus dans votre parc.";
            return "Poste non retiré (code " + r.Statut + ").";
        }

        /// <summary>
        /// PUT marks the post as favourite, DELETE removes the mark; only 200 counts as success.
        /// </summary>
        public bool Favori(string idPoste, bool actif)
        {
            if (!_connecte || string.IsNullOrEmpty(idPoste)) return false;
            var r = Appeler(actif ? "PUT" : "DELETE", "/op/favoris/" + Uri.EscapeDataString(idPoste), null, DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return false; }
            return r.Statut == 200;
        }

        /// <summary>
        /// refTicket is sent only when non-empty; on 200 the reply fills Type, Id, Nom and Ticket,
        /// otherwise Erreur.
        /// </summary>
        public ResultatPrise ConnexionRapide(string numero, string refTicket)
        {
            if (!_connecte) return new ResultatPrise { Erreur = "Connectez-vous à votre compte Bridge." };
            var corps = new Dictionary<string, object> { { "numero", numero } };
            if (!string.IsNullOrEmpty(refTicket)) corps["refTicket"] = refTicket;
            var r = Appeler("POST", "/op/connexion-rapide", Json.Ecrire(corps), DelaiCourtMs);
            // Statut is kept at 401 so the caller can tell an expired session from other refusals.
            if (r.Statut == 401) { Oublier(); return new ResultatPrise { Statut = 401, Erreur = "Session expirée : reconnectez-vous." }; }
            var res = new ResultatPrise { Statut = r.Statut };
            try
            {
                var o = Json.Lire(r.Corps);
                if (o != null)
                {
                    if (r.Statut == 200)
                    {
                        res.Type = Json.Chaine(o, "type");
                        res.Id = Json.Chaine(o, "id");
                        res.Nom = Json.Chaine(o, "nom");
                        res.Ticket = Json.Chaine(o, "ticket");
                    }
                    else res.Erreur = Json.Chaine(o, "erreur");
                }
            }
            catch { }
            // A non-200 reply without an "erreur" text gets a message with the status, e.g.
            // "Connexion impossible (0)." when the server could not be reached.
            if (res.Erreur.Length == 0 && r.Statut != 200)
                res.Erreur = "Connexion impossible (" + r.Statut + ").";
            return res;
        }

        // Connexions Bureau a distance.
        public List<ConnexionRdp> ConnexionsRdp()
        {
            // Reads the "connexions" array of the reply; each object is converted through LireRdp.
            var liste = new List<ConnexionRdp>();
            if (!_connecte) return liste;
            var r = Appeler("GET", "/op/rdp", null, DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return liste; }
            if (r.Statut != 200) return liste;
            try
            {
                var o = Json.Lire(r.Corps);
                object cv;
                if (o == null || !o.TryGetValue("connexions", out cv) || !(cv is System.Collections.IEnumerable) || cv is string)
                    return liste;
                foreach (object item in (System.Collections.IEnumerable)cv)
                {
                    var c = item as Dictionary<string, object>;
                    if (c != null) liste.Add(LireRdp(c));
                }
            }
            catch (Exception erreur) { Journal.Ecrire("connexions RDP : " + erreur.GetType().Name); }
            return liste;
        }

        /// <summary>
        /// Returns the entry as stored by the server, parsed with LireRdp, or null when
        /// disconnected, on failure or on an unreadable reply.
        /// </summary>
        public ConnexionRdp EnregistrerRdp(ConnexionRdp c)
        {
            if (!_connecte || c == null) return null;
            // Every field is sent, null strings as "", so the server receives a complete record.
            var corps = new Dictionary<string, object>
            { { "id", c.Id }, { "label", c.Label ?? "" }, { "hote", c.Hote ?? "" },
              { "port", c.Port }, { "bridge", c.Bridge ?? "" },
              { "utilisateur", c.Utilisateur ?? "" }, { "domaine", c.Domaine ?? "" } };
            var r = Appeler("POST", "/op/rdp", Json.Ecrire(corps), DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return null; }
            if (r.Statut != 200) return null;
            try
            {
                var o = Json.Lire(r.Corps);
                if (o != null) return LireRdp(o);
            }
            catch { }
            return null;
        }

        public bool SupprimerRdp(int id)
        {
            if (!_connecte) return false;
            // Deletion goes through POST to a dedicated path rather than an HTTP DELETE.
            var r = Appeler("POST", "/op/rdp/supprimer",
                Json.Ecrire(new Dictionary<string, object> { { "id", id } }), DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return false; }
            return r.Statut == 200;
        }

        /// <summary>
        /// Builds one remote desktop entry from a JSON object, accepting either key name for the
        /// bridge number and normalising the port.
        /// </summary>
        static ConnexionRdp LireRdp(Dictionary<string, object> e)
        {
            int port = (int)Json.Nombre(e, "port");
            // Le relais peut envoyer bridge ou bridge_numero : on lit
            // le premier, sinon le second.
            string bridge = Json.Chaine(e, "bridge");
            if (bridge.Length == 0) bridge = Json.Chaine(e, "bridge_numero");
            return new ConnexionRdp
            {
                Id = (int)Json.Nombre(e, "id"), Label = Json.Chaine(e, "label"),
                Hote = Json.Chaine(e, "hote"), Port = port >= 1 && port <= 65535 ? port : 3389,
                Bridge = bridge, Utilisateur = Json.Chaine(e, "utilisateur"),
                Domaine = Json.Chaine(e, "domaine") };
        }

        /// <summary>
        /// Drops the session: resets the flags, e-mail and space, replaces the cookie container and
        /// deletes the saved file.
        /// </summary>
        void Oublier()
        {
            bool avait;
            lock (_verrou)
            {
                // Remembers whether a session existed so a repeated call does not signal a change
                // again.
                avait = _connecte;
                _connecte = false;
                _iaDispo = false;
                _profilBridge = true;
                _profilSupport = false;
                _email = "";
                _espace = "";
                _cookies = new CookieContainer();
            }
            // Runs outside the lock, as file work does not touch the guarded fields.
            EffacerSession();
            if (avait) Signaler();
        }

        /// <summary>
        /// Fetches the assistant status; a 401 drops the session, other non-200 answers leave the
        /// last known status unchanged.
        /// </summary>
        public void Verifier()
        {
            if (!_connecte) return;
            // Stamped before the call so VerifierSiBesoin measures the minute from when this check
            // started.
            _verifMs = Environment.TickCount;
            var r = Appeler("GET", "/op/ia", null, DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return; }
            if (r.Statut != 200) return;
            var d = Ia.AnalyserDisponibilite(r.Statut, r.Corps);
            bool changement;
            lock (_verrou)
            {
                // Only a change of availability or space raises Changement, so a routine check
                // with the same answer stays silent.
                changement = _iaDispo != d.Disponible || _espace != d.Espace;
                _iaDispo = d.Disponible;
                _espace = d.Espace;
            }
            if (changement) Signaler();
        }

        // Ne refait l'aller-retour que si le statut a plus d'une
        // minute ; la verification part en tache de fond, sans faire
        // attendre l'appelant.
        public void VerifierSiBesoin()
        {
            // Example: with the last check 45000 ms ago the difference is below 60000 and nothing
            // happens; at 61000 ms a check is queued.
            if (!_connecte || Environment.TickCount - _verifMs < PeriodeVerifS * 1000) return;
            // Stamped before queuing so calls made while the background check runs do not queue
            // another within the minute.
            _verifMs = Environment.TickCount;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Exceptions are caught here because an unhandled exception on a pool thread would
                // end the process.
                try { Verifier(); }
                catch (Exception erreur) { Journal.Ecrire("vérification de l'assistant : " + erreur.Message); }
            });
        }

        public ModelesIa Modeles()
        {
            // Called without checking _connecte; the server's answer decides.
            var r = Appeler("POST", "/op/ia/modeles", Ia.CorpsModeles(), DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return new ModelesIa(); }
            // A 409 is treated as the assistant being unavailable: availability and space are
            // cleared and the result is empty.
            if (r.Statut == 409) { Retirer(); return new ModelesIa(); }
            return Ia.AnalyserModeles(r.Statut, r.Corps);
        }

        public ReponseIa Question(string q, int idConversation, string profil)
        {
            // The only call using the long chat timeout.
            var r = Appeler("POST", "/op/ia/chat", Ia.CorpsChat(q, idConversation, profil), DelaiQuestionMs);
            var res = Ia.AnalyserChat(r.Statut, r.Corps);
            // The log records the question length and status, never the question text.
            Journal.Ecrire("assistant IA : question de " + q.Length + " caractères, statut " + r.Statut);
            // The parser's classification decides the follow-up: a session failure drops the whole
            // login, an unavailable assistant only clears its availability.
            if (res.Genre == GenreIa.Session) Oublier();
            else if (res.Genre == GenreIa.Indisponible) Retirer();
            return res;
        }

        // --- Rattachement d'un poste à la supervision ----------------------

        /// <summary>
        /// True for an operator with the Support profile (/op/moi, profil.support): the attach
        /// dialog then starts with the client choice rather than the supervised machine.
        /// </summary>
        public bool RattachementParClient { get { return _connecte && _profilSupport; } }

        /// <summary>
        /// The fleet id (/op/postes) of the post that carries this number or this machine name,
        /// or "" when no post of the fleet does.
        /// </summary>
        public string IdentifiantPoste(string numeroOuMachine)
        {
            if (string.IsNullOrEmpty(numeroOuMachine)) return "";
            // Each call fetches the whole fleet again from the server; the first post whose number
            // matches exactly or whose machine name matches ignoring case wins.
            foreach (PosteOp p in Postes())
                if (p.Numero == numeroOuMachine || string.Equals(p.Hostname, numeroOuMachine, StringComparison.OrdinalIgnoreCase))
                    return p.Id;
            return "";
        }

        // Machines de la supervision qu'un poste peut rejoindre : « NOM », ou « [uuid]NOM »
        // pour la machine d'un poste Bridge (uuid local de la machine).
        public List<string> MachinesDisponibles()
        {
            // Reads the "machines" array as strings through ChaineListe; empty or null names are
            // dropped.
            var liste = new List<string>();
            if (!_connecte) return liste;
            var r = Appeler("GET", "/op/support/machines", null, DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return liste; }
            if (r.Statut != 200) return liste;
            try
            {
                var o = Json.Lire(r.Corps);
                if (o != null && o.ContainsKey("machines")) liste = ChaineListe(o["machines"]);
            }
            catch (Exception erreur) { Journal.Ecrire("machines disponibles : " + erreur.GetType().Name); }
            return liste;
        }

        // Ajoute une machine à un groupe statique de la supervision.
        public bool AjouterMachineAuGroupe(string nom, string groupe)
        {
            // Both the machine name and the group must be non-empty, otherwise nothing is sent.
            if (!_connecte || string.IsNullOrEmpty(nom) || string.IsNullOrEmpty(groupe)) return false;
            var corps = new Dictionary<string, object> { { "nom", nom }, { "groupe", groupe } };
            var r = Appeler("POST", "/op/support/groupe", Json.Ecrire(corps), DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return false; }
            return r.Statut == 200;
        }

        /// <summary>
        /// Links the supervised machine (id_gs plus a non-empty uuid, as in EditerPosteSupport) to
        /// the Bridge post of the Windows machine named here. Without the uuid nothing is sent.
        /// </summary>
        public bool LierPosteSupport(long idGs, string uuid, string machine)
        {
            // machine defaults to "" when null; only 200 counts as success.
            if (!_connecte || string.IsNullOrEmpty(uuid)) return false;
            var corps = new Dictionary<string, object> { { "id_gs", idGs }, { "uuid", uuid }, { "machine", machine ?? "" } };
            var r = Appeler("POST", "/op/support/lien", Json.Ecrire(corps), DelaiCourtMs);
            if (r.Statut == 401) { Oublier(); return false; }
            return r.Statut == 200;
        }

        /// <summary>
        /// Clears the assistant availability and its space but keeps the login; signals only when
        /// the assistant had been reported available, so repeated calls stay silent.
        /// </summary>
        void Retirer()
        {
            bool avait;
            lock (_verrou)
            {
                avait = _iaDispo;
                _iaDispo = false;
                _espace = "";
            }
            if (avait) Signaler();
        }
    }
}
