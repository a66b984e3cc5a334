/*
 * Starts a real agent through PosteEnLigne and watches, over its viewer link, what the X display
 * sends. That covers the screen list and a first full JPEG frame, tile frames after a window
 * appears, and a new full frame on request. It also covers clipboard text round trips and refusals
 * of mouse and keyboard input without the control right. Event handlers run on other threads, so
 * the lists they fill are locked both when adding and when counting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TordaRa.Tests
{
    /// <summary>
    /// Le partage d'écran de l'agent démarré par le programme (Relais, PartageEcran) vu par
    /// LiaisonVisionneuse à travers la doublure : l'écran de l'Xvfb, ses tuiles, le presse-papier.
    /// </summary>
    public class EcranPosteTests
    {
        /// <summary>
        /// Reads the count under the same lock the event handlers take when adding.
        /// </summary>
        static int Compte<T>(List<T> l) { lock (l) return l.Count; }

        /// <summary>
        /// Decodes a JPEG slice of a buffer, so its pixel size can be compared with the size
        /// announced for it.
        /// </summary>
        static Size TailleJpeg(byte[] d, int debut, int taille)
        {
            using (var image = Image.FromStream(new MemoryStream(d, debut, taille))) return image.Size;
        }

        /// <summary>Une fenêtre rouge sur l'écran de l'Xvfb, le temps d'un bloc using.</summary>
        sealed class Tache : IDisposable
        {
            Form _f;
            /// <summary>
            /// Shows a borderless red form at the given bounds on its own STA thread with its own
            /// message loop. It waits up to ten seconds for Shown, so the screen has changed before
            /// the test polls for tiles.
            /// </summary>
            public Tache(Rectangle r)
            {
                var pret = new ManualResetEvent(false);
                var fil = new Thread(() =>
                {
                    _f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = r, BackColor = Color.Red };
                    _f.Shown += delegate { pret.Set(); };
                    Application.Run(_f);
                });
                fil.SetApartmentState(ApartmentState.STA);
                fil.Start();
                Assert.True(pret.WaitOne(10000));
            }
            /// <summary>
            /// Close must run on the form's own thread, hence Invoke. Closing ends Application.Run
            /// and lets the thread finish.
            /// </summary>
            public void Dispose() { _f.Invoke((Action)_f.Close); }
        }

        [Fact]
        public void LaVisionneuseRecoitLEcranPuisSesTuilesEtUneImageARafraichir()
        {
            Size ecran = Screen.PrimaryScreen.Bounds.Size;
            using (var poste = new PosteEnLigne(true, false))
            {
                var l = poste.Liaison;
                List<EcranDistant> ecrans = null;
                var images = new List<byte[]>();
                var zones = new List<byte[]>();
                l.EcransRecus += (liste, actif) => ecrans = liste;
                // Accusées comme Visionneuse le fait, une fois la trame montrée.
                l.ImageRecue += (jpeg, n) => { lock (images) images.Add(jpeg); l.Accuser(n, false); };
                l.ZonesRecues += (trame, z, n) => { lock (zones) zones.Add(trame); l.Accuser(n, false); };
                // Handlers are attached before Joindre so the first screen list and frame are not
                // missed.
                poste.Joindre();

                // Exactly one full image is expected here; the second one must come only from the
                // refresh request below.
                Assert.True(Programme.Attendre(() => ecrans != null && Compte(images) == 1));
                Assert.Equal(ecran, new Size(ecrans[0].Largeur, ecrans[0].Hauteur));
                Assert.Equal(ecran, TailleJpeg(images[0], 0, images[0].Length));

                using (new Tache(new Rectangle(100, 100, 300, 200)))
                    Assert.True(Programme.Attendre(() => Compte(zones) > 0));
                // Each tile's offset and length in the frame must decode to a JPEG of the tile's
                // declared size. The 300 by 200 window must yield between 1 and 12 tiles.
                TrameZones z = TrameZones.Lire(zones[0]);
                Assert.Equal(ecran, new Size(z.Largeur, z.Hauteur));
                Assert.InRange(z.Tuiles.Count, 1, 12);
                foreach (TuileZone t in z.Tuiles) Assert.Equal(new Size(t.L, t.H), TailleJpeg(zones[0], t.Debut, t.Taille));

                l.DemanderRafraichir();
                Assert.True(Programme.Attendre(() => Compte(images) == 2));
                Assert.Equal(ecran, TailleJpeg(images[1], 0, images[1].Length));
            }
        }

        [Fact]
        public void LeTexteMisDansLePressePapierDuPosteRevient()
        {
            using (var poste = new PosteEnLigne(true, false))
            {
                string recu = null;
                poste.Liaison.PresseRecue += t => recu = t;
                poste.Joindre();
                // The random suffix keeps a leftover clipboard from an earlier run from passing
                // the test.
                string texte = "Commande n° " + Guid.NewGuid().ToString("N").Substring(0, 6);
                poste.Liaison.EnvoyerPresse(texte);
                poste.Liaison.DemanderPresse();
                Assert.True(Programme.Attendre(() => recu != null), Programme.JournalDe(poste.Maison));
                Assert.Equal(texte, recu);
                // Un autre programme du même affichage le colle aussi.
                Assert.Equal(texte, Programme.Executer("timeout", "10 xclip -o -selection clipboard", 20000));
            }
        }

        [Fact]
        public void SansLeControleLaSourisEtLeClavierSontRefuses()
        {
            // This link has no control right, so each input event must come back as one refusal
            // naming its message type and the right.
            using (var poste = new PosteEnLigne(false, false))
            {
                var refus = new List<string>();
                poste.Liaison.RefusDroitRecu += (type, droit) => { lock (refus) refus.Add(type + " " + droit); };
                poste.Joindre();
                poste.Liaison.Souris("mv", 0.5, 0.5, 0, 0, 0);
                poste.Liaison.Touche(0x41, true);
                Assert.True(Programme.Attendre(() => Compte(refus) == 2));
                // The order, m then k, follows the order the mouse move and key press were sent.
                Assert.Equal(new[] { "m controle", "k controle" }, refus);
            }
        }
    }
}
