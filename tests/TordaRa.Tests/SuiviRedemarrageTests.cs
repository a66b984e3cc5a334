/*
 * Follows a remote restart with SuiviRedemarrage, from the request to the poste's return, through
 * restart messages parsed by AnalyseOutils.Redemarrage and through link states. Each event carries
 * a time in milliseconds, and Texte measures countdowns and waits against it.
 */
using Xunit;

namespace TordaRa.Tests
{
    public class SuiviRedemarrageTests
    {
        /// <summary>
        /// Parses the JSON text and converts it into the restart message that
        /// SuiviRedemarrage.Message expects.
        /// </summary>
        static MsgRedemarrage Msg(string texte) { return AnalyseOutils.Redemarrage(Json.Lire(texte)); }

        [Fact]
        public void SuitUnRedemarrageJusquAuRetourDuPoste()
        {
            var s = new SuiviRedemarrage();
            Assert.False(s.Actif);
            s.Envoye();
            Assert.Equal(PhaseRedemarrage.Demande, s.Phase);
            s.Message(Msg("{\"t\":\"redemarrage\",\"etat\":\"demande\",\"secondes\":0,\"message\":\"En attente de l'accord.\"}"), 500);
            Assert.Equal("Redémarrage demandé. En attente de l'accord.", s.Texte(500));
            s.Message(Msg("{\"etat\":\"accepte\",\"message\":\"L'utilisateur du poste a accepté.\"}"), 900);
            Assert.Equal(PhaseRedemarrage.Accepte, s.Phase);
            s.Message(Msg("{\"etat\":\"en_cours\",\"secondes\":15,\"message\":\"Redémarrage dans 15 s.\"}"), 1000);
            Assert.Equal(PhaseRedemarrage.Compte, s.Phase);
            // The 15 s countdown arrives at 1000 ms. At 3000 ms, 2 s have passed and 13 s remain.
            // At 16000 ms the 15 s are spent, so the text switches to the restart in progress.
            Assert.Equal("Redémarrage du poste dans 13 s…", s.Texte(3000));
            Assert.Equal("Redémarrage du poste en cours…", s.Texte(16000));
            s.Liaison("reconnexion", 17000);
            Assert.Equal(PhaseRedemarrage.AttenteRetour, s.Phase);
            s.Liaison("hors_ligne", 19000);
            Assert.Equal(PhaseRedemarrage.AttenteRetour, s.Phase);
            // The wait counts from the first reconnexion at 17000 ms, not from hors_ligne at 19000
            // ms: 77000 − 17000 = 60 s.
            Assert.Contains("(1 min 00 s)", s.Texte(77000));
            Assert.False(s.Terminee);
            s.Liaison("connecte", 80000);
            Assert.Equal(PhaseRedemarrage.Revenu, s.Phase);
            Assert.True(s.Terminee && s.Actif);
            // Once the poste is back, the duration stops at its return: 80000 − 17000 = 63 s, even
            // when read at 81000 ms.
            Assert.Contains("(1 min 03 s)", s.Texte(81000));
        }

        [Fact]
        public void CoupureAvantLeCompteRefusEtFin()
        {
            var s = new SuiviRedemarrage();
            // Sans suivi, une coupure reste une coupure.
            s.Liaison("reconnexion", 0);
            // Without Envoye first, link events leave the phase at Aucune.
            Assert.Equal(PhaseRedemarrage.Aucune, s.Phase);
            // Coupure pendant l'attente d'accord : l'agent abandonne la demande.
            s.Envoye();
            // A link drop while waiting for consent ends the tracking as Impossible, which counts
            // as finished.
            s.Liaison("reconnexion", 10);
            Assert.Equal(PhaseRedemarrage.Impossible, s.Phase);
            Assert.True(s.Terminee);
            s.Envoye();
            s.Message(Msg("{\"etat\":\"refuse\",\"message\":\"L'utilisateur du poste a refusé le redémarrage.\"}"), 20);
            Assert.Equal(PhaseRedemarrage.Refuse, s.Phase);
            Assert.Equal("L'utilisateur du poste a refusé le redémarrage.", s.Texte(30));
            // La session finie pendant l'attente du retour : plus rien à suivre.
            s.Message(Msg("{\"etat\":\"en_cours\",\"secondes\":15}"), 40);
            s.Liaison("hors_ligne", 16000);
            // fini ends the tracking: nothing stays active and the text is empty.
            s.Liaison("fini", 17000);
            Assert.False(s.Actif);
            Assert.Equal("", s.Texte(17000));
        }
    }
}
