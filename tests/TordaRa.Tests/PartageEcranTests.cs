/*
 * Tests PartageEcran with callbacks that record binary frames and JSON messages under locks, since
 * frames are sent from another thread. Each test adds viewer a, drives it with Traiter, and always
 * calls Arreter in finally so the sharing stops even when an assertion fails. The tests cover the
 * limit of two unacknowledged frames, monitor switching, and clipboard and input handling without
 * user32.
 */
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace TordaRa.Tests
{
    public class PartageEcranTests
    {
        readonly List<byte[]> _trames = new List<byte[]>();
        readonly List<Dictionary<string, object>> _messages = new List<Dictionary<string, object>>();

        PartageEcran Partage()
        {
            return new PartageEcran((sp, t) => { lock (_trames) _trames.Add(t); }, (sp, m) => { lock (_messages) _messages.Add(m); });
        }

        /// <summary>
        /// Reads the frame count under the same lock the send callback uses.
        /// </summary>
        int Trames { get { lock (_trames) return _trames.Count; } }

        Dictionary<string, object> Dernier(string type)
        {
            lock (_messages) return _messages.FindLast(m => Json.Chaine(m, "t") == type);
        }

        static Dictionary<string, object> M(string json) { return Json.Lire(json); }

        [Fact]
        public void AuPlusDeuxTramesEnVolJusquAuxAccuses()
        {
            var p = Partage();
            try
            {
                p.Ajouter("a");
                // Adding a viewer sends a first image.
                Assert.True(Programme.Attendre(() => Trames == 1));
                // Écran immobile : seule une image demandée part, et pas au-delà de la fenêtre.
                p.Traiter("a", M("{\"t\":\"rafraichir\"}"), false);
                Assert.True(Programme.Attendre(() => Trames == 2));
                p.Traiter("a", M("{\"t\":\"rafraichir\"}"), false);
                // The wait gives a third frame time to appear; none does while two frames are
                // unacknowledged.
                Thread.Sleep(600);
                Assert.Equal(2, Trames);
                // Acknowledging frame 1 frees a slot, so the pending refresh goes out.
                p.Traiter("a", M("{\"t\":\"ack\",\"n\":1}"), false);
                Assert.True(Programme.Attendre(() => Trames == 3));
                // The header starts with the image type byte, then 0,0,0,3 for this third frame.
                lock (_trames) Assert.Equal(new byte[] { EncodeurZones.TypeImage, 0, 0, 0, 3 }, new List<byte>(_trames[2]).GetRange(0, 5));
            }
            finally { p.Arreter(); }
        }

        [Fact]
        public void ChangerDeMoniteurRenvoieLaListeEtUneImage()
        {
            var p = Partage();
            try
            {
                p.Ajouter("a");
                Assert.True(Programme.Attendre(() => Trames == 1));
                // The first frame is acknowledged first, so the monitor change has room to send
                // its image.
                p.Traiter("a", M("{\"t\":\"ack\",\"n\":1}"), false);
                p.Traiter("a", M("{\"t\":\"moniteur\",\"i\":0}"), false);
                Assert.True(Programme.Attendre(() => Trames == 2));
                // The monitor list is sent twice: once when the viewer joins and once after the
                // change.
                lock (_messages) Assert.Equal(2, _messages.FindAll(m => Json.Chaine(m, "t") == "moniteurs").Count);
                // Un moniteur qui n'existe pas laisse le choix tel quel.
                p.Traiter("a", M("{\"t\":\"moniteur\",\"i\":9}"), false);
                // The active monitor is still 0.
                Assert.Equal(0, Json.Nombre(Dernier("moniteurs"), "actif"));
            }
            finally { p.Arreter(); }
        }

        [Fact]
        public void PressePapierRienDeNouveauPuisSaisieSansUser32()
        {
            var p = Partage();
            try
            {
                p.Ajouter("a");
                p.Traiter("a", M("{\"t\":\"presse_demande\"}"), false);
                // Nothing new on the clipboard, so no presse message is sent.
                Assert.Null(Dernier("presse"));
                // Sous Mono, pas de user32 : la saisie est journalisée, l'agent continue.
                Assert.True(p.Traiter("a", M("{\"t\":\"k\",\"a\":\"d\",\"vk\":65}"), true));
                Assert.True(p.Traiter("a", M("{\"t\":\"m\",\"a\":\"d\",\"x\":0.5,\"y\":0.5,\"b\":0}"), true));
                Assert.Null(Dernier("refus_droit"));
            }
            finally { p.Arreter(); }
        }
    }
}
