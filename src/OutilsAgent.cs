using System;
using System.Collections.Generic;

namespace TordaRa
{
    // ÉBAUCHE : à remplacer (issue 6).
    internal sealed class OutilsAgent
    {
        public OutilsAgent(ContexteOutils contexte) { throw new NotImplementedException(); }
        public bool Traiter(string sp, string qui, Dictionary<string, object> m) { throw new NotImplementedException(); }
        public void Tick() { throw new NotImplementedException(); }
        public void Quitte(string sp) { throw new NotImplementedException(); }
        public void Revoquer() { throw new NotImplementedException(); }
        public void BrancherRedemarrage(IRedemarrageEffets effets) { throw new NotImplementedException(); }
        public void AccordRedemarrage(bool oui) { throw new NotImplementedException(); }
        public void AnnulerRedemarrage() { throw new NotImplementedException(); }
        public void AnnoncerRedemarrage(string sp, string etat, int secondes, string message) { throw new NotImplementedException(); }
    }
}
