using System;
using System.Windows;

namespace TordaRa
{
    // ÉBAUCHE : à remplacer (issue 6).
    internal sealed class FenetreTerminal
    {
        public readonly Window Fen;
        public FenetreTerminal(LiaisonVisionneuse l, Window proprietaire, string nomPoste) { throw new NotImplementedException(); }
        public void Afficher() { throw new NotImplementedException(); }
    }

    internal sealed class FenetreProcessus
    {
        public readonly Window Fen;
        public FenetreProcessus(LiaisonVisionneuse l, Window proprietaire, string nomPoste) { throw new NotImplementedException(); }
        public void Ouvrir() { throw new NotImplementedException(); }
    }
}
