/*
 * Checks how AnalyseOutils turns the agent's tool messages into typed objects: process and service
 * lists, terminal state and tool results. It also checks which menu entries a station's
 * capabilities unlock, the wording of rights refusals, and how the service table is filtered and
 * sorted by column and direction.
 */
using System.Collections.Generic;
using Xunit;

namespace TordaRa.Tests
{
    public class AnalyseOutilsTests
    {
        [Fact]
        public void LitLesMessagesDesOutils()
        {
            // The trailing 7 in the list is not an object and must be skipped, leaving one
            // process. A mem value above the 32-bit range must come back intact as a long.
            var procs = AnalyseOutils.Processus(Json.Lire(
                "{\"t\":\"proc_liste\",\"liste\":[{\"pid\":4321,\"nom\":\"notepad.exe\",\"mem\":5368709120,\"cpu\":1250},7]}"));
            ProcDistant p = Assert.Single(procs);
            Assert.Equal(4321, p.Pid);
            Assert.Equal("notepad.exe", p.Nom);
            Assert.Equal(5368709120L, p.Mem);
            Assert.Equal(1250, p.Cpu);

            SvcDistant s = Assert.Single(AnalyseOutils.Services(Json.Lire(
                "{\"t\":\"svc_liste\",\"liste\":[{\"nom\":\"Spooler\",\"libelle\":\"Spouleur d'impression\",\"etat\":\"running\",\"demarrage\":\"automatic\"}]}")));
            Assert.Equal(new[] { "Spooler", "Spouleur d'impression", "running", "automatic" }, new[] { s.Nom, s.Libelle, s.Etat, s.Demarrage });
            // A message without "liste" gives an empty list, not an error.
            Assert.Empty(AnalyseOutils.Services(Json.Lire("{\"t\":\"svc_liste\"}")));

            MsgTermEtat t = AnalyseOutils.TermEtat(Json.Lire("{\"t\":\"term_etat\",\"etat\":\"ferme\",\"code\":3,\"message\":\"\"}"));
            Assert.Equal("ferme", t.Etat);
            Assert.Equal(3, t.Code);

            MsgOutilResultat r = AnalyseOutils.OutilResultat(Json.Lire("{\"t\":\"outil_resultat\",\"outil\":\"proc_tue\",\"ok\":true,\"message\":\"Arrêté.\"}"));
            Assert.True(r.Ok);
            Assert.Equal("proc_tue", r.Outil);
            Assert.Equal("Arrêté.", r.Message);

            // Liste gives an empty list when the key is missing or holds a string instead of an
            // array.
            Assert.Equal(new List<string> { "rdp" }, AnalyseOutils.Liste(Json.Lire("{\"droits\":[\"rdp\"]}"), "droits"));
            Assert.Empty(AnalyseOutils.Liste(Json.Lire("{\"t\":\"ok\"}"), "droits"));
            Assert.Empty(AnalyseOutils.Liste(Json.Lire("{\"droits\":\"rdp\"}"), "droits"));
        }

        [Fact]
        public void EntreesSelonLesCapacitesDuPoste()
        {
            // Entries come out in their own order (redemarrer, terminal, services), not the order
            // given. "chat" and "presse" add none.
            var e = AnalyseOutils.Entrees(new[] { "rdp" }, new[] { "chat", "services", "terminal", "presse", "redemarrer" });
            Assert.Equal(new[] { "redemarrer", "terminal", "services" }, e.ConvertAll(x => x.Id).ToArray());
            Assert.All(e, x => Assert.NotEqual("", x.Libelle));
            // With only "chat" and "fichiers", no entry is produced.
            Assert.Empty(AnalyseOutils.Entrees(new[] { "rdp" }, new[] { "chat", "fichiers" }));
        }

        [Fact]
        public void RefusDroitUnePhraseParDroit()
        {
            var phrases = new HashSet<string>();
            // Each of the four message and right pairs must give a distinct sentence, since
            // HashSet.Add returns false on a repeat.
            foreach (var td in new[] { new[] { "redemarrer", "redemarrage" }, new[] { "term_ouvre", "outils" },
                                       new[] { "cad", "controle" }, new[] { "rdp", "rdp" } })
                Assert.True(phrases.Add(AnalyseOutils.RefusDroit(td[0], td[1])));
            Assert.Contains("redémarrage", AnalyseOutils.RefusDroit("redemarrer", "redemarrage"));
            // An unknown right is named inside French quotation marks in the sentence.
            Assert.Contains("« inconnu »", AnalyseOutils.RefusDroit("x", "inconnu"));
        }

        [Fact]
        public void TrierServicesParColonneFiltreEtOrdre()
        {
            var liste = new List<SvcDistant>
            {
                new SvcDistant { Nom = "Spooler", Libelle = "Spouleur d'impression", Etat = "running", Demarrage = "automatic" },
                new SvcDistant { Nom = "wuauserv", Libelle = "", Etat = "stopped", Demarrage = "manual" },
                new SvcDistant { Nom = "Audiosrv", Libelle = "Audio Windows", Etat = "running", Demarrage = "automatic" },
            };
            System.Func<List<SvcDistant>, string> noms = l => string.Join(",", l.ConvertAll(x => x.Nom));
            // Libellé vide : trié sur le nom.
            Assert.Equal("Audiosrv,Spooler,wuauserv", noms(AnalyseOutils.TrierServices(liste, "libelle", false, "")));
            Assert.Equal("wuauserv,Spooler,Audiosrv", noms(AnalyseOutils.TrierServices(liste, "libelle", true, null)));
            // État en français (« Arrêté » avant « En cours ») ; ex aequo par libellé, même en ordre inverse.
            Assert.Equal("wuauserv,Audiosrv,Spooler", noms(AnalyseOutils.TrierServices(liste, "etat", false, "")));
            // In reverse state order the running services come first, yet Audiosrv still precedes
            // Spooler by label.
            Assert.Equal("Audiosrv,Spooler,wuauserv", noms(AnalyseOutils.TrierServices(liste, "etat", true, "")));
            // The filter " er " is trimmed before matching: "Spooler" and "wuauserv" contain "er",
            // while Audiosrv and its label do not.
            Assert.Equal("wuauserv,Spooler", noms(AnalyseOutils.TrierServices(liste, "demarrage", true, " er ")));
            // Filtre sur le nom ou le libellé, sans casse.
            Assert.Equal("Spooler", noms(AnalyseOutils.TrierServices(liste, "nom", false, "IMPRESSION")));
            Assert.Equal("En cours", AnalyseOutils.EtatService("running"));
            Assert.Equal("Désactivé", AnalyseOutils.DemarrageService("disabled"));
            // An unknown state code is returned as it is.
            Assert.Equal("inconnu", AnalyseOutils.EtatService("inconnu"));
        }
    }
}
