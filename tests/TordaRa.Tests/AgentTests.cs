/*
 * Runs the packaged agent in headless mode against the shared bridge stub and checks what it logs
 * and how the relay treats it. Each agent gets its own home folder. The test reads the agent's
 * nine-digit ID from that folder's log, then drives viewers or the stub's test routes. Agent
 * processes are killed in finally blocks, so a failing assertion leaves none running. The Relais
 * collection keeps these tests from running alongside other tests on the same stub.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace TordaRa.Tests
{
    /// <summary>L'agent tel que le README le démarre : ./tordara --sans-ui, sous Mono.</summary>
    [Collection("Relais")]
    public class AgentTests
    {
        readonly PontBridge _pont;
        /// <summary>
        /// The stub comes from the collection fixture and is shared, so any state a test changes on
        /// it, such as the advertised version, must be put back.
        /// </summary>
        public AgentTests(BridgeCommun b) { _pont = b.Pont; }

        static Process Agent(string maison, string run, string arguments)
        {
            return Programme.Lancer("--sans-ui " + arguments, maison, new Dictionary<string, string> { { "TORDARA_RUN", run } });
        }

        /// <summary>L'ID que le relais a reçu, lu dans le journal de l'agent.</summary>
        static string Id(string maison)
        {
            string id = null;
            // Polls the log until the pattern captures exactly nine digits. On timeout, the whole
            // log becomes the failure message.
            Assert.True(Programme.Attendre(() => (id = Regex.Match(Programme.JournalDe(maison), @"relais connecté : .* (\d{9})").Groups[1].Value).Length == 9), Programme.JournalDe(maison));
            return id;
        }

        [Fact]
        public void DeuxAgentsRecoiventChacunUnIdEtSontJoints()
        {
            // L'un en service (accès par mot de passe fixe, sans accord demandé), l'autre invité.
            string enService = Programme.NouvelleMaison(), invite = Programme.NouvelleMaison();
            Config cfg = Essai.PosteEnService(_pont, "mdp");
            Directory.CreateDirectory(Programme.Dossier(enService));
            // Writes the enrolled station's config before start: the identity from cfg, consent
            // mode "mdp" and the hashed fixed password. Only "fixe-essai-1" should then open this
            // agent, without asking anyone.
            File.WriteAllText(Path.Combine(Programme.Dossier(enService), "config.json"), Json.Ecrire(new Dictionary<string, object>
            {
                { "serveur", cfg.Serveur }, { "id", cfg.Id }, { "secret", cfg.Secret }, { "nom", cfg.Nom },
                { "consentement", "mdp" }, { "mdpFixe", Relais.Hacher("fixe-essai-1") }
            }));
            // Agent a takes its server from config.json. Agent b only gets --serveur and so starts
            // as the guest.
            Process a = Agent(enService, "essai-a", ""), b = Agent(invite, "essai-b", "--serveur " + _pont.Base);
            try
            {
                string idA = Id(enService), idB = Id(invite);
                Assert.NotEqual(idA, idB);
                var l = Essai.Visionneuse(_pont.Base, idA, "fixe-essai-1");
                Essai.Connectee(l);
                l.Arreter();
                // A wrong password must be refused with a message containing "incorrect" on both
                // agents, the one in service and the guest.
                Assert.Contains("incorrect", Essai.Refusee(Essai.Visionneuse(_pont.Base, idA, "faux-mdp")));
                Assert.Contains("incorrect", Essai.Refusee(Essai.Visionneuse(_pont.Base, idB, "faux-mdp")));
                Assert.Contains("prise en main autorisée : Tech", Programme.JournalDe(enService));
            }
            finally { a.Kill(); b.Kill(); }
        }

        [Fact]
        public void MiseAJourMalSigneeRefusee()
        {
            // Makes the stub advertise a newer agent version with a signature the agent must
            // reject.
            _pont.Appeler("POST", "/test/version", Json.Ecrire(new Dictionary<string, object>
            {
                { "produit", "agent" }, { "version", "99.0.0" }, { "sha256", new string('0', 64) },
                { "url", "/dl/TordaRa.exe" }, { "signature", "AAAA" }
            }));
            string maison = Programme.NouvelleMaison();
            Process p = Agent(maison, "essai-maj", "--serveur " + _pont.Base);
            try
            {
                Assert.True(Programme.Attendre(() => Programme.JournalDe(maison).Contains("mise à jour 99.0.0 refusée : signature invalide")), Programme.JournalDe(maison));
                // The refused update must not stop the agent.
                Assert.False(p.HasExited);
            }
            finally
            {
                p.Kill();
                // An empty version clears the advertised agent update for later tests in the
                // collection.
                _pont.Appeler("POST", "/test/version", "{\"produit\":\"agent\",\"version\":\"\"}");
            }
        }
    }
}
