using System;
using System.Collections.Generic;

namespace TordaRa
{
    // ÉBAUCHE : à remplacer (issue 5).
    internal static class Capteur
    {
        public static bool BureauAccessible() { throw new NotImplementedException(); }
    }

    // ÉBAUCHE : à remplacer (issue 5). Partage d'écran, saisie et presse-papier, par visionneuse.
    internal sealed class PartageEcran
    {
        public PartageEcran(Action<string, byte[]> envoyerTrame, Action<string, Dictionary<string, object>> envoyer) { throw new NotImplementedException(); }
        public void Ajouter(string sp) { throw new NotImplementedException(); }
        public void Retirer(string sp) { throw new NotImplementedException(); }
        public bool Traiter(string sp, Dictionary<string, object> m, bool controle) { throw new NotImplementedException(); }
        public void Arreter() { throw new NotImplementedException(); }
    }
}
