using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TordaRa.Tests
{
    /// <summary>
    /// Le rattachement d'un poste à la supervision, tel que la fenêtre principale le mène
    /// (ChoixRattachement, RattacherSupervisionUi), contre la doublure du serveur Bridge.
    /// </summary>
    public class RattachementTests
    {
        /// <summary>Un poste mis en service sur la machine nommée : la réponse de /enroll (id, numéro).</summary>
        static Dictionary<string, object> Enroler(PontBridge b, SessionOperateur s, string machine)
        {
            return Json.Lire(b.Appeler("POST", "/enroll", Json.Ecrire(new Dictionary<string, object>
                { { "token", s.Enrolement().Jeton }, { "nom", machine }, { "machine", machine } })));
        }

        [Fact]
        public void RattachementParClientSuitLeProfilSupport()
        {
            using (var b = new PontBridge())
                Assert.True(SessionOperateurTests.Connecter(b).RattachementParClient);
            var reglages = new Dictionary<string, object>(SessionOperateurTests.Reglages);
            reglages["support"] = false;
            string f = Path.Combine(Programme.NouvelleMaison(), "reglages.json");
            File.WriteAllText(f, Json.Ecrire(reglages));
            using (var b = new PontBridge(f))
                Assert.False(SessionOperateurTests.Connecter(b).RattachementParClient);
        }

        [Fact]
        public void IdentifiantPosteTrouveLePosteParSonNumeroOuSaMachine()
        {
            using (var b = new PontBridge())
            {
                var s = SessionOperateurTests.Connecter(b);
                var poste = Enroler(b, s, "PC-ESSAI");
                Assert.Equal(Json.Chaine(poste, "id"), s.IdentifiantPoste(Json.Chaine(poste, "numero")));
                Assert.Equal(Json.Chaine(poste, "id"), s.IdentifiantPoste("pc-essai"));
                Assert.Equal("", s.IdentifiantPoste("123456789"));
            }
        }

        [Fact]
        public void MachinesDisponiblesDonneLesMachinesPuisCelleDuPosteBridge()
        {
            using (var b = new PontBridge())
            {
                var s = SessionOperateurTests.Connecter(b);
                Enroler(b, s, "PC-ESSAI");
                var machines = s.MachinesDisponibles();
                Assert.Equal(new[] { "CAISSE-01", "BUREAU-02", "ACCUEIL" }, machines.Take(3));
                // ChoixRattachement lit « [uuid local]MACHINE » : au moins 34 signes avant le nom.
                Assert.Matches("^\\[[0-9a-f]{32}\\]PC-ESSAI$", machines[3]);
                Assert.Equal(4, machines.Count);
            }
        }

        [Fact]
        public void AjouterMachineAuGroupeLaRangeEtLaRetireDesDisponibles()
        {
            using (var b = new PontBridge())
            {
                var s = SessionOperateurTests.Connecter(b);
                // Mode machine : la machine choisie, dans le groupe au nom de ce poste.
                Assert.True(s.AjouterMachineAuGroupe("ACCUEIL", Environment.MachineName));
                Assert.DoesNotContain("ACCUEIL", s.MachinesDisponibles());
                // Mode client : le groupe du client.
                var client = s.ClientsSupport().First(c => c.Nom == "Cabinet Leroy");
                Assert.Equal("Clients/Cabinet Leroy", client.Groupe);
                Assert.True(s.AjouterMachineAuGroupe(client.Nom, client.Groupe));
                Assert.False(s.AjouterMachineAuGroupe("BUREAU-02", ""));
            }
        }

        [Fact]
        public void LierPosteSupportDonneSonNumeroALaMachineSupervisee()
        {
            using (var b = new PontBridge())
            {
                var s = SessionOperateurTests.Connecter(b);
                string numero = Json.Chaine(Enroler(b, s, Environment.MachineName), "numero");
                var m = s.PostesSupport().First(p => p.Nom == "CAISSE-01");
                Assert.True(s.LierPosteSupport(m.IdGs, m.Uuid, Environment.MachineName));
                // Ce que VerifierRattachement cherche ensuite pour cacher le bandeau.
                Assert.Equal(numero, s.PostesSupport().First(p => p.Uuid == m.Uuid).BridgeNumero);
                // Mode client (ni id_gs ni uuid) : rien n'est envoyé ; machine sans poste Bridge : refus.
                Assert.False(s.LierPosteSupport(0, "", Environment.MachineName));
                Assert.False(s.LierPosteSupport(m.IdGs, m.Uuid, "AUTRE-MACHINE"));
            }
        }
    }
}
