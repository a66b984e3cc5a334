/*
 * Runs a real agent through PosteEnLigne behind the stub server and drives it from a
 * LiaisonVisionneuse. Events are subscribed before Joindre, because replies arrive on other
 * threads. Each handler adds to a list under a lock, and the test polls with Programme.Attendre
 * until the expected count is reached. The tests cover the process list and kill, service errors
 * under Mono, an unattended restart followed by reconnection, and refusals when the workstation
 * settings forbid attachment or the tools.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace TordaRa.Tests
{
    /// <summary>
    /// Les outils d'administration de l'agent démarré par le programme (Relais, OutilsAgent,
    /// PosteLocal) et son rattachement, demandés par LiaisonVisionneuse à travers la doublure du serveur Bridge.
    /// </summary>
    public class OutilsPosteTests
    {
        /// <summary>
        /// Takes the same lock as the event handlers, so the count is read consistently with the
        /// thread that adds to the list.
        /// </summary>
        static int Compte<T>(List<T> l) { lock (l) return l.Count; }

        [Fact]
        public void LesProcessusDuPosteSeListentEtSArretentSaufLAgent()
        {
            // Control and tools are both allowed. The sleep process gives a process that is not
            // the agent's, to list and then kill.
            using (var poste = new PosteEnLigne(true, true))
            using (var sleep = Process.Start("sleep", "600"))
            {
                var l = poste.Liaison;
                List<ProcDistant> liste = null;
                var resultats = new List<MsgOutilResultat>();
                l.ProcessusRecus += x => liste = x;
                l.OutilResultatRecu += r => { lock (resultats) resultats.Add(r); };
                poste.Joindre();

                l.ProcDemande();
                Assert.True(Programme.Attendre(() => liste != null));
                // The agent's own process is listed, with memory above zero.
                Assert.Contains(liste, p => p.Pid == poste.Agent.Id && p.Mem > 0);
                Assert.Contains(liste, p => p.Pid == sleep.Id && p.Nom == "sleep");

                // Killing the agent's own pid is refused, with a message naming it as the agent.
                l.ProcTue(poste.Agent.Id);
                Assert.True(Programme.Attendre(() => Compte(resultats) == 1));
                Assert.Equal("proc_tue", resultats[0].Outil);
                Assert.False(resultats[0].Ok);
                Assert.StartsWith("Refusé : c'est l'agent", resultats[0].Message);

                l.ProcTue(sleep.Id);
                Assert.True(Programme.Attendre(() => Compte(resultats) == 2));
                Assert.True(resultats[1].Ok);
                // The success report must match the process actually ending within five seconds.
                Assert.True(sleep.WaitForExit(5000));
            }
        }

        [Fact]
        public void SansGestionnaireDeServicesLActionEtLaListeReviennentEnErreur()
        {
            using (var poste = new PosteEnLigne(true, true))
            {
                var l = poste.Liaison;
                var resultats = new List<MsgOutilResultat>();
                l.OutilResultatRecu += r => { lock (resultats) resultats.Add(r); };
                poste.Joindre();

                // Mono n'a pas de gestionnaire de services : ERROR_CALL_NOT_IMPLEMENTED.
                l.SvcAction("Spooler", "restart");
                Assert.True(Programme.Attendre(() => Compte(resultats) == 1));
                Assert.Equal("svc_action", resultats[0].Outil);
                Assert.False(resultats[0].Ok);
                Assert.Equal(ErreurService.Message(120), resultats[0].Message);

                // The service list fails too, reported under the svc_liste tool.
                l.SvcDemande();
                Assert.True(Programme.Attendre(() => Compte(resultats) == 2));
                Assert.Equal("svc_liste", resultats[1].Outil);
                Assert.False(resultats[1].Ok);
            }
        }

        [Fact]
        public void SansPersonneDevantLeRedemarrageVaAuBoutPuisLaSessionReprendAuRetour()
        {
            using (var poste = new PosteEnLigne(true, true))
            {
                var messages = new List<MsgRedemarrage>();
                // Suivi comme Visionneuse le fait, pour son bandeau.
                var suivi = new SuiviRedemarrage();
                // Elapsed milliseconds feed SuiviRedemarrage the way the viewer does for its
                // banner.
                var chrono = Stopwatch.StartNew();
                poste.Liaison.RedemarrageRecu += m => { lock (messages) { messages.Add(m); suivi.Message(m, chrono.ElapsedMilliseconds); } };
                poste.Liaison.EtatChange += (e, d) => { lock (messages) suivi.Liaison(e, chrono.ElapsedMilliseconds); };
                poste.Joindre();
                poste.Liaison.Redemarrer();
                Assert.True(Programme.Attendre(() => Compte(messages) == 1));
                Assert.Equal("en_cours", messages[0].Etat);
                // The first message is en_cours and carries the full countdown from
                // MachineRedemarrage.CompteAReboursS.
                Assert.Equal(MachineRedemarrage.CompteAReboursS, messages[0].Secondes);
                // With nobody at the session, the countdown runs out. Because of the environment
                // variable, the agent only logs that the restart was not launched, which is
                // awaited for up to 30 seconds.
                Assert.True(Programme.Attendre(() => Programme.JournalDe(poste.Maison).Contains(
                    "[essai] redémarrage NON lancé (TORDARA_SANS_SHUTDOWN) : Redémarrage demandé par operateur@exemple.test"), 30000));

                // Le poste revient : la même visionneuse reprend, sans demande à l'utilisateur du poste.
                poste.Relancer();
                // The failure message carries the link state, the phase and the agent log, for
                // diagnosis.
                Assert.True(Programme.Attendre(() => poste.Liaison.Etat == "connecte" && suivi.Phase == PhaseRedemarrage.Revenu, 60000),
                    poste.Liaison.Etat + " " + suivi.Phase + "\n" + Programme.JournalDe(poste.Maison));
            }
        }

        [Fact]
        public void UnPosteDejaEnServiceRefuseLeRattachement()
        {
            // Tools are turned off here; the attachment request is answered with refusal reason
            // autre.
            using (var poste = new PosteEnLigne(true, false))
            {
                var reponses = new List<string>();
                poste.Liaison.RattacheRecu += (ok, raison) => { lock (reponses) reponses.Add(ok + ":" + raison); };
                poste.Joindre();
                poste.Liaison.DemanderRattachement("jeton", true);
                Assert.True(Programme.Attendre(() => Compte(reponses) == 1));
                Assert.Equal("False:autre", reponses[0]);
            }
        }

        [Fact]
        public void SansLeReglageChaqueOutilEstRefuse()
        {
            // Restart and the admin tools are turned off in the config, so each order comes back
            // as a refusal naming the right it needs.
            using (var poste = new PosteEnLigne(true, false))
            {
                var l = poste.Liaison;
                var refus = new List<string>();
                l.RefusDroitRecu += (type, droit) => { lock (refus) refus.Add(type + " " + droit); };
                poste.Joindre();
                l.Redemarrer();
                l.TermOuvre();
                l.ProcDemande();
                l.ProcTue(1);
                l.SvcDemande();
                l.SvcAction("Spooler", "stop");
                Assert.True(Programme.Attendre(() => Compte(refus) == 6));
                // Refusals arrive in the order the six requests were sent.
                Assert.Equal(new[] { "redemarrer redemarrage", "term_ouvre outils", "proc_demande outils", "proc_tue outils", "svc_demande outils", "svc_action outils" }, refus);
            }
        }
    }
}
