/*
 * Drives SessionOperateur, the operator account behind the main window, against PontBridge, an
 * in-process double of the Bridge server whose behaviour comes from stubs/Bridge/reglages.json.
 * Each test opens its own PontBridge in a using block and builds sessions over its base address.
 * Most tests start from Connecter, which asserts that a plain login succeeds. Tests that need
 * other server behaviour write a changed copy of the settings with ReglagesAvec and pass its path
 * to PontBridge. Several tests also call the double directly through Appeler, playing the agent's
 * /enroll call or the /test/licence switch, then check what the session sees.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TordaRa.Tests
{
    /// <summary>
    /// Le compte opérateur tel que la fenêtre principale le mène (SessionOperateur), contre la
    /// doublure du serveur Bridge.
    /// </summary>
    public class SessionOperateurTests
    {
        /// <summary>
        /// Loaded once and shared through internal access. Login, passe and espace are read from
        /// it, so the credentials and expected values follow the double's own settings file.
        /// </summary>
        internal static readonly Dictionary<string, object> Reglages =
            Json.Lire(File.ReadAllText(Path.Combine(Programme.Racine, "stubs", "Bridge", "reglages.json")));
        static string Login { get { return Json.Chaine(Reglages, "login"); } }
        static string Passe { get { return Json.Chaine(Reglages, "passe"); } }

        /// <summary>Les réglages de stubs/Bridge, changés par le test, dans un fichier à lui.</summary>
        static string ReglagesAvec(string cle, object valeur)
        {
            // Copying the shared settings keeps the change local to this test, and Reglages keeps
            // its values for every other test. The copy is shallow, so nested values are shared.
            var d = new Dictionary<string, object>(Reglages);
            d[cle] = valeur;
            // The file goes in the directory returned by Programme.NouvelleMaison rather than next
            // to the default settings. The returned path is what the PontBridge constructor
            // receives.
            string f = Path.Combine(Programme.NouvelleMaison(), "reglages.json");
            File.WriteAllText(f, Json.Ecrire(d));
            return f;
        }

        internal static SessionOperateur Connecter(PontBridge b)
        {
            var s = new SessionOperateur(() => b.Base);
            // Asserting the step here makes a refused login fail inside Connecter itself, instead
            // of on a later assertion in the calling test.
            Assert.Equal(EtapeConnexion.Connecte, s.Connexion(Login, Passe).Etape);
            return s;
        }

        /// <summary>Ce que l'agent envoie à /enroll avec un jeton ; la réponse porte id, secret et numéro.</summary>
        static Dictionary<string, object> Enroler(PontBridge b, string jeton)
        {
            // These strings come back unchanged in the parc listing:
            // EnrolementDonneUnJetonQuiMetUnPosteAuParc checks Nom, Hostname and Os against
            // "Caisse 1", "CAISSE-01" and "Windows 11 Professionnel".
            var os = new Dictionary<string, object> { { "nom", "Windows 11 Professionnel" }, { "version", "10.0.22631" }, { "architecture", "64 bits" } };
            return Json.Lire(b.Appeler("POST", "/enroll", Json.Ecrire(new Dictionary<string, object>
                { { "token", jeton }, { "nom", "Caisse 1" }, { "machine", "CAISSE-01" }, { "os", os }, { "version", "0.10.58" } })));
        }

        [Fact]
        public void ConnexionRefuseLeMauvaisMotDePassePuisOuvreLaSession()
        {
            using (var b = new PontBridge())
            {
                var s = new SessionOperateur(() => b.Base);
                // A wrong password leaves the session disconnected and returns the fixed message
                // shown to the operator. The same session object then retries successfully.
                var r = s.Connexion(Login, "mauvais");
                Assert.Equal(EtapeConnexion.Erreur, r.Etape);
                Assert.Equal("Identifiant ou mot de passe incorrect.", r.Message);
                Assert.False(s.Connecte);

                r = s.Connexion(Login, Passe);
                Assert.Equal(EtapeConnexion.Connecte, r.Etape);
                Assert.True(s.Connecte);
                Assert.Equal(Login, s.Email);
                // Terminer a lu /op/moi et /op/ia.
                Assert.True(s.ProfilBridge);
                // Espace is compared with the settings file, so the expected value follows
                // whatever reglages.json holds.
                Assert.True(s.IaDisponible);
                Assert.Equal(Json.Chaine(Reglages, "espace"), s.Espace);
            }
        }

        [Fact]
        public void DeuxFacteursDemandeLeCodeDesReglages()
        {
            // Setting code2fa makes the double ask for a second factor and accept only that code.
            using (var b = new PontBridge(ReglagesAvec("code2fa", "482913")))
            {
                var s = new SessionOperateur(() => b.Base);
                var r = s.Connexion(Login, Passe);
                // With two factors, the first call stops at DeuxFacteurs and returns a challenge
                // prefixed "bdf_". The session stays disconnected until DeuxFacteurs succeeds with
                // that challenge.
                Assert.Equal(EtapeConnexion.DeuxFacteurs, r.Etape);
                Assert.StartsWith("bdf_", r.Challenge);
                Assert.False(s.Connecte);

                var faux = s.DeuxFacteurs(r.Challenge, "000000");
                // One wrong code costs one attempt, and three are allowed, so the first failure
                // reports 2 remaining.
                Assert.Equal("Code incorrect (2 essais restants).", faux.Message);
                // An empty string is the result when the code is sent again, and the challenge is
                // still usable afterwards.
                Assert.Equal("", s.RenvoiCode(r.Challenge));
                // Spaces around the code are tolerated: " 482913 " is accepted as the configured
                // code.
                Assert.Equal(EtapeConnexion.Connecte, s.DeuxFacteurs(r.Challenge, " 482913 ").Etape);
                Assert.True(s.Connecte);

                // Le dernier code faux renvoie la fenêtre à l'identifiant : « Trop… ».
                var defi = new SessionOperateur(() => b.Base).Connexion(Login, Passe).Challenge;
                // The challenge comes from a second session, so its attempts count afresh. The
                // first two wrong codes leave 2 and then 1 attempt, and the third one ends with
                // the "Trop" refusal.
                s.DeuxFacteurs(defi, "000000");
                s.DeuxFacteurs(defi, "000000");
                Assert.StartsWith("Trop", s.DeuxFacteurs(defi, "000000").Message);
            }
        }

        [Fact]
        public void LaSessionMemoriseeReprendPuisEstRefuseeApresLaDeconnexion()
        {
            using (var b = new PontBridge())
            {
                var s = Connecter(b);
                // Au lancement suivant, la session est rejouée depuis session-op.bin.
                var reprise = new SessionOperateur(() => b.Base);
                // A fresh object reconnects with no credentials, so the login made by s outlives
                // its own object.
                reprise.Reprendre();
                Assert.True(reprise.Connecte);
                Assert.Equal(Login, reprise.Email);

                // Logging out s ends the session for reprise too, which ChargerMoi detects when it
                // asks the double. A later Reprendre on a new object no longer restores anything.
                s.Deconnexion();
                Assert.False(s.Connecte);
                reprise.ChargerMoi();
                Assert.False(reprise.Connecte);
                var apres = new SessionOperateur(() => b.Base);
                apres.Reprendre();
                Assert.False(apres.Connecte);
            }
        }

        [Fact]
        public void ChargerMoiLitUneLicenceNonPayeeQueSeulUnTestPeutChanger()
        {
            using (var b = new PontBridge())
            {
                var s = Connecter(b);
                // The double starts with an unpaid Bridge licence limited to 3 postes, none of
                // them used.
                var l = s.Licence;
                Assert.True(l.Presente);
                Assert.Equal("non_payee", l.Etat);
                Assert.Equal("Bridge", l.Pack);
                Assert.Equal(3, l.LimPostes);
                Assert.Equal(0, l.UsagePostes);
                Assert.True(s.SupportDisponible);

                // /test/licence belongs to the double only. ChargerMoi then re-reads the profile,
                // so Licence shows the paid state: active, with no limit on postes.
                b.Appeler("POST", "/test/licence", "{\"payant\":true}");
                s.ChargerMoi();
                Assert.Equal("active", s.Licence.Etat);
                Assert.True(s.Licence.PostesIllimite);
            }
        }

        [Fact]
        public void EnrolementDonneUnJetonQuiMetUnPosteAuParc()
        {
            using (var b = new PontBridge())
            {
                var s = Connecter(b);
                var info = s.Enrolement();
                Assert.True(info.Ok);
                // This plays the agent: the token from Enrolement is posted to /enroll. Posting
                // the same token again gets a response whose id reads as an empty string.
                var e = Enroler(b, info.Jeton);
                // Le jeton sert une fois.
                Assert.Equal("", Json.Chaine(Enroler(b, info.Jeton), "id"));

                var p = Assert.Single(s.Postes());
                Assert.Equal(Json.Chaine(e, "id"), p.Id);
                Assert.Equal("Caisse 1", p.Nom);
                // Numero is nine digits with no leading zero.
                Assert.Matches("^[1-9][0-9]{8}$", p.Numero);
                Assert.Equal("Windows 11 Professionnel", p.Os);
                Assert.Equal("CAISSE-01", p.Hostname);
                Assert.True(p.EstWindows);
                // A just-enrolled poste is neither online nor supervised. UsagePostes moves from 0
                // to 1 only once ChargerMoi has re-read the profile.
                Assert.False(p.EnLigne);
                Assert.False(p.Supervise);
                s.ChargerMoi();
                Assert.Equal(1, s.Licence.UsagePostes);
            }
        }

        [Fact]
        public void UnPosteDuParcSeModifieSeMetEnFavoriPuisSeRetire()
        {
            using (var b = new PontBridge())
            {
                var s = Connecter(b);
                string id = Json.Chaine(Enroler(b, s.Enrolement().Jeton), "id");
                // Both edits report success with true. The listing then shows the new name, the
                // notes and the favourite flag.
                Assert.True(s.ModifierPoste(id, "Accueil", "Imprimante au fond"));
                Assert.True(s.Favori(id, true));
                var p = Assert.Single(s.Postes());
                Assert.Equal("Accueil", p.Nom);
                Assert.Equal("Imprimante au fond", p.Notes);
                Assert.True(p.Favori);
                Assert.True(s.Favori(id, false));
                Assert.False(Assert.Single(s.Postes()).Favori);

                // RetirerPoste returns "" on success and a message otherwise, so removing the same
                // id twice gives "Ce poste n'est plus dans votre parc.".
                Assert.Equal("", s.RetirerPoste(id));
                Assert.Empty(s.Postes());
                Assert.Equal("Ce poste n'est plus dans votre parc.", s.RetirerPoste(id));
            }
        }

        [Fact]
        public void UnTicketSupportSurUnClientRevientParmiSesTaches()
        {
            using (var b = new PontBridge())
            {
                var s = Connecter(b);
                var client = s.ClientsSupport().First(c => c.Nom == "Cabinet Leroy");
                Assert.Equal("", s.CreerTicketSupport(client.IdGs, client.IdClient, "Sauvegarde en échec", "Depuis lundi.", "urgente"));
                // The ticket is matched back by ClientId, and its title and urgency come back as
                // sent. Single fails if this client has no ticket or several.
                var t = Assert.Single(s.TachesSupport(), x => x.ClientId == client.IdClient);
                Assert.Equal("Sauvegarde en échec", t.Titre);
                Assert.Equal("urgente", t.Urgence);
                // A title made only of spaces counts as empty and is rejected with a message
                // instead of "".
                Assert.Equal("Le titre du ticket est vide.", s.CreerTicketSupport(client.IdGs, client.IdClient, " ", "", "normale"));
            }
        }

        [Fact]
        public void ConnexionRapideDonneUnTicketPourUnPosteDuParc()
        {
            using (var b = new PontBridge())
            {
                var s = Connecter(b);
                var e = Enroler(b, s.Enrolement().Jeton);
                // The nine-digit numero from the enrolment response finds the poste. The result
                // has status 200, type "poste", the poste's id and a non-empty ticket.
                var r = s.ConnexionRapide(Json.Chaine(e, "numero"), "");
                Assert.Equal(200, r.Statut);
                Assert.Equal("poste", r.Type);
                Assert.Equal(Json.Chaine(e, "id"), r.Id);
                Assert.NotEqual("", r.Ticket);

                // "100000000" fits the numero format but no poste carries it. The result is 404,
                // an empty ticket and the message shown to the operator.
                var inconnu = s.ConnexionRapide("100000000", "");
                Assert.Equal(404, inconnu.Statut);
                Assert.Equal("", inconnu.Ticket);
                Assert.Equal("Aucun poste ne porte ce numéro.", inconnu.Erreur);
            }
        }

        [Fact]
        public void DossiersGardeLesChemisesPersoEtSupport()
        {
            using (var b = new PontBridge())
            {
                var s = Connecter(b);
                var d = s.Dossiers();
                Assert.True(d.Ok);
                Assert.Empty(d.Perso);
                Assert.Empty(d.Support);

                // The path is normalised before it is stored: "Boulangerie Durand//Caisse/" loses
                // its doubled slash and its trailing slash. true files the folder under Support,
                // and the returned lists already include it.
                Assert.Equal(new[] { "Boulangerie Durand/Caisse" }, s.CreerDossier("Boulangerie Durand//Caisse/", true).Support);
                // false files the folder under Perso, which the next listing keeps apart from
                // Support.
                s.CreerDossier("Fournisseurs", false);
                d = s.Dossiers();
                Assert.Equal(new[] { "Fournisseurs" }, d.Perso);
                Assert.Equal(new[] { "Boulangerie Durand/Caisse" }, d.Support);
            }
        }

        [Fact]
        public void QuestionIaCompteLeQuotaJusquAuRefus()
        {
            // With quotaIa set to 2, the third question in this test is the one refused.
            using (var b = new PontBridge(ReglagesAvec("quotaIa", 2)))
            {
                var s = Connecter(b);
                // Conversation id 0 starts a new conversation. The simulated answer repeats the
                // question and returns a positive id, which the follow-up reuses.
                var r = s.Question(Ia.Preparer("Comment vider le cache du navigateur ?", Ia.Contexte("Caisse 1", "Windows")), 0, "");
                Assert.True(r.Ok);
                Assert.Contains("Comment vider le cache du navigateur ?", r.Texte);
                Assert.True(r.Simulee);
                // After one of the two questions is used, the line reads "1 question restante sur
                // 2". After the second, it becomes "Plus aucune question sur 2".
                Assert.Equal("1 question restante sur 2", Ia.LigneQuota(r));
                Assert.True(r.IdConversation > 0);

                var suite = s.Question("Et sur un autre navigateur ?", r.IdConversation, "");
                Assert.Equal(r.IdConversation, suite.IdConversation);
                Assert.Equal("Plus aucune question sur 2", Ia.LigneQuota(suite));

                // The third question goes past the quota. Ok is false, with GenreIa.Autre and the
                // quota message, but IaDisponible stays true, so reaching the quota does not mark
                // the assistant unavailable.
                var refus = s.Question("Encore une ?", r.IdConversation, "");
                Assert.False(refus.Ok);
                Assert.Equal(GenreIa.Autre, refus.Genre);
                Assert.Equal("Quota de questions atteint.", refus.Erreur);
                Assert.True(s.IaDisponible);
            }
        }
    }
}
