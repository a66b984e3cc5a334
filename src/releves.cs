/*
 * Plain data holders for uninstall entries, installed software, pending updates and snapshots.
 * Their string fields start as "" so they are not null unless assigned.
 */
using System.Collections.Generic;

namespace TordaRa
{
    internal sealed class EntreeDesinstallation
    {
        public bool SystemComponent;
        public string NomCle = "";
        public string Nom = "";
        public string Version = "";
        public string Editeur = "";
        public string ParentKeyName = "";
        public string ReleaseType = "";
    }

    internal sealed class Logiciel
    {
        public string Nom = "";
        public string Version = "";
        public string Editeur = "";
    }

    internal sealed class ResultatMaj
    {
        public int EnAttente;
        public string DerniereInstallee = "";
    }

    internal sealed class Instantane
    {
        public Dictionary<string, object> Message;
        public int NbLogiciels;
        /// <summary>
        /// Nullable, so a missing count can be told apart from zero.
        /// </summary>
        public int? EnAttente;
        public string Empreinte = "";
    }
}
