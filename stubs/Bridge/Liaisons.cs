// Doublure du serveur Bridge : les liaisons WebSocket, telles que le README les décrit (« La liaison
// de l'agent avec Bridge ») : l'agent (/ws/agent), la visionneuse (/ws/viewer), relayées par canal
// « sp », et le tunnel RDP (/ws/tunnel) qui apparie deux bouts par jeton. Les mots de passe et
// l'accord restent à l'agent.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Bridge
{
    /// <summary>Une WebSocket et sa file d'envoi : on y dépose sans attendre, même sous le verrou.</summary>
    sealed class Prise
    {
        readonly WebSocket _ws;
        readonly Channel<(WebSocketMessageType Type, byte[] Octets)> _file = Channel.CreateUnbounded<(WebSocketMessageType, byte[])>();
        public readonly Task Fin;

        public Prise(WebSocket ws)
        {
            _ws = ws;
            Fin = Task.Run(Ecrire);
        }

        public void Texte(JsonObject m) { Envoyer(WebSocketMessageType.Text, Encoding.UTF8.GetBytes(m.ToJsonString())); }
        public void Envoyer(WebSocketMessageType type, byte[] octets) { _file.Writer.TryWrite((type, octets)); }
        /// <summary>Ferme après les envois en file.</summary>
        public void Fermer() { _file.Writer.TryComplete(); }

        async Task Ecrire()
        {
            try
            {
                await foreach (var (type, octets) in _file.Reader.ReadAllAsync())
                    await _ws.SendAsync(new ArraySegment<byte>(octets), type, true, CancellationToken.None);
                if (_ws.State == WebSocketState.Open || _ws.State == WebSocketState.CloseReceived)
                    await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                // Un bout qui ne répond pas à la fermeture ne retient pas la liaison.
                _ = Task.Delay(10000).ContinueWith(_ => { try { _ws.Abort(); } catch { } });
            }
            catch { }
        }

        /// <summary>Le message suivant, en entier ; null à la fermeture ou sur une erreur.</summary>
        public async Task<(WebSocketMessageType Type, byte[] Octets)?> Recevoir()
        {
            var tampon = new byte[64 * 1024];
            var m = new MemoryStream();
            try
            {
                while (true)
                {
                    var r = await _ws.ReceiveAsync(new ArraySegment<byte>(tampon), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) return null;
                    m.Write(tampon, 0, r.Count);
                    if (m.Length > 16 * 1024 * 1024) return null;
                    if (r.EndOfMessage) return (r.MessageType, m.ToArray());
                }
            }
            catch { return null; }
        }
    }

    /// <summary>La liaison d'un agent en ligne : poste en service, ou invité (Poste null).</summary>
    sealed class LienAgent
    {
        public Prise Prise;
        public Poste Poste;
        public string Nom = "";
        public string Numero = "";          // numéro du poste, ou code de l'invité
        public string CodeInvite = "";      // dernier code donné par {t:"code"}
        public bool Enregistrement;
        public bool Parti;
        public readonly Dictionary<string, Canal> Canaux = new Dictionary<string, Canal>();
    }

    /// <summary>Une visionneuse jointe à un agent.</summary>
    sealed class Canal
    {
        public string Sp = "", Nom = "";
        public Prise Prise;
        public LienAgent Agent;
        public List<string> Droits = new List<string>();
        public bool Clos;                   // fermé par le serveur : l'agent le sait déjà, pas de « quitte »
    }

    static class Liaisons
    {
        static JsonObject Msg(string t) { return new JsonObject { ["t"] = t }; }

        static JsonObject Lire(byte[] octets)
        {
            try { return JsonNode.Parse(Encoding.UTF8.GetString(octets)) as JsonObject; }
            catch { return null; }
        }

        public static async Task Agent(HttpContext ctx, Etat etat)
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            var prise = new Prise(await ctx.WebSockets.AcceptWebSocketAsync());
            var premier = await prise.Recevoir();
            var bonjour = premier != null && premier.Value.Type == WebSocketMessageType.Text ? Lire(premier.Value.Octets) : null;
            LienAgent lien = null;
            lock (etat.Verrou)
            {
                if (bonjour != null && Outils.Texte(bonjour, "t") == "bonjour")
                {
                    string id = Outils.Texte(bonjour, "id"), secret = Outils.Texte(bonjour, "secret");
                    lien = new LienAgent { Prise = prise, Nom = Outils.Texte(bonjour, "nom"), Enregistrement = Outils.Vrai(bonjour, "enregistrement") };
                    if (id.Length > 0 || secret.Length > 0)
                    {
                        var p = etat.Postes.Find(x => x.Id == id && x.Secret == secret);
                        if (p == null)
                        {
                            prise.Texte(new JsonObject { ["t"] = "refus", ["raison"] = "inconnu" });
                            lien = null;
                        }
                        else
                        {
                            // Une nouvelle liaison du même poste remplace l'ancienne.
                            if (p.Lien != null) p.Lien.Prise.Fermer();
                            p.Lien = lien;
                            p.VuLe = DateTime.UtcNow;
                            if (Outils.Texte(bonjour, "version").Length > 0) p.Version = Outils.Texte(bonjour, "version");
                            if (Outils.NomOs(bonjour["os"]).Length > 0) p.Os = Outils.NomOs(bonjour["os"]);
                            lien.Poste = p;
                            lien.Numero = p.Numero;
                        }
                    }
                    else
                    {
                        lien.Numero = lien.CodeInvite = etat.NouveauNumero();
                        etat.Codes[lien.Numero] = lien;
                    }
                    if (lien != null)
                    {
                        var b = new JsonObject { ["t"] = "bienvenue", ["numero"] = lien.Numero };
                        if (etat.Marque != null) b["marque"] = etat.Marque.DeepClone();
                        prise.Texte(b);
                    }
                }
            }
            try
            {
                while (lien != null)
                {
                    var m = await prise.Recevoir();
                    if (m == null) break;
                    lock (etat.Verrou)
                    {
                        if (m.Value.Type == WebSocketMessageType.Text) DeLAgent(etat, lien, m.Value.Octets);
                        else TrameDeLAgent(lien, m.Value.Octets);
                    }
                }
            }
            finally
            {
                if (lien != null)
                    lock (etat.Verrou)
                    {
                        lien.Parti = true;
                        if (lien.Poste != null && lien.Poste.Lien == lien) { lien.Poste.Lien = null; lien.Poste.VuLe = DateTime.UtcNow; }
                        foreach (var code in etat.Codes.Where(kv => kv.Value == lien).Select(kv => kv.Key).ToList()) etat.Codes.Remove(code);
                        foreach (var code in etat.CodesAssistance.Where(kv => kv.Value.Lien == lien).Select(kv => kv.Key).ToList()) etat.CodesAssistance.Remove(code);
                        // Chaque visionneuse l'apprend, puis revient avec son ticket de reprise.
                        foreach (var canal in lien.Canaux.Values)
                        {
                            canal.Clos = true;
                            canal.Prise.Texte(Msg("hors_ligne"));
                            canal.Prise.Fermer();
                        }
                        lien.Canaux.Clear();
                    }
                prise.Fermer();
                await prise.Fin;
            }
        }

        /// <summary>Message texte de l'agent : pour le serveur, ou pour la visionneuse de son « sp ».</summary>
        static void DeLAgent(Etat etat, LienAgent lien, byte[] octets)
        {
            var m = Lire(octets);
            if (m == null) return;
            string t = Outils.Texte(m, "t");
            switch (t)
            {
                case "code":
                    // Nouveau code d'invité : l'ancien ne joint plus.
                    if (etat.Codes.TryGetValue(lien.CodeInvite, out var ancien) && ancien == lien) etat.Codes.Remove(lien.CodeInvite);
                    lien.CodeInvite = etat.NouveauNumero();
                    etat.Codes[lien.CodeInvite] = lien;
                    if (lien.Poste == null) lien.Numero = lien.CodeInvite;
                    lien.Prise.Texte(new JsonObject { ["t"] = "code", ["code"] = lien.CodeInvite });
                    return;
                case "assistance":
                    string code = etat.NouveauNumero();
                    etat.CodesAssistance[code] = (lien, DateTime.UtcNow.AddSeconds(900));
                    lien.Prise.Texte(new JsonObject { ["t"] = "assistance", ["code"] = code, ["secondes"] = 900 });
                    return;
                case "reglages":
                    lien.Enregistrement = Outils.Vrai(m, "enregistrement");
                    return;
                case "inventaire":
                    // Gardé : combien, et l'empreinte (SHA-256 du texte reçu) du dernier.
                    string cle = lien.Poste != null ? lien.Poste.Id : lien.Numero;
                    if (!etat.Inventaires.TryGetValue(cle, out var inv)) etat.Inventaires[cle] = inv = new Inventaire();
                    inv.Nombre++;
                    inv.Empreinte = Convert.ToHexString(SHA256.HashData(octets)).ToLowerInvariant();
                    return;
            }
            string sp = Outils.Texte(m, "sp");
            if (!lien.Canaux.TryGetValue(sp, out var canal)) return;
            m.Remove("sp");
            if (t == "ok")
            {
                canal.Droits = (m["droits"] as JsonArray ?? new JsonArray()).Select(d => d?.ToString() ?? "").ToList();
                string ticket = Outils.Jeton(16);
                etat.Tickets[ticket] = new Ticket
                {
                    Genre = "reprise", PosteId = lien.Poste != null ? lien.Poste.Id : "", Lien = lien.Poste == null ? lien : null,
                    Nom = canal.Nom, Precedent = sp
                };
                m["reprise"] = ticket;
                m["rdpPayant"] = etat.Payant;
            }
            canal.Prise.Texte(m);
            if (t == "autorise" && lien.Enregistrement)
                lien.Prise.Texte(new JsonObject { ["t"] = "enregistrement", ["sp"] = sp });
            if (t == "refus" || t == "termine")
            {
                canal.Clos = true;
                lien.Canaux.Remove(sp);
                canal.Prise.Fermer();
            }
        }

        /// <summary>Trame de l'agent : [u8 n][n octets : sp][trame] ; la visionneuse reçoit la trame seule.</summary>
        static void TrameDeLAgent(LienAgent lien, byte[] octets)
        {
            if (octets.Length < 1 || octets.Length < 1 + octets[0]) return;
            string sp = Encoding.UTF8.GetString(octets, 1, octets[0]);
            if (lien.Canaux.TryGetValue(sp, out var canal))
                canal.Prise.Envoyer(WebSocketMessageType.Binary, octets.AsSpan(1 + octets[0]).ToArray());
        }

        public static async Task Visionneuse(HttpContext ctx, Etat etat)
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            var prise = new Prise(await ctx.WebSockets.AcceptWebSocketAsync());
            var premier = await prise.Recevoir();
            var join = premier != null && premier.Value.Type == WebSocketMessageType.Text ? Lire(premier.Value.Octets) : null;
            Canal canal = null;
            if (join != null && Outils.Texte(join, "t") == "join")
                lock (etat.Verrou) canal = Joindre(etat, prise, join);
            try
            {
                while (canal != null)
                {
                    var m = await prise.Recevoir();
                    if (m == null) break;
                    lock (etat.Verrou)
                    {
                        if (canal.Clos) break;
                        if (m.Value.Type == WebSocketMessageType.Text) DeLaVisionneuse(etat, canal, m.Value.Octets);
                        else
                        {
                            // Vers l'agent : [u8 n][sp][trame].
                            byte[] sp = Encoding.UTF8.GetBytes(canal.Sp);
                            var trame = new byte[1 + sp.Length + m.Value.Octets.Length];
                            trame[0] = (byte)sp.Length;
                            sp.CopyTo(trame, 1);
                            m.Value.Octets.CopyTo(trame, 1 + sp.Length);
                            canal.Agent.Prise.Envoyer(WebSocketMessageType.Binary, trame);
                        }
                    }
                }
            }
            finally
            {
                if (canal != null)
                    lock (etat.Verrou)
                        if (!canal.Clos)
                        {
                            canal.Clos = true;
                            canal.Agent.Canaux.Remove(canal.Sp);
                            if (!canal.Agent.Parti) canal.Agent.Prise.Texte(new JsonObject { ["t"] = "quitte", ["sp"] = canal.Sp });
                        }
                prise.Fermer();
                await prise.Fin;
            }
        }

        /// <summary>La jonction : par code (+ mot de passe, que l'agent vérifie) ou par ticket (vérifié ici).</summary>
        static Canal Joindre(Etat etat, Prise prise, JsonObject join)
        {
            string ticket = Outils.Texte(join, "ticket"), code = Outils.Texte(join, "code"), nom = Outils.Texte(join, "nom");
            LienAgent cible = null;
            bool connu = false;
            Ticket tk = null;
            if (ticket.Length > 0)
            {
                if (etat.Tickets.TryGetValue(ticket, out tk))
                {
                    // Un invité parti ne revient pas sous le même code : son ticket ne mène plus nulle part.
                    var p = etat.Postes.Find(x => tk.PosteId.Length > 0 && x.Id == tk.PosteId);
                    connu = p != null || (tk.Lien != null && !tk.Lien.Parti);
                    cible = p != null ? p.Lien : connu ? tk.Lien : null;
                }
            }
            else if (etat.Codes.TryGetValue(code, out cible)) connu = true;
            else if (etat.CodesAssistance.TryGetValue(code, out var a) && a.Fin > DateTime.UtcNow) { cible = a.Lien; connu = true; }
            else
            {
                var p = etat.Postes.Find(x => x.Numero == code);
                connu = p != null;
                cible = p != null ? p.Lien : null;
            }
            if (cible == null)
            {
                prise.Texte(connu ? Msg("hors_ligne") : new JsonObject { ["t"] = "refus", ["raison"] = "inconnu" });
                prise.Fermer();
                return null;
            }
            var canal = new Canal { Sp = "v" + (++etat.DernierCanal), Prise = prise, Agent = cible, Nom = tk != null ? tk.Nom : nom };
            cible.Canaux[canal.Sp] = canal;
            var m = new JsonObject
            {
                ["t"] = "join", ["sp"] = canal.Sp, ["nom"] = canal.Nom,
                ["caps"] = join["caps"] != null ? join["caps"].DeepClone() : new JsonArray()
            };
            if (tk != null)
            {
                // Un ticket sert une fois ; le « ok » de l'agent en donne un neuf.
                etat.Tickets.Remove(ticket);
                m["ticket"] = tk.Genre;
                if (tk.Precedent.Length > 0) m["precedent"] = tk.Precedent;
            }
            else m["mdp"] = Outils.Texte(join, "mdp");
            cible.Prise.Texte(m);
            return canal;
        }

        /// <summary>Message texte de la visionneuse : « rdp » est traité ici, le reste va à l'agent avec « sp ».</summary>
        static void DeLaVisionneuse(Etat etat, Canal canal, byte[] octets)
        {
            var m = Lire(octets);
            if (m == null) return;
            if (Outils.Texte(m, "t") != "rdp")
            {
                m["sp"] = canal.Sp;
                canal.Agent.Prise.Texte(m);
                return;
            }
            // Bureau à distance : le droit du dernier « ok » et la licence (rdpPayant).
            if (!canal.Droits.Contains("rdp") || !etat.Payant)
            {
                canal.Prise.Texte(new JsonObject { ["t"] = "refus_droit", ["type"] = "rdp", ["droit"] = "rdp" });
                return;
            }
            string jeton = Outils.Jeton(16);
            etat.JetonsRdp.Add(jeton);
            canal.Prise.Texte(new JsonObject { ["t"] = "rdp", ["jeton"] = jeton });
            canal.Agent.Prise.Texte(new JsonObject { ["t"] = "rdp", ["sp"] = canal.Sp, ["jeton"] = jeton });
        }

        /// <summary>Tunnel RDP : les deux bouts du même jeton sont appariés ; le premier attend le second
        /// 25 s au plus, ses trames restant en attente ; quand l'un ferme, l'autre est fermé.</summary>
        public static async Task Tunnel(HttpContext ctx, Etat etat)
        {
            string jeton = ctx.Request.Query["jeton"].ToString();
            lock (etat.Verrou)
                if (!etat.JetonsRdp.Contains(jeton)) { ctx.Response.StatusCode = 403; return; }
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            var prise = new Prise(await ctx.WebSockets.AcceptWebSocketAsync());
            Prise autre = null;
            TaskCompletionSource<Prise> attente = null;
            lock (etat.Verrou)
            {
                if (etat.TunnelsEnAttente.Remove(jeton, out var premier))
                {
                    etat.JetonsRdp.Remove(jeton);
                    autre = premier.Premiere;
                    premier.Seconde.SetResult(prise);
                }
                else
                {
                    attente = new TaskCompletionSource<Prise>(TaskCreationOptions.RunContinuationsAsynchronously);
                    etat.TunnelsEnAttente[jeton] = (prise, attente);
                }
            }
            if (attente != null)
            {
                try { autre = await attente.Task.WaitAsync(TimeSpan.FromSeconds(25)); }
                catch (TimeoutException)
                {
                    lock (etat.Verrou)
                        if (!etat.TunnelsEnAttente.Remove(jeton)) autre = attente.Task.Result;
                }
            }
            try
            {
                while (autre != null)
                {
                    var m = await prise.Recevoir();
                    if (m == null) break;
                    autre.Envoyer(m.Value.Type, m.Value.Octets);
                }
            }
            finally
            {
                if (autre != null) autre.Fermer();
                prise.Fermer();
                await prise.Fin;
            }
        }
    }
}
