using System.IO.Pipes;
using System.Security.Principal;
using System.Windows.Forms;

namespace TordaRa
{
    /// <summary>Un écran de la machine observée, tel que le bureau distant sait l'envoyer/le recevoir.</summary>
    internal sealed class EcranDistant
    {
        public int Indice;
        public int Largeur;
        public int Hauteur;
        public bool Principal;
        /// <summary>
        /// Defaults to empty, so it is never null when no name is set.
        /// </summary>
        public string Nom = "";
    }
}
