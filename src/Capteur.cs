using System;

namespace TordaRa
{
    // ÉBAUCHE : à remplacer (issue 5).
    internal static class Capteur
    {
        public static bool BureauAccessible() { throw new NotImplementedException(); }
    }
}
