/*
 * Builds a zone frame with EncodeurZones in which one 128-pixel tile of a 300 × 200 image has
 * changed. TrameZones must read back the frame number, the image size and that tile's position,
 * size and bytes. Truncated frames, frames of another type and frames too short for a number must
 * give null.
 */
using System;
using Xunit;

namespace TordaRa.Tests
{
    public class TrameZonesTests
    {
        // Une image 300 × 200 (3 × 2 tuiles de 128, celles du bord rognées) dont la dernière tuile change.
        static byte[] TrameUneTuile(out byte[] jpeg)
        {
            var enc = new EncodeurZones();
            var pixels = new int[300 * 200];
            byte[] tuile = { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };
            Func<int, int, int, int, byte[]> encoderTuile = (x, y, l, h) => tuile;
            // The first call yields a full image. The second call, after one pixel changes, yields
            // zones, so it compares against the state the first call left.
            Assert.Equal(EncodeurZones.TypeImage, enc.Produire(300, 200, 1, EncodeurZones.EmpreintesTuiles(pixels, 300, 200), 0, () => new byte[] { 0xFF, 0xD8 }, encoderTuile).Type);
            // Pixel (290, 150) lies in tile column 2 (x 256–299) and row 1 (y 128–199). That edge
            // tile is therefore 300 − 256 = 44 wide and 200 − 128 = 72 high, as read back below.
            pixels[150 * 300 + 290] = 0x123456;
            // The full-image callback returns null this time, and the result is still of zone
            // type.
            var sortie = enc.Produire(300, 200, 1, EncodeurZones.EmpreintesTuiles(pixels, 300, 200), 1000, () => null, encoderTuile);
            Assert.Equal(EncodeurZones.TypeZones, sortie.Type);
            jpeg = tuile;
            return EncodeurZones.Trame(sortie.Type, 258, sortie.Corps);
        }

        [Fact]
        public void LitLaTuileChangeeQueLEncodeurEcrit()
        {
            byte[] jpeg;
            byte[] trame = TrameUneTuile(out jpeg);
            Assert.Equal(258u, TrameZones.NumeroDe(trame));
            TrameZones z = TrameZones.Lire(trame);
            Assert.Equal(300, z.Largeur);
            Assert.Equal(200, z.Hauteur);
            TuileZone t = Assert.Single(z.Tuiles);
            Assert.Equal(new[] { 256, 128, 44, 72 }, new[] { t.X, t.Y, t.L, t.H });
            Assert.Equal(jpeg.Length, t.Taille);
            var lu = new byte[t.Taille];
            // Debut is an offset into the whole frame, so the tile's bytes are copied straight out
            // of it.
            Buffer.BlockCopy(trame, t.Debut, lu, 0, t.Taille);
            Assert.Equal(jpeg, lu);
        }

        [Fact]
        public void TrameMalFormeeDonneNull()
        {
            byte[] jpeg;
            byte[] trame = TrameUneTuile(out jpeg);
            // En-tête tronqué : le numéro se lit encore, pas les zones.
            byte[] entete = new byte[8];
            // The first 8 bytes hold the frame number, 258, but not the zone header.
            Buffer.BlockCopy(trame, 0, entete, 0, 8);
            Assert.Equal(258u, TrameZones.NumeroDe(entete));
            Assert.Null(TrameZones.Lire(entete));
            // Longueur de la tuile au-delà de la fin de la trame.
            byte[] coupee = new byte[trame.Length - 1];
            Buffer.BlockCopy(trame, 0, coupee, 0, coupee.Length);
            Assert.Null(TrameZones.Lire(coupee));
            // Autre type de trame, ou trop courte pour un numéro.
            byte[] image = EncodeurZones.Trame(EncodeurZones.TypeImage, 258, new byte[] { 0xFF, 0xD8 });
            // NumeroDe returns null for an image frame, so it reads numbers from zone frames only.
            Assert.Null(TrameZones.NumeroDe(image));
            Assert.Null(TrameZones.Lire(image));
            Assert.Null(TrameZones.NumeroDe(new byte[] { 3, 0, 0, 1 }));
        }
    }
}
