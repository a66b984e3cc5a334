/*
 * Checks Transferts, the handling of offered files, through a fake channel that records the type
 * of each text message sent. Offers wait for an answer and can be cancelled. Accepting onto an
 * existing file fails without touching it, and ToutAbandonner fails what is still pending. With no
 * one to answer, an offer is refused at once.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace TordaRa.Tests
{
    public class TransfertTests
    {
        /// <summary>
        /// Records only the "t" field of each message. Frames complete at once and are not
        /// recorded.
        /// </summary>
        sealed class Canal : ICanalFichiers
        {
            public readonly List<string> Envois = new List<string>();
            public void Texte(Dictionary<string, object> m) { Envois.Add(Json.Chaine(m, "t")); }
            public Task Trame(byte[] trame) { return Task.FromResult(0); }
        }

        static Dictionary<string, object> Offre(int id)
        {
            return new Dictionary<string, object> { { "t", "f_offre" }, { "id", id }, { "nom", "a.txt" }, { "taille", 10 } };
        }

        [Fact]
        public void UneOffreEnAttenteNestPasFinieEtSAnnule()
        {
            Programme.DossierIsole();
            var canal = new Canal();
            var t = new Transferts(canal, false);
            // With this Offre subscriber and the flag false, offers stay in Attente. The other
            // test, with no subscriber and the flag true, sees its offer refused with f_non.
            t.Offre += delegate { };
            t.TraiterTexte(Offre(1));
            t.TraiterTexte(Offre(3));
            Transfert recu = t.Liste().Find(x => x.Id == 1);
            Assert.Equal(EtatTransfert.Attente, recu.Etat);
            Assert.False(recu.Fini);

            t.Annuler(1);
            Assert.Equal(EtatTransfert.Annule, recu.Etat);
            Assert.Contains("f_stop", canal.Envois);

            // Un fichier qui existe déjà à l'emplacement choisi n'est ni remplacé ni effacé.
            string existant = Path.Combine(Programme.NouvelleMaison(), "a.txt");
            File.WriteAllText(existant, "déjà là");
            t.TraiterTexte(Offre(5));
            // Accepting onto an existing file puts the transfer in Erreur, and the file keeps its
            // content.
            t.Accepter(5, existant);
            Assert.Equal(EtatTransfert.Erreur, t.Liste().Find(x => x.Id == 5).Etat);
            Assert.Equal("déjà là", File.ReadAllText(existant));

            // Pending offer 3 turns to Erreur, while offer 1, already cancelled, keeps Annule.
            t.ToutAbandonner("Liaison interrompue.");
            Assert.Equal(EtatTransfert.Erreur, t.Liste().Find(x => x.Id == 3).Etat);
            Assert.Equal(EtatTransfert.Annule, recu.Etat);
        }

        [Fact]
        public void SansPersonnePourRepondreLOffreEstRefusee()
        {
            var canal = new Canal();
            var t = new Transferts(canal, true);
            t.TraiterTexte(Offre(2));
            Assert.Equal(EtatTransfert.Refuse, t.Liste()[0].Etat);
            Assert.Equal(new[] { "f_non" }, canal.Envois.ToArray());
        }
    }
}
