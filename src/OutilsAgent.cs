using System;

namespace TordaRa
{
    // ÉBAUCHE : à remplacer (issue 6).
    internal sealed class OutilsAgent
    {
        public void BrancherRedemarrage(IRedemarrageEffets effets) { throw new NotImplementedException(); }
        public void AccordRedemarrage(bool oui) { throw new NotImplementedException(); }
        public void AnnulerRedemarrage() { throw new NotImplementedException(); }
        public void AnnoncerRedemarrage(string sp, string etat, int secondes, string message) { throw new NotImplementedException(); }
    }
}
