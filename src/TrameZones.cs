using System.Collections.Generic;

namespace TordaRa
{
    /// <summary>
    /// Lecture d'une trame zones (type 0x03) telle qu'EncodeurZones l'écrit : [type][u32 numéro]
    /// [u16 largeur][u16 hauteur][u16 nombre de tuiles] puis par tuile [u16 x][u16 y][u16 l][u16 h]
    /// [u32 longueur][JPEG], tout en gros-boutiste. Les JPEG restent dans la trame : Debut est leur
    /// position dans la trame entière.
    /// </summary>
    internal sealed class TrameZones
    {
        public int Largeur, Hauteur;
        public List<TuileZone> Tuiles = new List<TuileZone>();

        /// <summary>Les zones de la trame, ou null si elle est mal formée.</summary>
        public static TrameZones Lire(byte[] trame)
        {
            if (NumeroDe(trame) == null || trame.Length < EncodeurZones.EnTeteTrame + EncodeurZones.EnTeteZones) return null;
            int p = EncodeurZones.EnTeteTrame;
            var z = new TrameZones { Largeur = U16(trame, p), Hauteur = U16(trame, p + 2) };
            int nombre = U16(trame, p + 4);
            p += EncodeurZones.EnTeteZones;
            for (int i = 0; i < nombre; i++)
            {
                if (trame.Length - p < EncodeurZones.EnTeteTuile) return null;
                var t = new TuileZone { X = U16(trame, p), Y = U16(trame, p + 2), L = U16(trame, p + 4), H = U16(trame, p + 6) };
                uint taille = U32(trame, p + 8);
                p += EncodeurZones.EnTeteTuile;
                // Une tuile vide, hors de l'image ou plus longue que la trame : rien ne se peint.
                if (taille == 0 || taille > (uint)(trame.Length - p) || t.L == 0 || t.H == 0
                    || t.X + t.L > z.Largeur || t.Y + t.H > z.Hauteur) return null;
                t.Debut = p;
                t.Taille = (int)taille;
                p += t.Taille;
                z.Tuiles.Add(t);
            }
            return p == trame.Length ? z : null;
        }

        /// <summary>Numéro d'une trame zones, ou null si ce n'en est pas une (trop courte, autre type).</summary>
        public static uint? NumeroDe(byte[] trame)
        {
            if (trame == null || trame.Length < EncodeurZones.EnTeteTrame || trame[0] != EncodeurZones.TypeZones) return null;
            return U32(trame, 1);
        }

        private static int U16(byte[] b, int p) { return (b[p] << 8) | b[p + 1]; }

        private static uint U32(byte[] b, int p)
        {
            return ((uint)b[p] << 24) | ((uint)b[p + 1] << 16) | ((uint)b[p + 2] << 8) | b[p + 3];
        }
    }
}
