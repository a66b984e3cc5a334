/*
 * Checks that Config gives defaults when read from an isolated empty folder and survives a save
 * and reload. It also falls back to defaults when config.json is not valid JSON.
 */
using System.IO;
using Xunit;

namespace TordaRa.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void LaConfigurationEnregistreeEstRelue()
        {
            Programme.DossierIsole();
            var vide = Config.Charger();
            Assert.False(vide.Enrole);
            Assert.Equal("toujours", vide.Consentement);
            Assert.True(vide.MajAuto);

            var c = new Config { Serveur = "http://127.0.0.1:1/postes", Id = "p1", Nom = "Caisse 2", Consentement = "mdp", MajAuto = false };
            Assert.False(c.Enrole);
            // Enrole turns true only once Secret is set, even with Id and Serveur already filled.
            c.Secret = "s";
            Assert.True(c.Enrole);
            c.Enregistrer();
            var relue = Config.Charger();
            Assert.True(relue.Enrole);
            Assert.Equal("Caisse 2", relue.Nom);
            Assert.Equal("mdp", relue.Consentement);
            Assert.False(relue.MajAuto);

            File.WriteAllText(Path.Combine(Journal.Dossier, "config.json"), "{ pas du json");
            Assert.False(Config.Charger().Enrole);
        }
    }
}
