/*
 * Plain data holders for an AI answer, the AI model profiles, AI availability and a connection
 * step result; the only logic is the derived Masquer flag and a linear profile lookup.
 */
using System.Collections.Generic;
using System.ServiceProcess;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TordaRa {
    // Réponse d'une question posée à l'IA.
    internal sealed class ReponseIa {
        public bool Ok;
        public GenreIa Genre;
        public int IdConversation;
        public int Propositions;
        /// <summary>
        /// Computed on each read: true exactly when Genre is Indisponible, so it follows any later
        /// change to Genre.
        /// </summary>
        public bool Masquer { get { return Genre == GenreIa.Indisponible; } }
        public string Texte = "";
        public string Erreur = "";
        public List<string> Alertes = new List<string>();
        public string Modele = "";
        public bool Simulee;
        /// <summary>
        /// Both start at -1 until assigned, separately from the QuotaConnu and QuotaIllimite flags.
        /// </summary>
        public long QuotaLimite = -1, QuotaReste = -1;
        public bool QuotaConnu, QuotaIllimite;
    }

    internal sealed class ModeleIa {
        public bool Actif;
        public bool Installe;
        public string Profil = "";
        public string Libelle = "";
        public string Description = "";
    }

    internal sealed class ModelesIa {
        public bool Local;
        public bool Joignable = true;
        public string Defaut = "";
        public string Choix = "";
        public List<ModeleIa> Profils = new List<ModeleIa>();
        /// <summary>
        /// Linear scan with ordinal, case-sensitive equality: returns the first match, so later
        /// duplicates are never returned, and null when nothing matches.
        /// </summary>
        public ModeleIa Trouver(string profil)
        { foreach (var m in Profils) if (m.Profil == profil) return m; return null; }
    }

    internal sealed class DisponibiliteIa {
        public bool Disponible;
        public string Espace = "";
    }

    internal sealed class ResultatConnexion {
        public EtapeConnexion Etape;
        public string Message = "";
        public string Challenge = "";
        public string EmailMasque = "";
        public string Email = "";
    }
}
