using System;
using System.Collections.Generic;

namespace TordaRa
{
    // ÉBAUCHE : à remplacer (issue 5).
    internal sealed class TrameZones
    {
        public int Largeur, Hauteur;
        public List<TuileZone> Tuiles = new List<TuileZone>();
        public static TrameZones Lire(byte[] trame) { throw new NotImplementedException(); }
        public static uint? NumeroDe(byte[] trame) { throw new NotImplementedException(); }
    }
}
