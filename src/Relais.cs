/*
 * Keeps the agent's permanent WebSocket link to the server and handles what travels on it.
 * Demarrer starts Boucle, which opens one Session after another with growing delays. Each Session
 * sends "bonjour", reassembles incoming messages, and hands text to Traiter and binary frames to
 * Binaire. Every viewer channel (sp) is a Visionneur in _vis: "join" checks its password or
 * ticket, then asks the local user through NouvelleDemande or authorises it directly. Only after
 * that do its messages reach chat, files, screen, recording, enrolment or tools. _verrou guards
 * the viewer tables, and Tick sweeps timeouts every second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TordaRa
{
    /// <summary>Une demande de connexion qui attend l'accord de l'utilisateur du poste.</summary>
    internal sealed class Demande
    {
        public string Sp = "";
        public string Qui = "";
        /// <summary>
        /// Copied from the viewer: set for a "compte" ticket, or carried over by a resume.
        /// </summary>
        public bool Fiable;
    }

    /// <summary>
    /// Liaison permanente de l'agent avec Bridge (ws(s)://BASE/ws/agent, voir le README) : identité
    /// du poste, visionneuses (un canal sp chacune), accord local, réglages, discussion, fichiers,
    /// inventaire, marque, bureau à distance et rattachement.
    /// </summary>
    internal sealed class Relais
    {
        /// <summary>
        /// HorsLigne between sessions, Connexion from the start of each attempt until "bienvenue",
        /// and Connecte after it.
        /// </summary>
        public enum Etat { HorsLigne, Connexion, Connecte }

        /// <summary>
        /// What is kept of an authorised viewer, both for display through Operateurs and for
        /// resumes in _autorisesAvant. Preuve is only filled in for the latter.
        /// </summary>
        public sealed class Operateur
        {
            public string Qui = "";
            public bool Fiable;
            public bool Preuve;
        }

        /// <summary>Une visionneuse jointe : en attente d'accord, puis autorisée.</summary>
        private sealed class Visionneur : ICanalFichiers
        {
            /// <summary>
            /// The relay that owns this viewer; the file channel sends through it.
            /// </summary>
            public Relais R;
            public string Sp = "";
            public string Qui = "";
            public bool Fiable;
            /// <summary>Joint avec le mot de passe du poste (temporaire ou fixe), ou reprise d'un tel canal.</summary>
            public bool Preuve;
            /// <summary>
            /// False while the request waits; set only in Autoriser. Fichiers exists only once this
            /// is true.
            /// </summary>
            public bool Autorise;
            /// <summary>
            /// Deadline for the local answer. Once it has passed, Tick refuses a still-waiting
            /// viewer with "delai".
            /// </summary>
            public DateTime LimiteUtc;
            public Transferts Fichiers;

            /// <summary>
            /// File transfers send through the relay, addressed to this viewer's channel.
            /// </summary>
            void ICanalFichiers.Texte(Dictionary<string, object> m) { R.EnvoyerA(Sp, m); }
            Task ICanalFichiers.Trame(byte[] trame) { return R.EnvoyerTrame(Sp, trame); }
        }

        /// <summary>Les effets que MachineEnregistrement attend : la fenêtre vient de BrancherEnregistrement.</summary>
        private sealed class EffetsEnregistrement : IEnregistrementEffets
        {
            public Relais R;
            public IEnregistrementFenetre Fenetre;
            /// <summary>
            /// Fenetre is read once into a local, so a concurrent change cannot null it between the
            /// check and the call. With no window the request is refused.
            /// </summary>
            public bool DemanderAccord(string sp) { var f = Fenetre; return f != null && f.DemanderAccord(sp); }
            public void Fermer(string sp) { var f = Fenetre; if (f != null) f.Fermer(sp); }
            public void Envoyer(Dictionary<string, object> m) { R.Envoyer(m); }
            public void Journal(string texte) { TordaRa.Journal.Ecrire(texte); }
        }

        /// <summary>Sans ambiguïté à la lecture (ni I, l, O, 0, 1), comme le mot de passe fixe généré par la fenêtre.</summary>
        private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789";
        /// <summary>
        /// PBKDF2 iteration count written into each new fixed-password hash. Verification reads the
        /// count from the stored hash instead.
        /// </summary>
        private const int IterationsFixe = 50000;
        /// <summary>Les canaux gardés au lancement d'un redémarrage ne valent que ce temps-là.</summary>
        private static readonly TimeSpan DureeReprises = TimeSpan.FromMinutes(10);

        private readonly Config _cfg;
        private readonly object _verrou = new object();
        /// <summary>
        /// Viewers by channel id sp, waiting and authorised alike; guarded by _verrou.
        /// </summary>
        private readonly Dictionary<string, Visionneur> _vis = new Dictionary<string, Visionneur>();
        /// <summary>Canaux autorisés depuis la dernière fin de session demandée : une reprise y revient sans accord.</summary>
        private readonly Dictionary<string, Operateur> _autorisesAvant = new Dictionary<string, Operateur>();
        private readonly PartageEcran _ecran;
        private readonly MachineEnregistrement _enr;
        /// <summary>The time base of MachineEnregistrement (ms), which never wraps.</summary>
        private readonly Stopwatch _chrono = Stopwatch.StartNew();
        private readonly EffetsEnregistrement _effetsEnr;
        /// <summary>
        /// Cancelled by Arreter: it stops Boucle, its reconnection delays and the pending receive.
        /// </summary>
        private readonly CancellationTokenSource _arret = new CancellationTokenSource();
        private readonly object _verrouEnvoi = new object();
        /// <summary>
        /// Tail of the send chain that Expedier extends; guarded by _verrouEnvoi.
        /// </summary>
        private Task _dernierEnvoi = Task.FromResult(0);
        /// <summary>
        /// The current socket, or null between sessions. Senders read it without a lock and then
        /// check its State.
        /// </summary>
        private volatile ClientWebSocket _ws;
        private Timer _horloge;
        private Controleur _c;
        private string _serveur = "";
        private bool _sansUi;

        /// <summary>
        /// These are written by the receive loop or Tick and read by the window thread through the
        /// properties below.
        /// </summary>
        private volatile Etat _etat = Etat.HorsLigne;
        private volatile string _detail = "";
        private volatile string _numero = "";
        private volatile string _code = "";
        private volatile string _mdp;
        private volatile string _codeAssistance = "";
        private DateTime _finAssistanceUtc;
        private DateTime _debutSessionUtc;
        /// <summary>
        /// MaxValue until "bienvenue" sets it, so no inventory runs before the first connection.
        /// </summary>
        private DateTime _prochainInventaireUtc = DateTime.MaxValue;
        private string _derniereEmpreinte;
        private DateTime? _dernierInventaireUtc;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so that only one Inventorier runs at a time.
        /// </summary>
        private int _inventaireEnCours;

        // Réglables par les tests : les délais du programme ne changent pas.
        internal int DelaiDemandeS = 60;
        /// <summary>
        /// The first inventory waits DelaiInventaire after each "bienvenue"; later ones come every
        /// PeriodeInventaire.
        /// </summary>
        internal TimeSpan DelaiInventaire = Inventaire.DelaiApresConnexion;
        internal TimeSpan PeriodeInventaire = Inventaire.Periode;

        public event Action Changement;
        public event Action<Demande> NouvelleDemande;
        public event Action<string> DemandeAnnulee;
        public event Action<string, string> ChatRecu;
        public event Action<Transfert> TransfertChange;

        /// <summary>
        /// Nothing connects before Demarrer. The temporary password is drawn here, so a guest gets
        /// a new one at each start.
        /// </summary>
        public Relais(Config cfg)
        {
            _cfg = cfg;
            _mdp = NouveauMdp();
            _effetsEnr = new EffetsEnregistrement { R = this };
            _enr = new MachineEnregistrement(_effetsEnr);
            // The tools work on PosteLocal and ask the relay at each use whether restart and tools
            // are allowed now. RedemarrageLance saves the authorised channels before a restart,
            // and EnArriere moves work to the thread pool.
            Outils = new OutilsAgent(new ContexteOutils
            {
                Poste = new PosteLocal(),
                PidAgent = Process.GetCurrentProcess().Id,
                RedemarrageAutorise = () => PeutRedemarrer,
                RedemarrageLance = GarderAutorises,
                OutilsAutorise = () => OutilsAdminAutorises,
                Envoyer = m => Envoyer(m),
                Journal = Journal.Ecrire,
                EnArriere = a => ThreadPool.QueueUserWorkItem(_ => a()),
            });
            // Screen sharing sends its frames and text per channel through the same send chain as
            // everything else.
            _ecran = new PartageEcran((sp, trame) => EnvoyerTrame(sp, trame), EnvoyerA);
        }

        // ---- état affiché ----
        public Etat Connexion { get { return _etat; } }
        /// <summary>Why the link is down, shown while HorsLigne; "" otherwise.</summary>
        public string Detail { get { return _detail; } }
        /// <summary>The enrolled post's ID; while an assistance code is valid, that code, which joins this agent too.</summary>
        public string Numero { get { return CodeRestantS > 0 ? _codeAssistance : _numero; } }
        /// <summary>
        /// The guest code, from "bienvenue" or a later "code" message.
        /// </summary>
        public string Code { get { return _code; } }
        public string MdpTemp { get { return _mdp; } }
        public string MotDePasse { get { return _mdp; } }
        /// <summary>
        /// Rounded up, so 2.3 s left shows as 3, and never below 0. Tick clears the code itself
        /// once its end is reached.
        /// </summary>
        public int CodeRestantS
        {
            get
            {
                if (_codeAssistance.Length == 0) return 0;
                return (int)Math.Max(0, Math.Ceiling((_finAssistanceUtc - DateTime.UtcNow).TotalSeconds));
            }
        }
        /// <summary>
        /// MdpFixe holds only the PBKDF2 string from Hacher; an empty value means none is set.
        /// </summary>
        public bool MdpFixeDefini { get { return _cfg.MdpFixe.Length > 0; } }
        public string Consentement { get { return _cfg.Consentement; } }
        public bool ControleAutorise { get { return _cfg.Controle; } }
        // Restart, admin tools and recording need an enrolled post: the window only offers them there.
        public bool PeutRedemarrer { get { return _cfg.Enrole && _cfg.Redemarrage; } }
        public bool OutilsAdminAutorises { get { return _cfg.Enrole && _cfg.OutilsAdmin; } }
        public bool EnregistrementAutorise { get { return _cfg.Enrole && _cfg.Enregistrement; } }
        public bool EnregistrementActif { get { return _enr.EstEnregistre; } }
        /// <summary>
        /// Counts authorised viewers only; Program's update timer does not update while this is
        /// above 0.
        /// </summary>
        public int Spectateurs { get { lock (_verrou) return Autorises().Count; } }
        /// <summary>
        /// Returns copies, so the caller can read them outside _verrou.
        /// </summary>
        public List<Operateur> Operateurs
        {
            get
            {
                var l = new List<Operateur>();
                lock (_verrou) foreach (var v in Autorises()) l.Add(new Operateur { Qui = v.Qui, Fiable = v.Fiable });
                return l;
            }
        }
        /// <summary>
        /// Counted from the moment the first viewer was authorised while none was, and 0 when none
        /// is authorised.
        /// </summary>
        public int SessionSecondes
        {
            get { lock (_verrou) return Autorises().Count == 0 ? 0 : (int)(DateTime.UtcNow - _debutSessionUtc).TotalSeconds; }
        }
        public OutilsAgent Outils { get; private set; }

        /// <summary>
        /// Callers hold _verrou.
        /// </summary>
        private List<Visionneur> Autorises()
        {
            var l = new List<Visionneur>();
            foreach (var v in _vis.Values) if (v.Autorise) l.Add(v);
            return l;
        }

        /// <summary>
        /// A failing handler is only logged, so it cannot break the receive loop or Tick.
        /// </summary>
        private void Signaler()
        {
            var h = Changement;
            if (h != null) { try { h(); } catch (Exception e) { Journal.Ecrire("relais : " + e.Message); } }
        }

        // ---- liaison ----

        /// <summary>
        /// Connects to c.Serveur and keeps reconnecting until Arreter. sansUi is passed on to an
        /// enrolment asked by a viewer, as Installation.Enroler starts the installed copy.
        /// </summary>
        public void Demarrer(Controleur c, bool sansUi)
        {
            _c = c;
            _serveur = c.Serveur;
            _sansUi = sansUi;
            // Resumes saved by a restart are read before the first connection, so a returning
            // viewer's "reprise" is recognised.
            RelireAutorises();
            // Tick first runs after one second, then every second.
            _horloge = new Timer(_ => Tick(), null, 1000, 1000);
            Task.Run(Boucle);
        }

        public void Arreter()
        {
            // Cancelling first makes Boucle stop rather than reconnect after the socket is
            // aborted.
            _arret.Cancel();
            try { if (_horloge != null) _horloge.Dispose(); } catch { }
            var ws = _ws;
            try { if (ws != null) ws.Abort(); } catch { }
            try { _ecran.Arreter(); } catch (Exception e) { Journal.Ecrire("partage d'écran : " + e.Message); }
        }

        private void Changer(Etat etat, string detail)
        {
            // Every state change is signalled to the window.
            _etat = etat; _detail = detail;
            Signaler();
        }

        private async Task Boucle()
        {
            int erreurs = 0;
            string journalise = "";
            while (!_arret.IsCancellationRequested)
            {
                bool etabli = false;
                string detail = "";
                // The second catch swallows whatever Session throws once shutdown is under way, so
                // nothing is logged as a failure then.
                try { etabli = await Session(); }
                catch (Exception e) when (!_arret.IsCancellationRequested)
                {
                    detail = "Service injoignable (" + e.Message + ") : nouvel essai automatique";
                }
                catch { }
                // A refusal that Traiter stored in _detail replaces an empty detail, so the
                // "refus" reason is shown and logged.
                if (_detail.Length > 0 && detail.Length == 0) detail = _detail;
                // Logged once per cause, not at every attempt.
                if (detail != journalise && detail.Length > 0) Journal.Ecrire("relais hors ligne : " + detail);
                journalise = detail;
                // _ws is cleared before Perdu, so nothing more is sent on the dead socket while
                // the viewers are removed.
                _ws = null;
                Perdu();
                Changer(Etat.HorsLigne, detail);
                if (_arret.IsCancellationRequested) break;
                // 1, 2, 4 … 30 s between attempts; a link that reached "bienvenue" starts again at 1 s.
                erreurs = etabli ? 0 : erreurs + 1;
                // After a link that reached "bienvenue" the wait is 1 s. Successive failures then
                // wait 2, 4, 8 and 16 s, and then 30 s, because 32 s is capped.
                try { await Task.Delay(Math.Min(30000, 1000 * (1 << Math.Min(erreurs, 5))), _arret.Token); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>True once the server has answered "bienvenue".</summary>
        private async Task<bool> Session()
        {
            Changer(Etat.Connexion, "");
            using (var ws = new ClientWebSocket())
            {
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                var uri = new Uri(_serveur.TrimEnd('/').Replace("https://", "wss://").Replace("http://", "ws://") + "/ws/agent");
                using (var delai = CancellationTokenSource.CreateLinkedTokenSource(_arret.Token))
                {
                    // The connection gets 15 s; the linked token also cancels it when Arreter is
                    // called.
                    delai.CancelAfter(TimeSpan.FromSeconds(15));
                    await ws.ConnectAsync(uri, delai.Token);
                }
                // Published only once connected, so senders never use a socket that is still
                // connecting.
                _ws = ws;
                var os = Sante.Windows();
                var bonjour = new Dictionary<string, object>();
                bonjour["t"] = "bonjour";
                bonjour["version"] = Build.Version;
                bonjour["nom"] = _c.Nom;
                bonjour["os"] = Json.Chaine(os, "nom");
                // A guest sends an empty id and secret.
                bonjour["id"] = _cfg.Enrole ? _cfg.Id : "";
                bonjour["secret"] = _cfg.Enrole ? _cfg.Secret : "";
                bonjour["enregistrement"] = MachineEnregistrement.DoitAnnoncer(EnregistrementAutorise, _cfg.Enrole);
                Envoyer(bonjour);
                bool etabli = false;
                // A message can arrive in several frames; they are gathered in assemblage until
                // EndOfMessage.
                var tampon = new byte[64 * 1024];
                var assemblage = new MemoryStream();
                while (ws.State == WebSocketState.Open && !_arret.IsCancellationRequested)
                {
                    var r = await ws.ReceiveAsync(new ArraySegment<byte>(tampon), _arret.Token);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    assemblage.Write(tampon, 0, r.Count);
                    // A message beyond 8 MiB ends the session instead of growing further.
                    if (assemblage.Length > 8 * 1024 * 1024) break;
                    if (!r.EndOfMessage) continue;
                    byte[] donnees = assemblage.ToArray();
                    assemblage.SetLength(0);
                    try
                    {
                        // A failure in one message is logged and the session goes on.
                        if (r.MessageType == WebSocketMessageType.Binary) Binaire(donnees);
                        else if (Traiter(Json.Lire(Encoding.UTF8.GetString(donnees)), ref etabli)) break;
                    }
                    catch (Exception e) { Journal.Ecrire("message du serveur ignoré : " + e.Message); }
                }
                // False when the link closed before "bienvenue", which makes Boucle lengthen its
                // next delay.
                return etabli;
            }
        }

        /// <summary>Returns true when the server refused this agent: the link closes.</summary>
        private bool Traiter(Dictionary<string, object> m, ref bool etabli)
        {
            if (m == null) return false;
            string t = Json.Chaine(m, "t");
            string sp = Json.Chaine(m, "sp");
            switch (t)
            {
                case "bienvenue":
                    etabli = true;
                    // The server's "numero" is the post ID when enrolled and the guest code
                    // otherwise.
                    if (_cfg.Enrole) _numero = Json.Chaine(m, "numero");
                    else _code = Json.Chaine(m, "numero");
                    if (m.ContainsKey("marque")) Marque.Recevoir(m, Journal.Dossier);
                    // Each connection restarts the wait before the first inventory.
                    lock (_verrou) _prochainInventaireUtc = DateTime.UtcNow + DelaiInventaire;
                    Journal.Ecrire("relais connecté : " + (_cfg.Enrole ? "poste en service, ID " : "mode invité, code ") + Json.Chaine(m, "numero"));
                    Changer(Etat.Connecte, "");
                    return false;
                case "refus":
                    // A "refus" carrying sp concerns a channel, not this agent. It breaks out to
                    // the per-viewer handling below.
                    if (sp.Length > 0) break;
                    _detail = "Connexion refusée par le service (" + Json.Chaine(m, "raison") + ") : nouvel essai automatique";
                    // Returning true closes the link; Boucle keeps _detail as the offline reason.
                    return true;
                case "code":
                    _code = Json.Chaine(m, "code");
                    Signaler();
                    return false;
                case "assistance":
                    lock (_verrou)
                    {
                        _codeAssistance = Json.Chaine(m, "code");
                        // For example, "secondes": 600 sets the end ten minutes from now; Numero
                        // shows the code until then.
                        _finAssistanceUtc = DateTime.UtcNow.AddSeconds(Json.Nombre(m, "secondes"));
                    }
                    Signaler();
                    return false;
                case "join":
                    Joindre(m);
                    return false;
                case "quitte":
                    Retirer(sp, true);
                    return false;
            }
            Visionneur v;
            lock (_verrou) _vis.TryGetValue(sp, out v);
            // Only an authorised viewer is heard; a waiting one has nothing to say yet.
            if (v == null || !v.Autorise) return false;
            switch (t)
            {
                case "rdp":
                    // Ignored unless remote desktop is allowed in the settings.
                    if (_cfg.Rdp)
                    {
                        Journal.Ecrire("bureau à distance ouvert pour " + v.Qui);
                        TunnelRdp.OuvrirAgent(_serveur, Json.Chaine(m, "jeton"));
                    }
                    break;
                case "enregistrement":
                    _enr.Demander(sp, _chrono.ElapsedMilliseconds);
                    break;
                case "chat":
                    {
                        var h = ChatRecu;
                        if (h != null) h(v.Qui, Json.Chaine(m, "texte"));
                    }
                    break;
                case "f_offre": case "f_oui": case "f_non": case "f_ack": case "f_fin": case "f_stop":
                    v.Fichiers.TraiterTexte(m);
                    break;
                case "enroler":
                    // v.Preuve tells Rattacher whether this viewer proved the post's password.
                    Rattacher(sp, Json.Chaine(m, "jeton"), Json.Booleen(m, "demarrage"), v.Preuve);
                    break;
                default:
                    // Anything else goes first to screen sharing, with the current control
                    // setting. What screen sharing does not take goes to the admin tools.
                    if (!_ecran.Traiter(sp, m, ControleAutorise)) Outils.Traiter(sp, v.Qui, m);
                    break;
            }
            return false;
        }

        /// <summary>[u8 n][sp][frame]: only file chunks (0x02) come from a viewer.</summary>
        private void Binaire(byte[] d)
        {
            // For example, channel "ab" gives d[0] = 2, the name in bytes 1 and 2, and the frame
            // from byte 3. A buffer shorter than its announced name is dropped.
            if (d.Length < 2 || d.Length < 1 + d[0]) return;
            string sp = Encoding.UTF8.GetString(d, 1, d[0]);
            var trame = new byte[d.Length - 1 - d[0]];
            Buffer.BlockCopy(d, 1 + d[0], trame, 0, trame.Length);
            Visionneur v;
            lock (_verrou) _vis.TryGetValue(sp, out v);
            // Chunks for waiting or unknown channels, and any frame type other than 0x02, are
            // ignored.
            if (v != null && v.Autorise && trame.Length > 0 && trame[0] == 0x02) v.Fichiers.TraiterTrame(trame);
        }

        // ---- envois ----

        /// <summary>Queues one text message; false when the link is down and it is dropped.</summary>
        private bool Envoyer(Dictionary<string, object> m)
        {
            // Serialised to UTF-8 JSON and sent as one text message.
            return Expedier(Encoding.UTF8.GetBytes(Json.Ecrire(m)), WebSocketMessageType.Text) != null;
        }

        private void EnvoyerA(string sp, Dictionary<string, object> m)
        {
            // Adds sp to the caller's own dictionary, so the server can route it to that viewer.
            m["sp"] = sp;
            Envoyer(m);
        }

        private Task EnvoyerTrame(string sp, byte[] trame)
        {
            byte[] nom = Encoding.UTF8.GetBytes(sp);
            var d = new byte[1 + nom.Length + trame.Length];
            // The single length byte gives the same layout that Binaire reads.
            d[0] = (byte)nom.Length;
            Buffer.BlockCopy(nom, 0, d, 1, nom.Length);
            Buffer.BlockCopy(trame, 0, d, 1 + nom.Length, trame.Length);
            // With no link the frame is dropped and a completed task is returned, so callers that
            // await it do not fail.
            return Expedier(d, WebSocketMessageType.Binary) ?? Task.FromResult(0);
        }

        /// <summary>
        /// ClientWebSocket takes one send at a time: each send is chained after the previous one,
        /// in call order. The returned task fails with the send; null when there is no link.
        /// </summary>
        private Task Expedier(byte[] donnees, WebSocketMessageType type)
        {
            // The socket is read once, so the chained send uses the same socket that was checked.
            var ws = _ws;
            if (ws == null || ws.State != WebSocketState.Open) return null;
            lock (_verrouEnvoi)
            {
                // Each send starts only after the previous chained send has completed, whatever
                // its outcome.
                Task envoi = _dernierEnvoi.ContinueWith(_ => ws.SendAsync(new ArraySegment<byte>(donnees), type, true, CancellationToken.None)).Unwrap();
                // The chain's tail reads the exception, so a failed send is observed and later
                // sends still run. The caller still gets the failing task.
                _dernierEnvoi = envoi.ContinueWith(x => { var e = x.Exception; });
                return envoi;
            }
        }

        // ---- visionneuses ----

        private void Joindre(Dictionary<string, object> m)
        {
            string sp = Json.Chaine(m, "sp");
            string ticket = Json.Chaine(m, "ticket");
            var v = new Visionneur { R = this, Sp = sp, Qui = Json.Chaine(m, "nom") };
            // The password, checked outside the lock (the fixed one takes a key derivation):
            // "temp" asks in every mode, "fixe" only with "toujours", a wrong one is refused.
            string mdp = Json.Chaine(m, "mdp");
            // A ticket skips the password. "temp" can match only when there is no ticket, and
            // Egaux never matches an empty string.
            bool temp = ticket.Length == 0 && Egaux(mdp, _mdp);
            // The fixed password is checked only on an enrolled post, and only when the temporary
            // one did not match.
            bool fixe = ticket.Length == 0 && !temp && _cfg.Enrole && VerifierFixe(mdp, _cfg.MdpFixe);
            if (ticket.Length == 0 && !temp && !fixe)
            {
                Journal.Ecrire("connexion refusée : mot de passe incorrect");
                Refuser(sp, "mdp");
                return;
            }
            // Records whether the post's password was proven; Rattacher requires it.
            v.Preuve = temp || fixe;
            bool demander;
            lock (_verrou)
            {
                // A channel joins once: a second "join" on a known sp is not the server's.
                if (sp.Length == 0 || _vis.ContainsKey(sp)) return;
                Operateur avant;
                // A "reprise" whose "precedent" channel is unknown falls through to the last
                // branch and asks the user again.
                if (ticket == "reprise" && _autorisesAvant.TryGetValue(Json.Chaine(m, "precedent"), out avant))
                {
                    v.Qui = avant.Qui; v.Fiable = avant.Fiable; v.Preuve = avant.Preuve;
                    demander = false;
                }
                else if (ticket == "compte" || fixe)
                {
                    v.Fiable = ticket == "compte";
                    // On an enrolled post with consent "mdp", an account or fixed-password join is
                    // let in directly. A guest post always asks.
                    demander = !_cfg.Enrole || _cfg.Consentement == "toujours";
                }
                else demander = true;
                // Set even when nothing is asked; Tick only looks at it while the viewer is not
                // authorised.
                v.LimiteUtc = DateTime.UtcNow.AddSeconds(DelaiDemandeS);
                _vis[sp] = v;
            }
            // The viewer gets the post name, capabilities and rights before any decision.
            // "attente" tells it to wait for "autorise".
            var ok = new Dictionary<string, object>();
            ok["t"] = "ok";
            ok["nom"] = _c.Nom;
            ok["caps"] = Caps();
            ok["droits"] = _cfg.Rdp ? new[] { "rdp" } : new string[0];
            ok["attente"] = true;
            EnvoyerA(sp, ok);
            // Recording is told of every joined viewer, authorised or not.
            _enr.VisionneuseParue(sp);
            if (!demander) { Autoriser(v); return; }
            var h = NouvelleDemande;
            // Nobody to answer: refused at once, as FenetreApp does without its window thread.
            if (h == null) { Repondre(sp, false); return; }
            Journal.Ecrire("demande de connexion de " + (v.Qui.Length > 0 ? v.Qui : "un technicien"));
            try { h(new Demande { Sp = sp, Qui = v.Qui, Fiable = v.Fiable }); }
            catch (Exception e) { Journal.Ecrire("demande non présentée : " + e.Message); Repondre(sp, false); }
        }

        private string[] Caps()
        {
            // The base capabilities are always offered. Restart and the three admin tools are
            // added only on an enrolled post with the matching setting.
            var caps = new List<string> { "chat", "fichiers", "texte", "presse", "moniteurs" };
            if (PeutRedemarrer) caps.Add("redemarrer");
            if (OutilsAdminAutorises) { caps.Add("terminal"); caps.Add("processus"); caps.Add("services"); }
            return caps.ToArray();
        }

        private void Refuser(string sp, string raison)
        {
            // Sent on the channel with the reason code the viewer reads: "mdp", "refuse" or
            // "delai".
            var m = new Dictionary<string, object>();
            m["t"] = "refus"; m["raison"] = raison;
            EnvoyerA(sp, m);
        }

        private void Autoriser(Visionneur v)
        {
            lock (_verrou)
            {
                // Gone meanwhile (delay, quitte): nothing to authorise.
                if (v.Autorise || !_vis.ContainsKey(v.Sp)) return;
                // The session clock starts with the first authorised viewer; later ones join the
                // running session.
                if (Autorises().Count == 0) _debutSessionUtc = DateTime.UtcNow;
                v.Autorise = true;
                // Remembered for a later resume. This table is only emptied by TerminerSession.
                _autorisesAvant[v.Sp] = new Operateur { Qui = v.Qui, Fiable = v.Fiable, Preuve = v.Preuve };
                // Transfer state exists only from here on; Retirer and Binaire rely on it for
                // authorised viewers.
                v.Fichiers = new Transferts(v, false) { Contact = v.Sp };
                v.Fichiers.Change += t => { var h = TransfertChange; if (h != null) h(t); };
                // An offer only waits when someone can answer it (FenetreApp listens to
                // TransfertChange); otherwise Transferts refuses it itself.
                if (TransfertChange != null) v.Fichiers.Offre += t => { };
            }
            // The message, log line and screen start happen outside _verrou, with screen sharing
            // added last.
            var m = new Dictionary<string, object>();
            m["t"] = "autorise";
            EnvoyerA(v.Sp, m);
            Journal.Ecrire("prise en main autorisée : " + (v.Qui.Length > 0 ? v.Qui : "technicien") + (v.Fiable ? " (compte)" : ""));
            try { _ecran.Ajouter(v.Sp); } catch (Exception e) { Journal.Ecrire("partage d'écran : " + e.Message); }
            Signaler();
        }

        public void Repondre(string sp, bool oui)
        {
            Visionneur v;
            lock (_verrou)
            {
                // Unknown channels and viewers already authorised are ignored, so a late or
                // repeated answer has no effect. A refusal removes the viewer under the lock
                // before telling it.
                if (!_vis.TryGetValue(sp ?? "", out v) || v.Autorise) return;
                if (!oui) _vis.Remove(sp);
            }
            if (oui) { Autoriser(v); return; }
            Journal.Ecrire("connexion refusée par l'utilisateur du poste");
            Refuser(sp, "refuse");
        }

        /// <summary>
        /// A viewer leaves (quitte) or is dropped. The end of the last authorised one ends the
        /// assistance: an enrolled post then draws a new temporary password.
        /// </summary>
        private void Retirer(string sp, bool signaler)
        {
            Visionneur v;
            bool fin;
            lock (_verrou)
            {
                if (!_vis.TryGetValue(sp ?? "", out v)) return;
                _vis.Remove(sp);
                // Decided under the lock after the removal: true only when this viewer was
                // authorised and no authorised one is left.
                fin = v.Autorise && Autorises().Count == 0;
            }
            // A waiting viewer has no transfers or screen; the window is only told to drop its
            // question.
            if (!v.Autorise)
            {
                var h = DemandeAnnulee;
                if (h != null) { try { h(sp); } catch { } }
                return;
            }
            v.Fichiers.ToutAbandonner("Le technicien est parti.");
            try { _ecran.Retirer(sp); } catch (Exception e) { Journal.Ecrire("partage d'écran : " + e.Message); }
            try { Outils.Quitte(sp); } catch (Exception e) { Journal.Ecrire("outils : " + e.Message); }
            if (fin) FinAssistance();
            // Perdu and TerminerSession pass false and signal once themselves.
            if (signaler) Signaler();
        }

        private void FinAssistance()
        {
            _enr.FinDeSession();
            // A guest keeps its password until RenouvelerMdp or RenouvelerCode.
            if (_cfg.Enrole) _mdp = NouveauMdp();
            Journal.Ecrire("fin de la prise en main");
        }

        /// <summary>The link is down: every viewer is gone, and the server tells them "hors_ligne".</summary>
        private void Perdu()
        {
            List<string> tous;
            // The keys are copied under the lock, because Retirer takes the lock again for each
            // viewer.
            lock (_verrou) tous = new List<string>(_vis.Keys);
            foreach (string sp in tous) Retirer(sp, false);
        }

        public void TerminerSession()
        {
            List<string> tous;
            lock (_verrou)
            {
                tous = new List<string>(_vis.Keys);
                // Emptying the resume table makes any later "reprise" of these channels ask again.
                _autorisesAvant.Clear();
            }
            foreach (string sp in tous)
            {
                var m = new Dictionary<string, object>();
                m["t"] = "termine";
                // "termine" goes out before each removal, while the link still carries it.
                EnvoyerA(sp, m);
                Retirer(sp, false);
            }
            Journal.Ecrire("session terminée par l'utilisateur du poste");
            Signaler();
        }

        /// <summary>
        /// Every second: waiting requests past their delay, the tools, recording consents, the
        /// assistance code's end and the inventory.
        /// </summary>
        private void Tick()
        {
            try
            {
                // Expired requests are collected under _verrou and refused after it, so sending
                // and event handlers run without holding it.
                var expirees = new List<string>();
                bool inventaire = false, codeFini = false;
                lock (_verrou)
                {
                    DateTime maintenant = DateTime.UtcNow;
                    foreach (var v in _vis.Values) if (!v.Autorise && maintenant >= v.LimiteUtc) expirees.Add(v.Sp);
                    foreach (string sp in expirees) _vis.Remove(sp);
                    if (_codeAssistance.Length > 0 && maintenant >= _finAssistanceUtc) { _codeAssistance = ""; codeFini = true; }
                    if (_etat == Etat.Connecte && _cfg.Enrole && maintenant >= _prochainInventaireUtc)
                    {
                        // The next date is set before the work starts, so a slow inventory is not
                        // started again by the next ticks.
                        _prochainInventaireUtc = maintenant + PeriodeInventaire;
                        inventaire = true;
                    }
                }
                if (codeFini) Signaler();
                foreach (string sp in expirees)
                {
                    Journal.Ecrire("demande de connexion sans réponse : refusée");
                    Refuser(sp, "delai");
                    var h = DemandeAnnulee;
                    if (h != null) { try { h(sp); } catch { } }
                }
                // Collected on a pool thread so Tick stays short.
                if (inventaire) ThreadPool.QueueUserWorkItem(_ => Inventorier());
                // The recording state is compared around its Tick so the window is signalled only
                // on a change.
                bool avant = _enr.EstEnregistre;
                _enr.Tick(_chrono.ElapsedMilliseconds);
                if (avant != _enr.EstEnregistre) Signaler();
                Outils.Tick();
            }
            catch (Exception e) { Journal.Ecrire("relais : " + e.Message); }
        }

        /// <summary>As Inventaire.cs decides: never for a guest, and not again while unchanged.</summary>
        private void Inventorier()
        {
            // A run still in progress makes this one return at once.
            if (Interlocked.Exchange(ref _inventaireEnCours, 1) == 1) return;
            try
            {
                Instantane i = Inventaire.Collecter(new InventairePoste(), Inventaire.DelaiMajMs);
                DateTime maintenant = DateTime.UtcNow;
                if (!Inventaire.DoitEnvoyer(!_cfg.Enrole, i.Empreinte, _derniereEmpreinte, _dernierInventaireUtc, maintenant)) return;
                // With the link down nothing is recorded, so a later run decides again from the
                // previous fingerprint and date.
                if (!Envoyer(i.Message)) return;
                _derniereEmpreinte = i.Empreinte;
                _dernierInventaireUtc = maintenant;
                Journal.Ecrire(Inventaire.LigneJournal(i.NbLogiciels, i.EnAttente));
            }
            catch (Exception e) { Journal.Ecrire("inventaire impossible : " + e.Message); }
            finally { Interlocked.Exchange(ref _inventaireEnCours, 0); }
        }

        /// <summary>
        /// The viewer's "enroler": the same enrolment as Installation.Enroler, answered by
        /// "rattache"; on success the installed copy it starts takes over and this one quits.
        /// A refusal carries the reason the viewer reads: "autre" (already in service with an
        /// account), "preuve" (not joined with the post's password), "licence" (enrolment
        /// refused), or else the error's text.
        /// </summary>
        private void Rattacher(string sp, string jeton, bool demarrage, bool preuve)
        {
            // Kept off the receive loop on a pool thread, since Installation.Enroler can take
            // time.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string raison = "";
                if (_cfg.Enrole) raison = "autre";
                else if (!preuve) raison = "preuve";
                else
                {
                    try { Installation.Enroler(_serveur, jeton, _c.Nom, demarrage, _sansUi); }
                    catch (ErreurInstallation e) { raison = e.Message == Installation.JetonRefuse ? "licence" : e.Message; }
                    catch (Exception e) { raison = "Mise en service impossible : " + e.Message; }
                }
                var m = new Dictionary<string, object>();
                m["t"] = "rattache"; m["ok"] = raison.Length == 0; m["raison"] = raison;
                EnvoyerA(sp, m);
                if (raison.Length > 0) { Journal.Ecrire("rattachement refusé : " + raison); return; }
                // Only on success does this agent quit, leaving the installed copy it started.
                _c.QuitterBientot();
            });
        }

        // ---- reprise après un redémarrage ----

        private static string CheminReprises { get { return Path.Combine(Journal.Dossier, "reprises.json"); } }

        /// <summary>
        /// The restart is launched: the channels authorised so far are kept with the time, so that
        /// after it their resume tickets come back without a request, as before the restart.
        /// </summary>
        private void GarderAutorises()
        {
            var garde = new Dictionary<string, object>();
            // Round-trip "o" format, parsed back with RoundtripKind in RelireAutorises.
            garde["utc"] = DateTime.UtcNow.ToString("o");
            // Copied under the lock and serialised outside it. RelireAutorises reads each entry's
            // Qui, Fiable and Preuve keys.
            lock (_verrou) garde["canaux"] = new Dictionary<string, Operateur>(_autorisesAvant);
            try
            {
                Directory.CreateDirectory(Journal.Dossier);
                File.WriteAllText(CheminReprises, Json.Ecrire(garde));
            }
            catch (Exception e) { Journal.Ecrire("canaux autorisés non gardés : " + e.Message); }
        }

        /// <summary>Once, at start: the channels kept by a restart launched less than DureeReprises ago.</summary>
        private void RelireAutorises()
        {
            if (!File.Exists(CheminReprises)) return;
            try
            {
                var garde = Json.Lire(File.ReadAllText(CheminReprises));
                // The file is deleted as soon as it is read, so it is used at most once, even if
                // it turns out too old.
                File.Delete(CheminReprises);
                DateTime le = DateTime.Parse(Json.Chaine(garde, "utc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                var canaux = garde["canaux"] as Dictionary<string, object>;
                // For example, a file saved 12 minutes ago is ignored, while one saved 4 minutes
                // ago lets its channels resume without a request.
                if (DateTime.UtcNow - le > DureeReprises || canaux == null) return;
                lock (_verrou)
                    foreach (var c in canaux)
                    {
                        var o = c.Value as Dictionary<string, object>;
                        _autorisesAvant[c.Key] = new Operateur { Qui = Json.Chaine(o, "Qui"), Fiable = Json.Booleen(o, "Fiable"), Preuve = Json.Booleen(o, "Preuve") };
                    }
            }
            catch (Exception e) { Journal.Ecrire("canaux autorisés non relus : " + e.Message); }
        }

        // ---- identité et mots de passe ----

        public void RenouvelerMdp()
        {
            _mdp = NouveauMdp();
            Signaler();
        }

        /// <summary>Guest: a new code from the server, and a new password with it.</summary>
        public void RenouvelerCode()
        {
            _mdp = NouveauMdp();
            var m = new Dictionary<string, object>();
            // The server answers with a "code" message, which Traiter stores in _code.
            m["t"] = "code";
            Envoyer(m);
            Signaler();
        }

        public void CreerCodeAssistance()
        {
            var m = new Dictionary<string, object>();
            // The answer comes back as "assistance", with the code and its lifetime in seconds.
            m["t"] = "assistance";
            Envoyer(m);
        }

        /// <summary>"" when set, otherwise the reason, ready to show.</summary>
        public string DefinirMdpFixe(string mdp)
        {
            if (!_cfg.Enrole) return "Mettez d'abord ce poste en service.";
            // Lengths from 8 to 64 characters are accepted; only the hash from Hacher is stored.
            if (mdp == null || mdp.Length < 8) return "Le mot de passe fixe comporte au moins 8 caractères.";
            if (mdp.Length > 64) return "Le mot de passe fixe comporte au plus 64 caractères.";
            _cfg.MdpFixe = Hacher(mdp);
            // A save failure is returned as the reason to show.
            try { _cfg.Enregistrer(); }
            catch (Exception e) { return e.Message; }
            Journal.Ecrire("mot de passe fixe défini");
            Signaler();
            return "";
        }

        public void SupprimerMdpFixe()
        {
            _cfg.MdpFixe = "";
            _cfg.Enregistrer();
            Journal.Ecrire("mot de passe fixe supprimé");
            Signaler();
        }

        /// <summary>8 characters of Alphabet, from a cryptographic generator, without modulo bias.</summary>
        private static string NouveauMdp()
        {
            var sb = new StringBuilder();
            var octet = new byte[1];
            // Alphabet has 54 characters, so borne is 256 - 256 % 54 = 216. Bytes 216 to 255 are
            // drawn again, and each character gets exactly 4 of the 216 accepted byte values.
            int borne = 256 - 256 % Alphabet.Length;
            using (var rng = new RNGCryptoServiceProvider())
            {
                while (sb.Length < 8)
                {
                    rng.GetBytes(octet);
                    if (octet[0] < borne) sb.Append(Alphabet[octet[0] % Alphabet.Length]);
                }
            }
            return sb.ToString();
        }

        /// <summary>"pbkdf2$iterations$salt$hash" (PBKDF2-HMAC-SHA1, base64): what Config keeps.</summary>
        internal static string Hacher(string mdp)
        {
            var sel = new byte[16];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(sel);
            // Each hash uses a fresh 16-byte salt and derives 32 bytes with IterationsFixe rounds.
            using (var k = new Rfc2898DeriveBytes(mdp, sel, IterationsFixe))
                return "pbkdf2$" + IterationsFixe + "$" + Convert.ToBase64String(sel) + "$" + Convert.ToBase64String(k.GetBytes(32));
        }

        private static bool VerifierFixe(string mdp, string empreinte)
        {
            try
            {
                // Iterations and salt come from the stored string, so a hash made with another
                // count still verifies. Any malformed part ends in false through the catch.
                string[] p = (empreinte ?? "").Split('$');
                if (p.Length != 4 || p[0] != "pbkdf2" || string.IsNullOrEmpty(mdp)) return false;
                byte[] attendu = Convert.FromBase64String(p[3]);
                // The derived bytes are compared with the byte comparison below, which examines
                // every byte.
                using (var k = new Rfc2898DeriveBytes(mdp, Convert.FromBase64String(p[2]), int.Parse(p[1])))
                    return Egaux(k.GetBytes(attendu.Length), attendu);
            }
            catch { return false; }
        }

        private static bool Egaux(string a, string b)
        {
            // Null or empty on either side never matches.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            return Egaux(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
        }

        /// <summary>Compares every byte, so the time taken says nothing of where they differ.</summary>
        private static bool Egaux(byte[] a, byte[] b)
        {
            // Starting from the XOR of the lengths makes different lengths fail, even when the
            // shorter array is a prefix of the longer.
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        // ---- réglages (gardés dans Config) ----

        private void Garder()
        {
            // Each setting is saved at once and the window is told.
            _cfg.Enregistrer();
            Signaler();
        }

        public void ChangerControle(bool autorise) { _cfg.Controle = autorise; Garder(); }

        public void ChangerConsentement(string valeur)
        {
            // Only "toujours" and "mdp" are known to Joindre's decision.
            if (valeur != "toujours" && valeur != "mdp") throw new ArgumentException("Consentement inconnu : " + valeur);
            _cfg.Consentement = valeur;
            Garder();
        }

        public void ChangerRedemarrage(bool autorise)
        {
            _cfg.Redemarrage = autorise;
            Garder();
            // Turning restart off also calls Outils.Revoquer, in addition to the PeutRedemarrer
            // check the tools make at each use.
            if (!autorise) Outils.Revoquer();
        }

        /// <summary>
        /// The tools read OutilsAdminAutorises at each use through their context, and Caps offers
        /// them to viewers that join later.
        /// </summary>
        public void ChangerOutilsAdmin(bool autorise) { _cfg.OutilsAdmin = autorise; Garder(); }

        public void ChangerRdp(bool autorise) { _cfg.Rdp = autorise; Garder(); }

        /// <summary>The server learns it at once, as "bonjour" told it at connection.</summary>
        public void ChangerEnregistrement(bool autorise)
        {
            _cfg.Enregistrement = autorise;
            Garder();
            var m = new Dictionary<string, object>();
            m["t"] = "reglages";
            // The same value that "bonjour" carries, sent as a "reglages" message.
            m["enregistrement"] = MachineEnregistrement.DoitAnnoncer(EnregistrementAutorise, _cfg.Enrole);
            Envoyer(m);
        }

        // ---- discussion, enregistrement, fichiers ----

        public void EnvoyerChat(string texte)
        {
            List<Visionneur> l;
            // Sent separately to each authorised viewer, marked as coming from the post.
            lock (_verrou) l = Autorises();
            foreach (var v in l)
            {
                var m = new Dictionary<string, object>();
                m["t"] = "chat"; m["de"] = "poste"; m["texte"] = texte;
                EnvoyerA(v.Sp, m);
            }
        }

        /// <summary>
        /// Until this is called, EffetsEnregistrement refuses recording requests.
        /// </summary>
        public void BrancherEnregistrement(IEnregistrementFenetre fenetre) { _effetsEnr.Fenetre = fenetre; }

        public void RepondreEnregistrement(string sp, bool ok)
        {
            // The local answer to a recording request, timed on the same monotonic clock as Tick.
            _enr.Accord(sp, ok, _chrono.ElapsedMilliseconds);
            Signaler();
        }

        /// <summary>To viewer sp, or to every authorised viewer when sp is null; returns the first offer.</summary>
        public Transfert ProposerFichier(string chemin, string sp)
        {
            List<Visionneur> l;
            lock (_verrou) l = Autorises();
            Transfert premier = null;
            foreach (var v in l)
            {
                // With sp given, only that viewer is offered the file; an unknown or waiting sp
                // ends in the exception below.
                if (sp != null && v.Sp != sp) continue;
                Transfert t = v.Fichiers.Proposer(chemin);
                if (premier == null) premier = t;
            }
            if (premier == null) throw new InvalidOperationException("Aucun technicien connecté.");
            return premier;
        }

        private Transferts FichiersDe(string sp)
        {
            Visionneur v;
            lock (_verrou) _vis.TryGetValue(sp ?? "", out v);
            // Returns null for unknown or waiting viewers, so the three calls below then do
            // nothing.
            return v != null && v.Autorise ? v.Fichiers : null;
        }

        public void AccepterFichier(string sp, int id, string chemin) { var f = FichiersDe(sp); if (f != null) f.Accepter(id, chemin); }
        public void RefuserFichier(string sp, int id) { var f = FichiersDe(sp); if (f != null) f.Refuser(id); }
        public void AnnulerFichier(string sp, int id) { var f = FichiersDe(sp); if (f != null) f.Annuler(id); }
    }
}
