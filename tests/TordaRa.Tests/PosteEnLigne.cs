using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TordaRa.Tests
{
    /// <summary>
    /// Un poste en service, l'agent démarré par le programme sous Mono (--sans-ui, TORDARA_SANS_SHUTDOWN),
    /// et la liaison d'une visionneuse telle que Visionneuse la crée depuis un ticket du compte
    /// opérateur, à travers la doublure du serveur Bridge. Les événements s'abonnent avant Joindre.
    /// </summary>
    public sealed class PosteEnLigne : IDisposable
    {
        public readonly PontBridge Bridge = new PontBridge();
        public readonly string Maison = Programme.NouvelleMaison();
        public Process Agent;
        readonly Dictionary<string, string> _env = new Dictionary<string, string>
            { { "TORDARA_RUN", "essai" + Guid.NewGuid().ToString("N").Substring(0, 8) }, { "TORDARA_SANS_SHUTDOWN", "1" } };
        internal readonly LiaisonVisionneuse Liaison;

        /// <summary>outils : redémarrage à distance et outils d'administration permis.</summary>
        public PosteEnLigne(bool controle, bool outils)
        {
            var s = SessionOperateurTests.Connecter(Bridge);
            var os = new Dictionary<string, object> { { "nom", "Debian" }, { "version", "12" }, { "architecture", "64 bits" } };
            var e = Json.Lire(Bridge.Appeler("POST", "/enroll", Json.Ecrire(new Dictionary<string, object>
                { { "token", s.Enrolement().Jeton }, { "nom", "Caisse 1" }, { "machine", "CAISSE-01" }, { "os", os }, { "version", Build.Version } })));
            string dossier = Programme.Dossier(Maison);
            Directory.CreateDirectory(dossier);
            File.WriteAllText(Path.Combine(dossier, "config.json"), Json.Ecrire(new Dictionary<string, object>
            {
                { "serveur", Bridge.Base }, { "id", Json.Chaine(e, "id") }, { "secret", Json.Chaine(e, "secret") },
                { "consentement", "mdp" }, { "majAuto", false }, { "controle", controle },
                { "redemarrage", outils }, { "outilsAdmin", outils },
            }));
            Agent = Programme.Lancer("--sans-ui", Maison, _env);
            string numero = Json.Chaine(e, "numero");
            Assert.True(Programme.Attendre(() => s.Postes().Exists(p => p.Numero == numero && p.EnLigne), 60000), Programme.JournalDe(Maison));
            // Un ticket « compte » sur un poste « mdp » : autorisé sans demande d'accord.
            Liaison = new LiaisonVisionneuse(Bridge.Base, "Technicien", s.ConnexionRapide(numero, "").Ticket);
        }

        public void Joindre()
        {
            Liaison.Demarrer();
            Assert.True(Programme.Attendre(() => Liaison.Etat == "connecte"), Programme.JournalDe(Maison));
        }

        /// <summary>L'agent s'arrête et repart avec le même HOME, comme au retour d'un redémarrage du poste.</summary>
        public void Relancer()
        {
            Agent.Kill();
            Agent.WaitForExit();
            Agent = Programme.Lancer("--sans-ui", Maison, _env);
        }

        public void Dispose()
        {
            Liaison.Arreter();
            try { if (!Agent.HasExited) Agent.Kill(); } catch (InvalidOperationException) { }
            Bridge.Dispose();
        }
    }
}
