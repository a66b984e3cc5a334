/*
 * Integration tests that run a real agent (a Relais driven by a Controleur) in this process
 * against the PontBridge stub server, and play the technician through LiaisonVisionneuse or raw
 * WebSockets. They cover consent and resumption tickets, refusals and timeouts, recording consent,
 * passwords and codes, saved settings, chat, file transfers, inventory, branding, the RDP tunnel
 * and re-attachment. All tests share one bridge from the collection fixture, plus process-wide
 * state: Journal.Dossier, environment variables, TunnelRdp.PortRdp and Marque. That is why the
 * collection runs without parallelisation. A test usually builds a PosteEssai, which blocks until
 * the relay is connected, then attaches its handlers before a viewer joins, then stops every
 * viewer before the relay is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Xunit;

namespace TordaRa.Tests
{
    /// <summary>
    /// Run alone, after the parallel ones: each PontBridge moves Journal.Dossier (XDG_DATA_HOME,
    /// process-wide), which these tests write and read back.
    /// </summary>
    [CollectionDefinition("Relais", DisableParallelization = true)]
    public class CollectionRelais : ICollectionFixture<BridgeCommun> { }

    /// <summary>
    /// Une doublure pour les tests du relais (qui isole Journal.Dossier) ; TORDARA_LIENS garde les
    /// raccourcis d'Enroler hors du bureau.
    /// </summary>
    public sealed class BridgeCommun : IDisposable
    {
        /// <summary>
        /// Shared by every test of the collection; xUnit builds the fixture once and hands it to
        /// each RelaisTests instance.
        /// </summary>
        public readonly PontBridge Pont;

        public BridgeCommun()
        {
            // Set before the bridge is built, so any enrolment run later in the collection already
            // sees it; the path is a "liens" folder under the directory Programme.NouvelleMaison
            // returns.
            Environment.SetEnvironmentVariable("TORDARA_LIENS", Path.Combine(Programme.NouvelleMaison(), "liens"));
            // Built after the variable is set; as the collection note says, building it also moves
            // Journal.Dossier for the whole process.
            Pont = new PontBridge();
        }

        /// <summary>
        /// Runs once, after the last test of the collection.
        /// </summary>
        public void Dispose() { Pont.Dispose(); }
    }

    /// <summary>Un agent dans ce processus, joint comme Program.Agent le fait (--sans-ui).</summary>
    sealed class PosteEssai : IDisposable
    {
        public readonly Config Cfg;
        public readonly Relais R;
        public readonly Controleur C;

        /// <summary>
        /// Order matters: Relais first, then the Controleur that wraps it (with the config and its
        /// Enrole flag), then the optional hook, and only then Demarrer. A hook that ran after
        /// Demarrer could miss the first connection.
        /// </summary>
        public PosteEssai(Config cfg, Action<Relais> avant = null)
        {
            Cfg = cfg;
            R = new Relais(cfg);
            C = new Controleur(R, cfg, cfg.Enrole);
            // Tests use this hook to shorten DelaiDemandeS or the inventory timings before the
            // relay starts.
            if (avant != null) avant(R);
            R.Demarrer(C, true);
            // Attendre returns false on timeout, so a relay that never connects fails the test
            // here. A 9-character number means the server has assigned one.
            Assert.True(Programme.Attendre(() => R.Connexion == Relais.Etat.Connecte && C.MonNumero().Length == 9));
        }

        /// <summary>
        /// Read live on each access, because RenouvelerCode and CreerCodeAssistance replace the
        /// number during a test.
        /// </summary>
        public string Id { get { return C.MonNumero(); } }

        /// <summary>Accorde chaque demande ; rend le compte des demandes vues.</summary>
        public Func<int> ToujoursOui()
        {
            // Captured by the closure. The handler runs on relay threads, hence Interlocked to
            // increment and Volatile.Read to read from the test thread.
            int n = 0;
            // Only adds a handler, so call it before any viewer joins or earlier requests go
            // uncounted. Each request is answered yes with its Sp.
            R.NouvelleDemande += d => { Interlocked.Increment(ref n); R.Repondre(d.Sp, true); };
            return () => Volatile.Read(ref n);
        }

        /// <summary>
        /// Stops only the relay; viewers must be stopped by the test itself.
        /// </summary>
        public void Dispose() { R.Arreter(); }
    }

    static class Essai
    {
        /// <summary>Comme Visionneuse la crée (ID et mot de passe).</summary>
        public static LiaisonVisionneuse Visionneuse(string serveur, string id, string mdp)
        {
            // "Tech" is the technician name; tests check it later as Demande.Qui and as the chat
            // sender.
            var l = new LiaisonVisionneuse(serveur, id, mdp, "Tech");
            l.Demarrer();
            return l;
        }

        public static void Connectee(LiaisonVisionneuse l)
        {
            // Also stops waiting on "fini", so a refused link ends the wait early and the next
            // assertion reports the wrong state.
            Assert.True(Programme.Attendre(() => l.Etat == "connecte" || l.Etat == "fini"), "état : " + l.Etat);
            Assert.Equal("connecte", l.Etat);
        }

        /// <summary>Fin de la liaison : le message montré au technicien.</summary>
        public static string Refusee(LiaisonVisionneuse l)
        {
            string fin = null;
            // Subscribed before waiting on the state; the message may arrive slightly after the
            // state turns to "fini".
            l.Fin += m => fin = m;
            Assert.True(Programme.Attendre(() => l.Etat == "fini"), "état : " + l.Etat);
            // Waits at most one more second; with no message, the method returns "", so Contains
            // assertions fail with a readable value.
            Programme.Attendre(() => fin != null, 1000);
            return fin ?? "";
        }

        /// <summary>Appel /op avec la session du compte de la doublure (cookie).</summary>
        public static Dictionary<string, object> Op(PontBridge pont, string methode, string chemin, object corps)
        {
            // A new container on every call, so each Op logs in again and the session cookie set
            // by /op/login goes with the second request.
            var cookies = new CookieContainer();
            // The stub's operator account; the login response is ignored, and any error status
            // throws from GetResponse.
            Http(pont.Base + "/op/login", "POST", new Dictionary<string, object> { { "login", "operateur@exemple.test" }, { "passe", "doublure-bridge" } }, cookies);
            return Http(pont.Base + chemin, methode, corps, cookies);
        }

        public static Dictionary<string, object> Http(string url, string methode, object corps, CookieContainer cookies = null)
        {
            var q = (HttpWebRequest)WebRequest.Create(url);
            q.Method = methode;
            // Without a container from the caller, a fresh one is used, so no cookie is carried
            // between plain calls.
            q.CookieContainer = cookies ?? new CookieContainer();
            // Sent on every request, including the unauthenticated /enroll.
            q.Headers["X-Jalrodex"] = "1";
            if (corps != null)
            {
                // The body is JSON in UTF-8 and is written only when corps is not null, so GET
                // calls go out with no body.
                byte[] b = Encoding.UTF8.GetBytes(Json.Ecrire(corps));
                q.ContentType = "application/json";
                using (var f = q.GetRequestStream()) f.Write(b, 0, b.Length);
            }
            using (var r = q.GetResponse())
            using (var lecteur = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                return Json.Lire(lecteur.ReadToEnd());
        }

        /// <summary>
        /// An enrolment token from the operator session; PosteEnService and the re-attachment test
        /// use it.
        /// </summary>
        public static string Jeton(PontBridge pont) { return Json.Chaine(Op(pont, "GET", "/op/enrolement", null), "jeton"); }
        /// <summary>Le ticket « compte » d'une connexion rapide de l'opérateur au poste numero.</summary>
        public static string Ticket(PontBridge pont, string numero) { return Json.Chaine(Op(pont, "POST", "/op/connexion-rapide", new Dictionary<string, object> { { "numero", numero } }), "ticket"); }

        /// <summary>Un poste en service auprès de la doublure (POST /enroll), tel qu'Enroler l'enregistre.</summary>
        public static Config PosteEnService(PontBridge pont, string consentement = "toujours")
        {
            // Enrols as Enroler would, with a token from the operator; the reply carries the id
            // and secret that make up an enrolled Config.
            var r = Http(pont.Base + "/enroll", "POST", new Dictionary<string, object> { { "token", Jeton(pont) }, { "nom", "Poste d'essai" } });
            // Consent defaults to "toujours"; tests that check the fixed-password path pass "mdp".
            return new Config { Serveur = pont.Base, Id = Json.Chaine(r, "id"), Secret = Json.Chaine(r, "secret"), Nom = "Poste d'essai", Consentement = consentement };
        }

        public static string Fichier(int taille)
        {
            var b = new byte[taille];
            // Seeded with the size, so a given size always gives the same bytes.
            new Random(taille).NextBytes(b);
            // Always named "piece.bin"; FichiersDansLesDeuxSens expects that name in the receiving
            // folder.
            string f = Path.Combine(Programme.NouvelleMaison(), "piece.bin");
            File.WriteAllBytes(f, b);
            return f;
        }

        /// <summary>Une visionneuse brute : sa jonction, puis chaque message texte reçu.</summary>
        public static ClientWebSocket Brute(string serveur, Dictionary<string, object> join)
        {
            var ws = new ClientWebSocket();
            // Turns the http base into a ws URL on /ws/viewer. The join is sent as one text
            // message; the caller reads the replies with Message.
            ws.ConnectAsync(new Uri(serveur.Replace("http://", "ws://") + "/ws/viewer"), CancellationToken.None).Wait();
            Envoyer(ws, Encoding.UTF8.GetBytes(Json.Ecrire(join)), WebSocketMessageType.Text);
            return ws;
        }

        public static void Envoyer(ClientWebSocket ws, byte[] b, WebSocketMessageType type)
        {
            // Each call sends the whole array as one final frame and blocks until it is sent.
            ws.SendAsync(new ArraySegment<byte>(b), type, true, CancellationToken.None).Wait();
        }

        public static byte[] Recevoir(ClientWebSocket ws)
        {
            // Returns what a single receive delivered into a 64 KiB buffer, trimmed to its Count;
            // after 20 s the test fails.
            var b = new byte[64 * 1024];
            var t = ws.ReceiveAsync(new ArraySegment<byte>(b), CancellationToken.None);
            Assert.True(t.Wait(20000));
            return b.Take(t.Result.Count).ToArray();
        }

        /// <summary>
        /// Decodes one received message as UTF-8 JSON.
        /// </summary>
        public static Dictionary<string, object> Message(ClientWebSocket ws) { return Json.Lire(Encoding.UTF8.GetString(Recevoir(ws))); }
    }

    [Collection("Relais")]
    public class RelaisTests
    {
        readonly PontBridge _pont;
        /// <summary>
        /// The bridge comes from the collection fixture, so every test here talks to the same stub.
        /// </summary>
        public RelaisTests(BridgeCommun b) { _pont = b.Pont; }

        [Fact]
        public void AccordSelonLeModeEtLaReprise()
        {
            // Invité : chaque connexion demande, le nom n'est pas vérifié.
            using (var invite = new PosteEssai(new Config { Serveur = _pont.Base }))
            {
                // Kept so the request's fields can be checked once the link is up.
                Demande vue = null;
                invite.R.NouvelleDemande += d => { vue = d; invite.R.Repondre(d.Sp, true); };
                var l = Essai.Visionneuse(_pont.Base, invite.Id, invite.R.MotDePasse);
                Essai.Connectee(l);
                Assert.Equal("Tech", vue.Qui);
                Assert.False(vue.Fiable);
                // One viewer, the one just accepted.
                Assert.Equal(1, invite.R.Spectateurs);
                Assert.Equal("Tech", invite.R.Operateurs.Single().Qui);
                l.Arreter();
            }
            // En service, « mdp » : seul le mot de passe temporaire demande ; le fixe et le compte non.
            using (var poste = new PosteEssai(Essai.PosteEnService(_pont, "mdp")))
            {
                var demandes = poste.ToujoursOui();
                // An empty string means the fixed password was accepted.
                Assert.Equal("", poste.R.DefinirMdpFixe("fixe-essai-1"));
                var fixe = Essai.Visionneuse(_pont.Base, poste.Id, "fixe-essai-1");
                Essai.Connectee(fixe);
                Assert.Equal(0, demandes());
                // The three-argument form joins with an account ticket rather than a password. The
                // operator then shows as Fiable, under their login rather than "Tech".
                var compte = new LiaisonVisionneuse(_pont.Base, "Tech", Essai.Ticket(_pont, poste.Id));
                compte.Demarrer();
                Essai.Connectee(compte);
                Assert.Equal(0, demandes());
                Assert.Contains(poste.R.Operateurs, o => o.Fiable && o.Qui == "operateur@exemple.test");
                // Trace in "mdp" mode: fixed password 0 requests, account 0, temporary password 1.
                var temp = Essai.Visionneuse(_pont.Base, poste.Id, poste.R.MdpTemp);
                Essai.Connectee(temp);
                Assert.Equal(1, demandes());
                // « toujours » : même le mot de passe fixe demande.
                poste.R.ChangerConsentement("toujours");
                // After switching to "toujours", the same fixed password now raises a request,
                // giving 2.
                var fixe2 = Essai.Visionneuse(_pont.Base, poste.Id, "fixe-essai-1");
                Essai.Connectee(fixe2);
                Assert.Equal(2, demandes());

                // Une reprise d'un canal autorisé revient sans demander.
                var ws = Essai.Brute(_pont.Base, new Dictionary<string, object> { { "t", "join" }, { "code", poste.Id }, { "mdp", poste.R.MdpTemp }, { "nom", "Brut" } });
                // The first reply carries the resumption ticket; this raw join with the temporary
                // password is request 3, which ToujoursOui grants.
                string reprise = Json.Chaine(Essai.Message(ws), "reprise");
                Assert.Equal("autorise", Json.Chaine(Essai.Message(ws), "t"));
                ws.Abort();
                // Four viewers remain (fixe, compte, temp, fixe2) once the aborted raw channel is
                // counted out; waiting for that ensures the next join is a true resumption.
                Assert.True(Programme.Attendre(() => poste.R.Spectateurs == 4));
                // A join carrying only the ticket, with no code or password.
                var ws2 = Essai.Brute(_pont.Base, new Dictionary<string, object> { { "t", "join" }, { "ticket", reprise } });
                Assert.Equal("ok", Json.Chaine(Essai.Message(ws2), "t"));
                Assert.Equal("autorise", Json.Chaine(Essai.Message(ws2), "t"));
                // Still 3: resuming the channel granted earlier raised no new request.
                Assert.Equal(3, demandes());
                ws2.Abort();
                foreach (var l in new[] { fixe, compte, temp, fixe2 }) l.Arreter();
            }
        }

        [Fact]
        public void ApresUnRedemarrageLaRepriseDUnCanalJamaisAutoriseEstDemandee()
        {
            // Set process-wide so the restart asked below is only logged as "redémarrage NON
            // lancé", which the test then waits for.
            Environment.SetEnvironmentVariable("TORDARA_SANS_SHUTDOWN", "1");
            var cfg = Essai.PosteEnService(_pont, "mdp");
            // Needed for the account viewer to ask for a restart; the relay allows restart only
            // for an enrolled post.
            cfg.Redemarrage = true;
            string reprise;
            using (var p = new PosteEssai(cfg))
            {
                // Personne pour répondre : refusée après son « ok », qui porte le ticket de reprise.
                var ws = Essai.Brute(_pont.Base, new Dictionary<string, object> { { "t", "join" }, { "code", p.Id }, { "mdp", p.R.MdpTemp }, { "nom", "Brut" } });
                reprise = Json.Chaine(Essai.Message(ws), "reprise");
                // Nothing is subscribed to NouvelleDemande on this relay, so the request is
                // refused right after the "ok" that carried the ticket.
                Assert.Equal("refus", Json.Chaine(Essai.Message(ws), "t"));
                var compte = new LiaisonVisionneuse(_pont.Base, "Tech", Essai.Ticket(_pont, p.Id));
                compte.Demarrer();
                Essai.Connectee(compte);
                // Asks the post to restart; the agent logs it and, with the variable above set,
                // does not go on.
                compte.Redemarrer();
                // Polls agent.log in Journal.Dossier for up to 30 s.
                Assert.True(Programme.Attendre(() => File.ReadAllText(Path.Combine(Journal.Dossier, "agent.log")).Contains("redémarrage NON lancé"), 30000));
                compte.Arreter();
            }
            // A second relay with the same config stands in for the agent after the restart.
            using (var p = new PosteEssai(cfg))
            {
                var demandes = p.ToujoursOui();
                var ws = Essai.Brute(_pont.Base, new Dictionary<string, object> { { "t", "join" }, { "ticket", reprise } });
                Assert.Equal("ok", Json.Chaine(Essai.Message(ws), "t"));
                Assert.Equal("autorise", Json.Chaine(Essai.Message(ws), "t"));
                // Unlike the resumption in the previous test, this channel was never granted, so
                // resuming it raises one request.
                Assert.Equal(1, demandes());
                ws.Abort();
            }
        }

        [Fact]
        public void DemandeSansReponseEtMauvaisMotDePasse()
        {
            // The one-second delay is set before Demarrer, so the timeout case below takes about a
            // second.
            using (var p = new PosteEssai(new Config { Serveur = _pont.Base }, r => r.DelaiDemandeS = 1))
            {
                // Personne pour répondre (--sans-ui) : refus immédiat.
                Assert.Contains("refusé", Essai.Refusee(Essai.Visionneuse(_pont.Base, p.Id, p.R.MotDePasse)));
                // The wrong password is turned down with "incorrect", before any consent request
                // is raised.
                Assert.Contains("incorrect", Essai.Refusee(Essai.Visionneuse(_pont.Base, p.Id, "faux-mdp")));
                var annulees = new List<string>();
                var demandes = new List<string>();
                // Both handlers lock their lists, since they run on relay threads while the test
                // thread reads them.
                p.R.NouvelleDemande += d => { lock (demandes) demandes.Add(d.Sp); };
                p.R.DemandeAnnulee += sp => { lock (annulees) annulees.Add(sp); };
                // Sans réponse dans le délai : « delai », et la fenêtre de la demande se ferme.
                Assert.Contains("Personne n'a répondu", Essai.Refusee(Essai.Visionneuse(_pont.Base, p.Id, p.R.MotDePasse)));
                // Compared element by element: the request that timed out was withdrawn with the
                // same Sp.
                Assert.Equal(demandes, annulees);
                // La visionneuse part pendant l'attente : la demande tombe aussi.
                p.R.DelaiDemandeS = 60;
                var l = Essai.Visionneuse(_pont.Base, p.Id, p.R.MotDePasse);
                // Exactly two requests so far: the timed-out one and this one.
                Assert.True(Programme.Attendre(() => demandes.Count == 2));
                l.Arreter();
                Assert.True(Programme.Attendre(() => annulees.Count == 2));
                // The withdrawal concerns the request of the viewer that left.
                Assert.Equal(demandes[1], annulees[1]);
                Assert.Equal(0, p.R.Spectateurs);
            }
        }

        /// <summary>La boîte d'accord de l'enregistrement (EnregistrementUi) : l'utilisateur du poste accepte.</summary>
        sealed class AccepteEnregistrement : IEnregistrementFenetre
        {
            public Relais R;
            /// <summary>
            /// Answers yes on a thread-pool thread, so DemanderAccord returns true (the box counts
            /// as shown) before the reply reaches the relay.
            /// </summary>
            public bool DemanderAccord(string sp) { ThreadPool.QueueUserWorkItem(_ => R.RepondreEnregistrement(sp, true)); return true; }
            public void Fermer(string sp) { }
        }

        /// <summary>Les messages texte de la visionneuse brute jusqu'au type t ; les trames d'écran passent.</summary>
        static Dictionary<string, object> Jusqua(ClientWebSocket ws, string t)
        {
            // Each receive must fill one 64 KiB buffer; after 20 s with no message the test fails
            // and names the awaited type.
            var b = new byte[64 * 1024];
            while (true)
            {
                var r = ws.ReceiveAsync(new ArraySegment<byte>(b), CancellationToken.None);
                Assert.True(r.Wait(20000), "pas de « " + t + " »");
                // Binary frames, such as screen frames, are skipped.
                if (r.Result.MessageType != WebSocketMessageType.Text) continue;
                var m = Json.Lire(Encoding.UTF8.GetString(b, 0, r.Result.Count));
                // Text messages of other types are skipped too; only the first one of type t is
                // returned.
                if (Json.Chaine(m, "t") == t) return m;
            }
        }

        [Fact]
        public void EnregistrementDemandeApresLAccordDuCanal()
        {
            var cfg = Essai.PosteEnService(_pont, "mdp");
            // Recording asked for on an enrolled post; consent is still requested on the post
            // after the channel is granted.
            cfg.Enregistrement = true;
            using (var p = new PosteEssai(cfg))
            {
                // Fetches a new account ticket on each call, so the two channels below do not
                // share one.
                Func<ClientWebSocket> compte = () => Essai.Brute(_pont.Base, new Dictionary<string, object> { { "t", "join" },
                    { "ticket", Essai.Ticket(_pont, p.Id) } });
                // Sans fenêtre pour demander : refusé, et journalisé.
                var ws = compte();
                Jusqua(ws, "autorise");
                // With no window plugged in, the recording request is answered with ok false right
                // after "autorise".
                Assert.False(Json.Booleen(Jusqua(ws, "enr"), "ok"));
                Assert.Contains("enregistrement refusé (accord non affichable)", File.ReadAllText(Path.Combine(Journal.Dossier, "agent.log")));
                ws.Abort();

                p.R.BrancherEnregistrement(new AccepteEnregistrement { R = p.R });
                var ws2 = compte();
                Jusqua(ws2, "autorise");
                Assert.True(Json.Booleen(Jusqua(ws2, "enr"), "ok"));
                // A granted request leaves recording marked as active on the relay.
                Assert.True(p.R.EnregistrementActif);
                ws2.Abort();
            }
        }

        [Fact]
        public void LePosteMetFinALaSession()
        {
            using (var p = new PosteEssai(new Config { Serveur = _pont.Base }))
            {
                p.ToujoursOui();
                var l = Essai.Visionneuse(_pont.Base, p.Id, p.R.MotDePasse);
                Essai.Connectee(l);
                string fin = null;
                // Subscribed once connected; the end is raised by the post, not by the viewer.
                l.Fin += m => fin = m;
                // Ends the session from the post side; the viewer reaches "fini" and the relay
                // keeps no viewer.
                p.R.TerminerSession();
                Assert.True(Programme.Attendre(() => fin != null && l.Etat == "fini"));
                Assert.Equal("L'utilisateur du poste a mis fin à la prise en main.", fin);
                Assert.Equal(0, p.R.Spectateurs);
            }
        }

        [Fact]
        public void MotsDePasseEtCodes()
        {
            // The letters I, L and O (both cases) and the digits 0 and 1 are absent.
            const string alphabet = "ABCDEFGHJKMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789";
            using (var invite = new PosteEssai(new Config { Serveur = _pont.Base }))
            {
                string mdp = invite.R.MotDePasse, code = invite.R.Code;
                Assert.Equal(8, mdp.Length);
                Assert.All(mdp, c => Assert.Contains(c, alphabet));
                // A second relay draws another password, so it is not a fixed value.
                Assert.NotEqual(mdp, new Relais(new Config()).MotDePasse);
                // A guest post cannot set a fixed password; the refusal comes back as text.
                Assert.Equal("Mettez d'abord ce poste en service.", invite.R.DefinirMdpFixe("fixe-essai-1"));
                // « Créer un code » d'un invité : un code neuf du serveur, un mot de passe neuf.
                invite.R.RenouvelerCode();
                Assert.True(Programme.Attendre(() => invite.R.Code != code && invite.R.Code.Length == 9));
                Assert.NotEqual(mdp, invite.R.MotDePasse);
            }
            using (var poste = new PosteEssai(Essai.PosteEnService(_pont)))
            {
                // "court" has 5 characters, under the minimum of 8.
                Assert.Equal("Le mot de passe fixe comporte au moins 8 caractères.", poste.R.DefinirMdpFixe("court"));
                Assert.Equal("", poste.R.DefinirMdpFixe("fixe-essai-1"));
                // The config is written under Journal.Dossier; it holds a "pbkdf2$" hash and never
                // the password text.
                string enregistre = File.ReadAllText(Path.Combine(Journal.Dossier, "config.json"));
                Assert.Contains("pbkdf2$", enregistre);
                Assert.DoesNotContain("fixe-essai-1", enregistre);
                Assert.True(poste.R.MdpFixeDefini);
                poste.R.SupprimerMdpFixe();
                Assert.False(poste.R.MdpFixeDefini);

                // Le code d'assistance joint ce poste pendant 15 min ; le mot de passe temporaire
                // change à la fin de l'assistance.
                string numero = poste.Id, mdp = poste.R.MdpTemp;
                // Creating the code replaces the post's number (poste.Id changes). CodeRestantS
                // above 890 of 900 seconds shows the code was just created.
                poste.R.CreerCodeAssistance();
                Assert.True(Programme.Attendre(() => poste.R.CodeRestantS > 890 && poste.Id != numero));
                poste.ToujoursOui();
                // Joins through the new code with the temporary password read before the code was
                // created.
                var l = Essai.Visionneuse(_pont.Base, poste.Id, mdp);
                Essai.Connectee(l);
                // The temporary password stays as it is while the session lasts.
                Assert.Equal(mdp, poste.R.MdpTemp);
                l.Arreter();
                Assert.True(Programme.Attendre(() => poste.R.Spectateurs == 0));
                // Once the last viewer has left, a new temporary password is drawn.
                Assert.NotEqual(mdp, poste.R.MdpTemp);
            }
        }

        [Fact]
        public void ReglagesGardesDansLaConfigEtAnnonces()
        {
            var cfg = Essai.PosteEnService(_pont, "mdp");
            using (var poste = new PosteEssai(cfg))
            {
                poste.R.ChangerControle(false);
                poste.R.ChangerRedemarrage(true);
                poste.R.ChangerOutilsAdmin(true);
                poste.R.ChangerRdp(false);
                poste.R.ChangerEnregistrement(true);
                // "jamais" is rejected with ArgumentException, and the consent mode stays "mdp".
                Assert.Throws<ArgumentException>(() => poste.R.ChangerConsentement("jamais"));
                Assert.Equal("", poste.R.DefinirMdpFixe("fixe-essai-1"));
                var l = Essai.Visionneuse(_pont.Base, poste.Id, "fixe-essai-1");
                Essai.Connectee(l);
                // What the viewer is told after joining: no "rdp" after ChangerRdp(false), and no
                // rights with control turned off.
                Assert.Equal(new[] { "chat", "fichiers", "texte", "presse", "moniteurs", "redemarrer", "terminal", "processus", "services" }, l.Capacites);
                Assert.Empty(l.Droits);
                l.Arreter();
            }
            // A new Relais over Config.Charger reads back the saved file, which shows each setting
            // above was written.
            var relu = new Relais(Config.Charger());
            Assert.False(relu.ControleAutorise);
            Assert.True(relu.PeutRedemarrer && relu.OutilsAdminAutorises && relu.EnregistrementAutorise);
            Assert.Equal("mdp", relu.Consentement);
            Assert.True(relu.MdpFixeDefini);
            // Redémarrage, outils et enregistrement demandent un poste en service.
            var invite = new Relais(new Config { Redemarrage = true, OutilsAdmin = true, Enregistrement = true });
            Assert.False(invite.PeutRedemarrer || invite.OutilsAdminAutorises || invite.EnregistrementAutorise);
        }

        [Fact]
        public void DiscussionDansLesDeuxSens()
        {
            using (var p = new PosteEssai(new Config { Serveur = _pont.Base }))
            {
                p.ToujoursOui();
                var recus = new List<string>();
                // Runs on relay threads, hence the lock while the test polls the list.
                p.R.ChatRecu += (de, texte) => { lock (recus) recus.Add(de + ":" + texte); };
                var l = Essai.Visionneuse(_pont.Base, p.Id, p.R.MotDePasse);
                string duPoste = null;
                l.ChatRecu += (de, texte) => duPoste = de + ":" + texte;
                Essai.Connectee(l);
                l.Discuter("bonjour du technicien");
                Assert.True(Programme.Attendre(() => recus.Contains("Tech:bonjour du technicien")));
                p.R.EnvoyerChat("bonjour du poste");
                // On the technician side, messages from the post show the sender "poste".
                Assert.True(Programme.Attendre(() => duPoste == "poste:bonjour du poste"));
                l.Arreter();
            }
        }

        [Fact]
        public void FichiersDansLesDeuxSens()
        {
            string recus = Programme.NouvelleMaison();
            using (var p = new PosteEssai(new Config { Serveur = _pont.Base }))
            {
                p.ToujoursOui();
                // Comme Bandeau : l'offre reçue est acceptée dans le dossier TORDARA_RECUS.
                p.R.TransfertChange += t =>
                {
                    // Only incoming offers still awaiting an answer are accepted; CheminLibre
                    // picks the target path in recus from the offered name.
                    if (t.Sens == SensTransfert.Reception && t.Etat == EtatTransfert.Attente)
                        p.R.AccepterFichier(t.Contact, t.Id, Transferts.CheminLibre(recus, t.Nom));
                };
                var l = Essai.Visionneuse(_pont.Base, p.Id, p.R.MotDePasse);
                string chezLeTechnicien = Path.Combine(Programme.NouvelleMaison(), "recu.bin");
                // The technician accepts each offer into a fixed file.
                l.Fichiers.Offre += t => l.Fichiers.Accepter(t.Id, chezLeTechnicien);
                Essai.Connectee(l);

                string versPoste = Essai.Fichier(300 * 1024);
                Transfert envoi = l.Fichiers.Proposer(versPoste);
                // Waits on the sender's state, then on the full size on disk, and only then
                // compares the bytes.
                Assert.True(Programme.Attendre(() => envoi.Etat == EtatTransfert.Termine));
                Assert.True(Programme.Attendre(() => File.Exists(Path.Combine(recus, "piece.bin")) && new FileInfo(Path.Combine(recus, "piece.bin")).Length == 300 * 1024));
                Assert.Equal(File.ReadAllBytes(versPoste), File.ReadAllBytes(Path.Combine(recus, "piece.bin")));

                // 204807 bytes, not a multiple of 1024, so a final partial block is also checked.
                string versTechnicien = Essai.Fichier(200 * 1024 + 7);
                Transfert t2 = p.R.ProposerFichier(versTechnicien, null);
                Assert.True(Programme.Attendre(() => t2.Etat == EtatTransfert.Termine));
                Assert.True(Programme.Attendre(() => File.Exists(chezLeTechnicien) && new FileInfo(chezLeTechnicien).Length == 200 * 1024 + 7));
                Assert.Equal(File.ReadAllBytes(versTechnicien), File.ReadAllBytes(chezLeTechnicien));
                l.Arreter();
            }
        }

        [Fact]
        public void FichierRefuseOuAnnule()
        {
            string piece = Essai.Fichier(100 * 1024);
            using (var p = new PosteEssai(new Config { Serveur = _pont.Base }))
            {
                p.ToujoursOui();
                // Sans fenêtre pour la présenter, l'offre d'un technicien est refusée.
                var l = Essai.Visionneuse(_pont.Base, p.Id, p.R.MotDePasse);
                // The viewer refuses each offer from the post.
                l.Fichiers.Offre += t => l.Fichiers.Refuser(t.Id);
                Essai.Connectee(l);
                // This relay has no TransfertChange handler, so the technician's offer ends as
                // Refuse.
                Transfert sansFenetre = l.Fichiers.Proposer(piece);
                Assert.True(Programme.Attendre(() => sansFenetre.Etat == EtatTransfert.Refuse));
                // Le technicien refuse l'offre du poste.
                Transfert refuse = p.R.ProposerFichier(piece, null);
                Assert.True(Programme.Attendre(() => refuse.Etat == EtatTransfert.Refuse));
                l.Arreter();
            }
            using (var p = new PosteEssai(new Config { Serveur = _pont.Base }))
            {
                p.ToujoursOui();
                // Le poste annule une offre qu'il a reçue : chez lui « annulé », chez l'expéditeur arrêté.
                Transfert annule = null;
                p.R.TransfertChange += t =>
                {
                    // The post cancels the offer at once; the transfer is kept so its state can be
                    // checked.
                    if (t.Sens == SensTransfert.Reception && t.Etat == EtatTransfert.Attente) { annule = t; p.R.AnnulerFichier(t.Contact, t.Id); }
                };
                var l = Essai.Visionneuse(_pont.Base, p.Id, p.R.MotDePasse);
                Essai.Connectee(l);
                Transfert envoi = l.Fichiers.Proposer(piece);
                Assert.True(Programme.Attendre(() => annule != null && annule.Etat == EtatTransfert.Annule && envoi.Fini));
                // On the sender's side a cancelled transfer ends as Erreur, not Annule.
                Assert.Equal(EtatTransfert.Erreur, envoi.Etat);
                l.Arreter();
            }
        }

        [Fact]
        public void InventaireEnvoyeUneFoisTantQuIlNeChangePas()
        {
            var cfg = Essai.PosteEnService(_pont);
            // First sending after 200 ms, then a check every 500 ms, so about six checks fall
            // within the 3 s sleep below.
            using (new PosteEssai(cfg, r => { r.DelaiInventaire = TimeSpan.FromMilliseconds(200); r.PeriodeInventaire = TimeSpan.FromMilliseconds(500); }))
            {
                // /test/inventaires maps each post id to an object whose "nombre" counts the
                // inventories received.
                Func<double> nombre = () => Json.Nombre(Json.Lire(_pont.Appeler("GET", "/test/inventaires"))[cfg.Id] as Dictionary<string, object>, "nombre");
                Assert.True(Programme.Attendre(() => Json.Lire(_pont.Appeler("GET", "/test/inventaires")).ContainsKey(cfg.Id)));
                Thread.Sleep(3000);
                // Still 1 after those checks, because nothing changed.
                Assert.Equal(1, nombre());
            }
            // Ce que WMI et Windows Update ne lisent pas ici : le compte des mises à jour est inconnu.
            Assert.Contains("mises à jour en attente : inconnu", File.ReadAllText(Path.Combine(Journal.Dossier, "agent.log")));
        }

        [Fact]
        public void MarqueRecueEnCacheAppliqueeAuLancementSuivant()
        {
            string reglages = Path.Combine(Programme.NouvelleMaison(), "reglages.json");
            // Starts from the stub's own settings and only adds a "marque" object.
            var r = Json.Lire(File.ReadAllText(Path.Combine(Programme.Racine, "stubs", "Bridge", "reglages.json")));
            r["marque"] = new Dictionary<string, object> { { "id", "essai-relais" }, { "nom", "Atelier Essai" }, { "couleur", "#3366CC" }, { "empreinte", "0123abcd" } };
            File.WriteAllText(reglages, Json.Ecrire(r));
            try
            {
                // A second bridge serving these settings. The relay below talks to it, not to the
                // shared one.
                using (var pont = new PontBridge(reglages))
                {
                    // Asks for brand "essai-relais" before the relay starts, so the relay fetches
                    // it and caches Marque.FichierJson in Journal.Dossier.
                    Marque.Initialiser(new[] { "--marque", "essai-relais" }, "", false);
                    using (new PosteEssai(new Config { Serveur = pont.Base }))
                        Assert.True(Programme.Attendre(() => File.Exists(Path.Combine(Journal.Dossier, Marque.FichierJson))));
                    // Pas en direct : au lancement suivant.
                    Assert.Equal(Marque.NomParDefaut, Marque.Nom);
                    Marque.Initialiser(new[] { "--marque", "essai-relais" }, "", false);
                    Assert.Equal("Atelier Essai", Marque.Nom);
                }
            }
            finally
            {
                // Clears the cache and sets up again with no arguments, so later tests see the
                // default brand.
                Marque.EffacerCache(Journal.Dossier);
                Marque.Initialiser(new string[0], "", false);
            }
        }

        [Fact]
        public void TunnelRdpCopieLesOctets()
        {
            // Le port 3389 du poste : une écoute de la boucle locale.
            var rdp = new TcpListener(IPAddress.Loopback, 0);
            rdp.Start();
            TunnelRdp.PortRdp = ((IPEndPoint)rdp.LocalEndpoint).Port;
            // The stub licence is set to paid so the viewer gets the "rdp" right; the finally
            // block sets it back.
            _pont.Appeler("POST", "/test/licence", "{\"payant\":true}");
            try
            {
                using (var p = new PosteEssai(new Config { Serveur = _pont.Base }))
                {
                    p.ToujoursOui();
                    var l = Essai.Visionneuse(_pont.Base, p.Id, p.R.MotDePasse);
                    string jeton = null;
                    l.RdpRecu += j => jeton = j;
                    Essai.Connectee(l);
                    Assert.True(l.RdpPayant && l.ADroit("rdp"));
                    // The relay answers with a token through RdpRecu, then connects to the
                    // listener, which stands in for the post's RDP service.
                    l.DemanderRdp();
                    Assert.True(Programme.Attendre(() => jeton != null));
                    var accepte = rdp.AcceptTcpClientAsync();
                    Assert.True(accepte.Wait(20000));
                    // Le bout du technicien, tel que TunnelRdp.OuvrirViewer le relie à mstsc.
                    using (var tcp = accepte.Result)
                    using (var ws = new ClientWebSocket())
                    {
                        // Plays the technician's end of the tunnel on /ws/tunnel, with the token
                        // escaped into the query.
                        ws.ConnectAsync(new Uri(_pont.Base.Replace("http://", "ws://") + "/ws/tunnel?jeton=" + Uri.EscapeDataString(jeton)), CancellationToken.None).Wait();
                        Essai.Envoyer(ws, Encoding.ASCII.GetBytes("vers-le-poste"), WebSocketMessageType.Binary);
                        var b = new byte[64];
                        // Binary data sent on the WebSocket comes out of the TCP connection on the
                        // post.
                        int n = tcp.GetStream().Read(b, 0, b.Length);
                        Assert.Equal("vers-le-poste", Encoding.ASCII.GetString(b, 0, n));
                        // 10 is the length of "vers-mstsc"; the bytes must come back as one
                        // WebSocket message.
                        tcp.GetStream().Write(Encoding.ASCII.GetBytes("vers-mstsc"), 0, 10);
                        Assert.Equal("vers-mstsc", Encoding.ASCII.GetString(Essai.Recevoir(ws)));
                    }
                    l.Arreter();
                }
            }
            finally
            {
                _pont.Appeler("POST", "/test/licence", "{\"payant\":false}");
                // Restores the shared port and licence so other tests see the defaults.
                TunnelRdp.PortRdp = 3389;
                rdp.Stop();
            }
        }

        [Fact]
        public void RattachementParLaVisionneuse()
        {
            using (var p = new PosteEssai(new Config { Serveur = _pont.Base }))
            {
                p.ToujoursOui();
                bool quitte = false;
                // Raised by the Controleur when this copy should close.
                p.C.Quitter += () => quitte = true;
                var l = Essai.Visionneuse(_pont.Base, p.Id, p.R.MotDePasse);
                var reponses = new List<string>();
                // The bool is turned into "True" or "False", followed by the reason.
                l.RattacheRecu += (ok, raison) => { lock (reponses) reponses.Add(ok + ":" + raison); };
                Essai.Connectee(l);
                l.DemanderRattachement("jeton-inconnu", false);
                Assert.True(Programme.Attendre(() => reponses.Count == 1));
                // An unknown token is turned down with the reason "licence".
                Assert.Equal("False:licence", reponses[0]);
                l.DemanderRattachement(Essai.Jeton(_pont), false);
                Assert.True(Programme.Attendre(() => reponses.Count == 2));
                // A valid enrolment token succeeds with an empty reason and saves the post as
                // enrolled.
                Assert.Equal("True:", reponses[1]);
                Assert.True(Config.Charger().Enrole);
                // La copie installée, lancée par Enroler, prend le relais : celle-ci se ferme.
                Assert.True(Programme.Attendre(() => quitte, 5000));
                l.Arreter();
            }
        }
    }
}
