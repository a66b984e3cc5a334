using System;
using System.Collections.Generic;

namespace TordaRa
{
    // ÉBAUCHE : à remplacer (issue 6).
    internal sealed class EntreeOutil { public string Id = ""; public string Libelle = ""; }
    internal sealed class SvcDistant { public string Nom = "", Libelle = "", Etat = "", Demarrage = ""; }
    internal sealed class ProcDistant { public int Pid; public string Nom = ""; }
    internal sealed class MsgRedemarrage { public string Etat = ""; public int Secondes; public string Message = ""; }
    internal sealed class MsgTermEtat { public string Etat = ""; }
    internal sealed class MsgOutilResultat { public string Outil = ""; public bool Ok; public string Message = ""; }

    internal static class AnalyseOutils
    {
        public static List<string> Liste(Dictionary<string, object> m, string cle) { throw new NotImplementedException(); }
        public static MsgRedemarrage Redemarrage(Dictionary<string, object> m) { throw new NotImplementedException(); }
        public static MsgTermEtat TermEtat(Dictionary<string, object> m) { throw new NotImplementedException(); }
        public static List<ProcDistant> Processus(Dictionary<string, object> m) { throw new NotImplementedException(); }
        public static List<SvcDistant> Services(Dictionary<string, object> m) { throw new NotImplementedException(); }
        public static MsgOutilResultat OutilResultat(Dictionary<string, object> m) { throw new NotImplementedException(); }
        public static string RefusDroit(string type, string droit) { throw new NotImplementedException(); }
        public static List<SvcDistant> TrierServices(List<SvcDistant> liste, string colonne, bool decroissant, string filtre) { throw new NotImplementedException(); }
        public static string EtatService(string etat) { throw new NotImplementedException(); }
        public static string DemarrageService(string demarrage) { throw new NotImplementedException(); }
        public static List<EntreeOutil> Entrees(string[] droits, string[] caps) { throw new NotImplementedException(); }
    }

    internal sealed class SuiviRedemarrage
    {
        public bool Actif { get { throw new NotImplementedException(); } }
        public bool Terminee { get { throw new NotImplementedException(); } }
        public PhaseRedemarrage Phase { get { throw new NotImplementedException(); } }
        public void Envoye() { throw new NotImplementedException(); }
        public void Liaison(string etat, long maintenant) { throw new NotImplementedException(); }
        public void Message(MsgRedemarrage m, long maintenant) { throw new NotImplementedException(); }
        public void Reinitialiser() { throw new NotImplementedException(); }
        public string Texte(long maintenant) { throw new NotImplementedException(); }
    }
}
