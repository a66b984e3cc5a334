/*
 * Keeps a viewer's WebSocket link to a relay, turning incoming JSON control messages and binary
 * frames into events, and outgoing calls into JSON messages. Demarrer starts Boucle on the thread
 * pool, which runs Session again and again with a growing delay until Arreter or Terminer clears
 * _voulu. Each Session connects, sends a join, then reads until the socket closes or a message
 * asks to stop. The first join uses code and password (or a given ticket), and the "reprise"
 * ticket returned with "ok" is used for later joins. All sends pass one semaphore, and text
 * messages are chained in call order but dropped unless Etat is "connecte".
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TordaRa
{
    /// <summary>
    /// Liaison du visionneur avec le relais, par WebSocket (messages JSON et trames binaires).
    /// </summary>
    sealed class LiaisonVisionneuse : ICanalFichiers
    {
        /// <summary>
        /// Connection parameters; in ticket mode _code and _mdp are empty, which Traiter uses to
        /// know that a refused ticket has no password join to fall back on.
        /// </summary>
        readonly string _serveur, _code, _mdp, _nom;
        /// <summary>
        /// Socket of the current Session, replaced at each reconnection; senders read it once into
        /// a local and check its State because it may already be closed.
        /// </summary>
        ClientWebSocket _ws;
        /// <summary>
        /// Cancelled only by Arreter; it stops the receive loop, the backoff delay, pending sends
        /// and the connect timeout linked to it.
        /// </summary>
        readonly CancellationTokenSource _arret = new CancellationTokenSource();
        /// <summary>
        /// Lets one writer at a time use the socket, since ClientWebSocket allows only one
        /// outstanding send; text and binary sends both take it in Ecrire.
        /// </summary>
        readonly SemaphoreSlim _verrou = new SemaphoreSlim(1, 1);
        readonly object _verrouEnvois = new object();
        /// <summary>
        /// Tail of the chain of text sends, replaced under _verrouEnvois so two callers appending
        /// at once cannot lose a link and each message starts after the previous one ends.
        /// </summary>
        Task _dernierEnvoi = Task.FromResult(0);
        /// <summary>
        /// Cleared by Arreter and Terminer; Boucle checks it after each Session to choose between
        /// reconnecting and stopping.
        /// </summary>
        volatile bool _voulu = true;
        string _reprise;                       // ticket de reconnexion, apres la premiere jonction
        readonly System.Diagnostics.Stopwatch _chrono = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Times on _chrono: _okMs when "ok" arrives, _autoriseMs when the remote user accepts
        /// (equal to _okMs when no wait is asked); used only for the first-image measurement.
        /// </summary>
        long _okMs, _autoriseMs;
        /// <summary>
        /// Set at the first full image and never reset, so Mesure fires once per instance, even
        /// across reconnections.
        /// </summary>
        bool _premiereImage;
        /// <summary>
        /// Takes "connexion", "attente", "connecte", "reconnexion", "hors_ligne" or "fini"; Envoyer
        /// compares it with "connecte" and Boucle with "hors_ligne".
        /// </summary>
        public volatile string Etat = "connexion";
        public volatile bool RdpPayant; // fixé à chaque jonction / reconnexion
        public string NomPoste = "";
        public string[] Capacites = new string[0];   // capacites annoncees par le poste distant
        /// <summary>
        /// Built with this object as its channel; every transfer is abandoned whenever a session
        /// ends, before any reconnection.
        /// </summary>
        public readonly Transferts Fichiers;

        /// <summary>
        /// Password mode: the first join sends code, password and name; later joins use the ticket
        /// returned with "ok".
        /// </summary>
        public LiaisonVisionneuse(string serveur, string code, string mdp, string nom)
        {
            _serveur = serveur; _code = code; _mdp = mdp; _nom = nom;
            Fichiers = new Transferts(this, true);
        }

        // Mode automatise : jonction depuis un ticket plutot que depuis un identifiant.
        public LiaisonVisionneuse(string serveur, string nom, string ticketInitial)
        {
            // With code and password empty, a refused ticket ends the link instead of retrying
            // with credentials.
            _serveur = serveur; _code = ""; _mdp = ""; _nom = nom;
            _reprise = ticketInitial;
            Fichiers = new Transferts(this, true);
        }

        // Droits effectifs accordes sur le poste cible, renvoyes avec « ok ».
        public string[] Droits = new string[0];

        // Vrai si le poste a annonce cette capacite
        public bool ACapacite(string capacite)
        {
            // Exact, case-sensitive match against the list from the last "ok"; the list is empty
            // before that.
            return System.Array.IndexOf(Capacites, capacite) >= 0;
        }

        /// <summary>
        /// Receives the new state and a detail text, which Changer turns into "" when null.
        /// </summary>
        public event Action<string, string> EtatChange;
        public event Action<byte[], uint> ImageRecue;        // JPEG, numero
        public event Action<byte[], TrameZones, uint> ZonesRecues; // trame zones telle que recue, zones, numero
        public event Action<string, string> ChatRecu;        // expediteur, texte
        public event Action<List<EcranDistant>, int> EcransRecus; // ecrans du poste distant, indice visionne
        public event Action<string> EcranEtat;               // continuer / attendre
        public event Action<string> PresseRecue;             // texte du presse-papier distant
        public event Action<string> Fin;
        public event Action<TimeSpan, string> Mesure;         // premiere image affichee (temps ecoule, detail)
        public event Action<MsgRedemarrage> RedemarrageRecu; // demarrage sur le poste distant
        public event Action<MsgTermEtat> TermEtatRecu;       // etat de la console distante
        public event Action<string, string> TermSortieRecue; // flux (out / err), texte
        public event Action<List<ProcDistant>> ProcessusRecus;
        public event Action<List<SvcDistant>> ServicesRecus;
        public event Action<MsgOutilResultat> OutilResultatRecu;
        public event Action<string, string> RefusDroitRecu;  // type de l'outil, droit manquant
        public event Action<string> RdpRecu;                 // jeton de complement d'acces bureau a distance
        public event Action<bool, string> RattacheRecu;      // rattachement du poste de prise en main

        /// <summary>
        /// Returns at once and the task is not kept, so failures surface only through the log,
        /// EtatChange and Fin; events from received messages run on that pool task, not on the
        /// caller's thread.
        /// </summary>
        public void Demarrer() { Task.Run(Boucle); }

        /// <summary>
        /// _voulu is cleared first so Boucle does not treat the coming failure as a network break.
        /// Abort makes a pending ReceiveAsync fail at once, so Session ends without waiting for the
        /// relay. Fin is not raised here.
        /// </summary>
        public void Arreter()
        {
            _voulu = false;
            try { _arret.Cancel(); } catch { }
            try { if (_ws != null) _ws.Abort(); } catch { }
            Fichiers.ToutAbandonner("Connexion fermée.");
        }

        /// <summary>
        /// Handler exceptions are swallowed so a failing subscriber cannot break the receive loop.
        /// </summary>
        void Changer(string etat, string detail)
        {
            Etat = etat;
            var a = EtatChange;
            if (a != null) { try { a(etat, detail ?? ""); } catch { } }
        }

        /// <summary>
        /// Clearing _voulu before notifying makes Boucle stop once the current Session returns
        /// instead of reconnecting.
        /// </summary>
        void Terminer(string message)
        {
            _voulu = false;
            Changer("fini", message);
            var a = Fin;
            if (a != null) { try { a(message); } catch { } }
        }

        // Connexion, lecture des images et reconnexion automatique en cas de coupure de reseau
        async Task Boucle()
        {
            // Counts consecutive sessions that never got "ok"; the delay doubles with it: 0 gives
            // 1 s, 1 gives 2 s, 2 gives 4 s, 3 gives 8 s, 4 or more gives 16 s capped to 15 s. A
            // session that got "ok" resets it, so the first retry after a working link waits 1 s.
            int erreurs = 0;
            do
            {
                bool etabli = false;
                // Cancellation is expected when Arreter runs; any other error, including one
                // thrown while handling a binary frame, is logged and leads to a reconnection.
                try { etabli = await Session(); } catch (OperationCanceledException) { } catch (Exception e) { Journal.Ecrire("prise en main : " + e.GetType().Name + " " + e.Message); }
                if (!_voulu || _arret.IsCancellationRequested) break;
                Fichiers.ToutAbandonner("Liaison interrompue.");
                erreurs = etabli ? 0 : (erreurs + 1);
                // Keeps the "hors_ligne" state and its message visible instead of replacing it
                // with a reconnection notice.
                if (Etat != "hors_ligne") Changer("reconnexion", "Liaison interrompue, reconnexion automatique…");
                try { await Task.Delay(Math.Min(15000, 1000 * (1 << Math.Min(erreurs, 4))), _arret.Token); } catch (OperationCanceledException) { break; }
            } while (_voulu && !_arret.IsCancellationRequested);
        }

        // Vrai si la liaison a reellement ete etablie (« ok » recu)
        async Task<bool> Session()
        {
            using (var ws = new ClientWebSocket())
            {
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                _ws = ws;
                // A trailing slash is trimmed and an http or https scheme is swapped for ws or wss
                // before the viewer path is added.
                var uri = new Uri(_serveur.TrimEnd('/').Replace("https://", "wss://").Replace("http://", "ws://") + "/ws/viewer");
                // The 15 s limit applies only to ConnectAsync; the link to _arret also lets
                // Arreter cancel the attempt.
                var jeton = CancellationTokenSource.CreateLinkedTokenSource(_arret.Token);
                jeton.CancelAfter(TimeSpan.FromSeconds(15));
                try { await ws.ConnectAsync(uri, jeton.Token); } finally { jeton.Dispose(); }
                var hello = new Dictionary<string, object>();
                hello["t"] = "join";
                // A known ticket replaces code, password and name entirely.
                if (_reprise != null) hello["ticket"] = _reprise;
                else { hello["code"] = _code; hello["mdp"] = _mdp; hello["nom"] = _nom; }
                // Tells the relay this viewer decodes zone frames as well as full images.
                hello["caps"] = new string[] { "zones" };           // trames zones optionnelles
                await Ecrire(ws, Encoding.UTF8.GetBytes(Json.Ecrire(hello)), WebSocketMessageType.Text);
                bool etabli = false;
                var buffer = new byte[32 * 1024];
                // Gathers fragments until EndOfMessage; the same stream is reused and emptied
                // after each complete message.
                var assemblage = new MemoryStream();
                while (ws.State == WebSocketState.Open && !_arret.IsCancellationRequested)
                {
                    var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), _arret.Token);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    assemblage.Write(buffer, 0, r.Count);
                    // A message above 8 MiB ends the session instead of growing the buffer; Boucle
                    // then reconnects.
                    if (assemblage.Length > 8 * 1024 * 1024) break;
                    if (!r.EndOfMessage) continue;
                    var data = assemblage.ToArray(); assemblage.SetLength(0);
                    if (r.MessageType == WebSocketMessageType.Text)
                    {
                        // A text message that fails to parse or to handle is logged and skipped,
                        // keeping the session open; a true result from Traiter ends the session.
                        try { if (Traiter(Json.Lire(Encoding.UTF8.GetString(data)), ref etabli)) break; }
                        catch (Exception e) { Journal.Ecrire("message du relais ignoré : " + e.Message); }
                    }
                    else TraiterBinaire(data);
                }
                // Tells Boucle whether to reset or increase its error count.
                return etabli;
            }
        }

        // Traite un message de controle ; retourne vrai si la session doit s'arreter
        bool Traiter(Dictionary<string, object> m, ref bool etabli)
        {
            switch (Json.Chaine(m, "t"))
            {
                case "ok":
                    etabli = true;
                    _reprise = Json.Chaine(m, "reprise");
                    NomPoste = Json.Chaine(m, "nom");
                    // Reset first so capabilities from an earlier session do not survive an "ok"
                    // without a caps list.
                    Capacites = new string[0];
                    object recu;
                    // A string is also IEnumerable, hence its exclusion; each element is converted
                    // to text.
                    if (m.TryGetValue("caps", out recu) && recu is System.Collections.IEnumerable && !(recu is string))
                    {
                        var liste = new List<string>();
                        foreach (var c in (System.Collections.IEnumerable)recu) liste.Add(Convert.ToString(c));
                        Capacites = liste.ToArray();
                    }
                    Droits = AnalyseOutils.Liste(m, "droits").ToArray();
                    RdpPayant = Json.Booleen(m, "rdpPayant");
                    _okMs = _chrono.ElapsedMilliseconds;
                    // With "attente" the remote user must still accept, and "autorise" then moves
                    // to "connecte"; until then Envoyer drops every message.
                    if (Json.Booleen(m, "attente")) Changer("attente", "");
                    else { _autoriseMs = _okMs; Changer("connecte", ""); }
                    break;
                case "autorise":
                    _autoriseMs = _chrono.ElapsedMilliseconds;
                    Changer("connecte", "");
                    break;
                case "ecran":
                    { var ev = EcranEtat; if (ev != null) ev(Json.Chaine(m, "etat")); }
                    break;
                case "hors_ligne":
                    Changer("hors_ligne", "Le poste n'est pas connecté. Nouvel essai automatique…");
                    break;
                case "refus":
                    switch (Json.Chaine(m, "raison"))
                    {
                        case "refuse": Terminer("L'utilisateur du poste a refusé la connexion."); return true;
                        case "delai": Terminer("Personne n'a répondu sur le poste : connexion annulée."); return true;
                        default:
                            // A refused reconnection ticket while credentials exist: the ticket is
                            // forgotten and the session ends, so the next attempt joins with code
                            // and password. No "ok" came in this session, so the error count rises
                            // and that retry waits at least 2 s.
                            if (_reprise != null && _code.Length > 0) { _reprise = null; return true; }
                            // Any other reason, including a refused ticket in ticket mode, ends
                            // the link for good.
                            Terminer(Json.Chaine(m, "raison") == "bloque" ? "Trop d'essais : réessayez dans quelques minutes." : "Identifiant ou mot de passe incorrect, ou poste non joignable.");
                            return true;
                    }
                case "termine":
                    Terminer("L'utilisateur du poste a mis fin à la prise en main."); return true;
                case "moniteurs":
                    var ecrans = new List<EcranDistant>();
                    object brut;
                    // Entries that are not JSON objects are skipped.
                    if (m.TryGetValue("liste", out brut) && brut is System.Collections.IEnumerable && !(brut is string))
                        foreach (var entree in (System.Collections.IEnumerable)brut)
                        {
                            var d = entree as Dictionary<string, object>;
                            if (d != null) ecrans.Add(new EcranDistant { Indice = (int)Json.Nombre(d, "i"), Nom = Json.Chaine(d, "nom"), Largeur = (int)Json.Nombre(d, "l"), Hauteur = (int)Json.Nombre(d, "h"), Principal = Json.Booleen(d, "p") });
                        }
                    { var ev = EcransRecus; if (ev != null) ev(ecrans, (int)Json.Nombre(m, "actif")); }
                    break;
                case "presse":
                    { var texte = Json.Chaine(m, "texte"); var ev = PresseRecue; if (ev != null && texte.Length > 0) ev(texte); }
                    break;
                case "chat":
                    { var ev = ChatRecu; if (ev != null) ev(Json.Chaine(m, "de"), Json.Chaine(m, "texte")); }
                    break;
                // File-transfer control messages go to Fichiers, which holds this object as its
                // channel for replies.
                case "f_offre": case "f_oui": case "f_non": case "f_ack": case "f_fin": case "f_stop":
                    Fichiers.TraiterTexte(m);
                    break;
                case "redemarrage":
                    { var ev = RedemarrageRecu; if (ev != null) ev(AnalyseOutils.Redemarrage(m)); }
                    break;
                case "term_etat":
                    { var ev = TermEtatRecu; if (ev != null) ev(AnalyseOutils.TermEtat(m)); }
                    break;
                case "term_sortie":
                    { var ev = TermSortieRecue; var texte = Json.Chaine(m, "texte"); if (ev != null && texte.Length > 0) ev(Json.Chaine(m, "flux") == "err" ? "err" : "out", texte); }
                    break;
                case "proc_liste":
                    { var ev = ProcessusRecus; if (ev != null) ev(AnalyseOutils.Processus(m)); }
                    break;
                case "svc_liste":
                    { var ev = ServicesRecus; if (ev != null) ev(AnalyseOutils.Services(m)); }
                    break;
                case "outil_resultat":
                    { var ev = OutilResultatRecu; if (ev != null) ev(AnalyseOutils.OutilResultat(m)); }
                    break;
                case "refus_droit":
                    { var ev = RefusDroitRecu; if (ev != null) ev(Json.Chaine(m, "type"), Json.Chaine(m, "droit")); }
                    break;
                case "rdp":
                    { var ev = RdpRecu; if (ev != null) ev(Json.Chaine(m, "jeton")); }
                    break;
                case "rattache":
                    { var ev = RattacheRecu; if (ev != null) ev(Json.Booleen(m, "ok"), Json.Chaine(m, "raison")); }
                    break;
            }
            return false;
        }

        // Trame binaire du relais. 0x01 numero(4) jpeg : image complete. 0x03 : trame zones. 0x02 : transfert de fichier.
        void TraiterBinaire(byte[] d)
        {
            // Frames shorter than the shared header are ignored whatever their type.
            if (d.Length < EncodeurZones.EnTeteTrame) return;
            if (d[0] == EncodeurZones.TypeImage && d.Length >= 6)
            {
                // Frame number read big-endian from bytes 1 to 4; for example bytes 00 00 01 02
                // give 258.
                uint numero = ((uint)d[1] << 24) | ((uint)d[2] << 16) | ((uint)d[3] << 8) | d[4];
                // The JPEG is copied out so subscribers receive only the image bytes, without the
                // header.
                var jpeg = new byte[d.Length - EncodeurZones.EnTeteTrame];
                System.Buffer.BlockCopy(d, EncodeurZones.EnTeteTrame, jpeg, 0, jpeg.Length);
                // Measured from the grant, not from the join; the detail text also gives the time
                // between join and grant.
                if (!_premiereImage) { _premiereImage = true; var mesure = Mesure; long t = _chrono.ElapsedMilliseconds; if (mesure != null) mesure(TimeSpan.FromMilliseconds(t - _autoriseMs), "première image " + (t - _autoriseMs) + " ms après l'accord ; accord " + (_autoriseMs - _okMs) + " ms après la jonction"); }
                var ev = ImageRecue;
                if (ev != null) ev(jpeg, numero);
            }
            else if (d[0] == EncodeurZones.TypeZones)
            {
                var ev = ZonesRecues;
                // Zone frames are passed whole, with their parsed zones and number, so subscribers
                // can also use the raw bytes.
                if (ev != null) ev(d, TrameZones.Lire(d), TrameZones.NumeroDe(d).Value);
            }
            else if (d[0] == 0x02 && d.Length >= 6)
            {
                // File-transfer frames go to Fichiers as received.
                Fichiers.TraiterTrame(d);
            }
        }

        // Envoi serialise : un seul envoi a la fois sur le WebSocket
        async Task Ecrire(ClientWebSocket s, byte[] donnees, WebSocketMessageType type)
        {
            // Arreter cancels this wait and the send with OperationCanceledException; a wait that
            // throws never enters the try, so the semaphore is released only when it was taken.
            // Each message goes out as one complete frame.
            await _verrou.WaitAsync(_arret.Token);
            try { await s.SendAsync(new ArraySegment<byte>(donnees), type, true, _arret.Token); }
            finally { _verrou.Release(); }
        }

        /// <summary>
        /// Returns before the message is written. Messages are dropped when there is no open socket
        /// or Etat is not "connecte", so input sent while waiting for acceptance or during a
        /// reconnection is lost.
        /// </summary>
        public void Envoyer(Dictionary<string, object> m)
        {
            // Read once so the send uses one socket even if a reconnection replaces _ws meanwhile.
            var s = _ws;
            if (s == null || s.State != WebSocketState.Open || Etat != "connecte") return;
            // Serialized now, so the caller may change the dictionary after the call returns.
            var donnees = Encoding.UTF8.GetBytes(Json.Ecrire(m));
            lock (_verrouEnvois)
            {
                // Chaque envoi est chaine apres le precedent, sans bloquer l'appelant ; les erreurs d'envoi sont ignorees
                _dernierEnvoi = _dernierEnvoi.ContinueWith(_ => { try { Ecrire(s, donnees, WebSocketMessageType.Text).Wait(); } catch { } });
            }
        }

        /// <summary>
        /// Goes through the same Etat check as every other text message.
        /// </summary>
        void ICanalFichiers.Texte(Dictionary<string, object> m) { Envoyer(m); }
        /// <summary>
        /// Binary frames skip the Etat check and the chain; the returned task lets the caller await
        /// each frame, and only the semaphore in Ecrire orders them against other sends.
        /// </summary>
        Task ICanalFichiers.Trame(byte[] trame)
        {
            var s = _ws;
            // With no open socket the frame is dropped and a completed task is returned.
            if (s == null || s.State != WebSocketState.Open) return Task.FromResult(0);
            return Ecrire(s, trame, WebSocketMessageType.Binary);
        }

        /// <summary>
        /// Acknowledges frame n; "d" = 1 marks it as skipped rather than shown.
        /// </summary>
        public void Accuser(uint n, bool sautee)
        {
            var m = new Dictionary<string, object>();
            m["t"] = "ack"; m["n"] = n;
            if (sautee) m["d"] = 1;
            Envoyer(m);
        }

        public void DemanderRafraichir()
        {
            var m = new Dictionary<string, object>(); m["t"] = "rafraichir"; Envoyer(m);
        }

        public void Discuter(string texte)
        {
            var m = new Dictionary<string, object>();
            m["t"] = "chat"; m["texte"] = texte;
            Envoyer(m);
        }

        public void EnvoyerPresse(string texte)
        {
            var m = new Dictionary<string, object>();
            m["t"] = "presse"; m["texte"] = texte;
            Envoyer(m);
        }

        public void DemanderPresse()
        {
            var m = new Dictionary<string, object>(); m["t"] = "presse_demande"; Envoyer(m);
        }

        // Demande d'acces au bureau a distance
        public void DemanderRdp()
        {
            var m = new Dictionary<string, object>(); m["t"] = "rdp"; Envoyer(m);
        }

        // Rattachement du poste par jeton
        public void DemanderRattachement(string jeton, bool demarrage)
        {
            var m = new Dictionary<string, object>();
            m["t"] = "enroler"; m["jeton"] = jeton ?? ""; m["demarrage"] = demarrage;
            Envoyer(m);
        }

        public void ChoisirEcran(int i)
        {
            var m = new Dictionary<string, object>(); m["t"] = "moniteur"; m["i"] = i; Envoyer(m);
        }

        public void SaisirTexte(string texte)
        {
            // decoupe en morceaux de 380 caracteres au plus
            for (int i = 0; i < texte.Length; i += 380)
            {
                var m = new Dictionary<string, object>();
                m["t"] = "texte"; m["texte"] = texte.Substring(i, Math.Min(380, texte.Length - i));
                Envoyer(m);
            }
        }

        public void Souris(string action, double x, double y, int bouton, int dx, int dy)
        {
            var m = new Dictionary<string, object>();
            m["t"] = "m"; m["a"] = action; m["x"] = x; m["y"] = y;
            // The button is sent only for press and release ("d", "u") and the deltas only for the
            // wheel ("w"); x and y are always sent.
            if (action == "d" || action == "u") m["b"] = bouton;
            if (action == "w") { m["dx"] = dx; m["dy"] = dy; }
            Envoyer(m);
        }

        public void Touche(int vk, bool bas)
        {
            var m = new Dictionary<string, object>();
            m["t"] = "k"; m["a"] = bas ? "d" : "u"; m["vk"] = vk;
            Envoyer(m);
        }

        // Saisie d'un caractere precis
        public void Caractere(char c)
        {
            // Sends only a key-down carrying the character itself, with no matching key-up.
            var m = new Dictionary<string, object>();
            m["t"] = "k"; m["a"] = "d"; m["key"] = c.ToString();
            Envoyer(m);
        }

        // Securite : relacher tout ce qui pourrait rester enfonce cote poste distant
        public void RelacherTout()
        {
            var m = new Dictionary<string, object>(); m["t"] = "k"; m["a"] = "reset"; Envoyer(m);
        }

        public void CtrlAltSuppr()
        {
            var m = new Dictionary<string, object>(); m["t"] = "cad"; Envoyer(m);
        }

        // --- Demarrage, console, processus et services ---

        void Simple(string type)
        {
            // Builds a message that carries only its type; used by the commands below that take no
            // argument.
            var m = new Dictionary<string, object>(); m["t"] = type; Envoyer(m);
        }

        // Vrai si le droit est accorde sur le poste cible
        public bool ADroit(string droit) { return System.Array.IndexOf(Droits, droit) >= 0; }

        public void Redemarrer() { Simple("redemarrer"); }
        public void TermOuvre() { Simple("term_ouvre"); }
        public void TermFerme() { Simple("term_ferme"); }
        public void ProcDemande() { Simple("proc_demande"); }
        public void SvcDemande() { Simple("svc_demande"); }

        public void TermEntree(string texte)
        {
            var m = new Dictionary<string, object>(); m["t"] = "term_entree"; m["texte"] = texte; Envoyer(m);
        }

        public void ProcTue(int pid)
        {
            var m = new Dictionary<string, object>(); m["t"] = "proc_tue"; m["pid"] = pid; Envoyer(m);
        }

        public void SvcAction(string nom, string action)
        {
            var m = new Dictionary<string, object>(); m["t"] = "svc_action"; m["nom"] = nom; m["action"] = action; Envoyer(m);
        }
    }
}
