using System;
using System.IO;
using System.Threading;

namespace TordaRa
{
    /// <summary>Un transfert de fichier en cours : fichier ouvert, acquittements à recevoir.</summary>
    sealed class Transfert
    {
        public int Id;
        public string Nom = "";
        public string Chemin = "";
        public long Taille;
        public long Fait;
        public SensTransfert Sens;
        public volatile EtatTransfert Etat;
        public string Erreur = "";
        public string Contact = "";
        public DateTime Debut = DateTime.UtcNow;

        /// <summary>
        /// Example: 512 of 2048 bytes gives 25. Min caps at 100 if Fait overshoots. A zero size
        /// reads 0 until Termine, then 100.
        /// </summary>
        public int Pourcent
            { get { return Taille > 0 ? (int)Math.Min(100, Fait * 100 / Taille) : (Etat == EtatTransfert.Termine ? 100 : 0); } }
        /// <summary>
        /// Failure, refusal and cancellation also count as finished; a waiting offer does not.
        /// </summary>
        public bool Fini
            { get { return Etat != EtatTransfert.EnCours && Etat != EtatTransfert.Attente; } }

        // État interne côté visionneuse (l'envoi vers le poste).
        internal FileStream Flux;
        /// <summary>En-têtes accordés par le poste : l'expédition ne dépasse jamais cette fenêtre.</summary>
        internal SemaphoreSlim Fenetre;
        internal CancellationTokenSource Arret;
        internal uint Attendu;
        internal int Acquittes;
        internal int Total;
        internal volatile bool EnvoiFini;
    }
}
