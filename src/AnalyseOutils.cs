using System;
using System.Collections;
using System.Collections.Generic;

namespace TordaRa
{
    /// <summary>Une entrée du menu « Outils » de la visionneuse.</summary>
    internal sealed class EntreeOutil
    {
        public string Id = "";       // redemarrer, terminal, processus, services (Visionneuse.OuvrirOutil)
        public string Libelle = "";
    }

    /// <summary>Un service du poste distant, tel que svc_liste le donne.</summary>
    internal sealed class SvcDistant
    {
        public string Nom = "", Libelle = "";
        public string Etat = "";       // running, stopped, startpending… (ServiceControllerStatus en minuscules)
        public string Demarrage = "";  // automatic, manual, disabled, boot, system
    }

    /// <summary>Un processus du poste distant, tel que proc_liste le donne.</summary>
    internal sealed class ProcDistant
    {
        public int Pid;
        public string Nom = "";
        public long Mem;    // octets
        public int Cpu;     // centièmes de pourcent du processeur entier (1250 = 12,50 %)
    }

    /// <summary>Message « redemarrage » de l'agent.</summary>
    internal sealed class MsgRedemarrage
    {
        public string Etat = "";   // demande, accepte, refuse, en_cours, impossible
        public int Secondes;       // compte à rebours annoncé avec en_cours
        public string Message = "";
    }

    /// <summary>Message « term_etat » : état de l'invite de commandes distante.</summary>
    internal sealed class MsgTermEtat
    {
        public string Etat = "";   // ouvert, ferme, erreur
        public int Code;           // code de sortie, avec ferme
        public string Message = "";
    }

    /// <summary>Message « outil_resultat » : issue d'une demande faite à un outil.</summary>
    internal sealed class MsgOutilResultat
    {
        public string Outil = "";  // type de la demande à laquelle il répond (proc_tue, svc_action…)
        public bool Ok;
        public string Message = "";
    }

    /// <summary>Lecture des messages des outils d'administration et textes montrés au technicien.</summary>
    internal static class AnalyseOutils
    {
        /// <summary>Liste de chaînes sous la clé ; vide si la clé manque ou n'est pas une liste.</summary>
        public static List<string> Liste(Dictionary<string, object> m, string cle)
        {
            var liste = new List<string>();
            foreach (object o in Elements(m, cle))
                if (o != null) liste.Add(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture));
            return liste;
        }

        public static MsgRedemarrage Redemarrage(Dictionary<string, object> m)
        {
            return new MsgRedemarrage
            {
                Etat = Json.Chaine(m, "etat"),
                Secondes = (int)Json.Nombre(m, "secondes"),
                Message = Json.Chaine(m, "message"),
            };
        }

        public static MsgTermEtat TermEtat(Dictionary<string, object> m)
        {
            return new MsgTermEtat
            {
                Etat = Json.Chaine(m, "etat"),
                Code = (int)Json.Nombre(m, "code"),
                Message = Json.Chaine(m, "message"),
            };
        }

        public static List<ProcDistant> Processus(Dictionary<string, object> m)
        {
            var liste = new List<ProcDistant>();
            foreach (object o in Elements(m, "liste"))
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                liste.Add(new ProcDistant
                {
                    Pid = (int)Json.Nombre(d, "pid"),
                    Nom = Json.Chaine(d, "nom"),
                    Mem = (long)Json.Nombre(d, "mem"),
                    Cpu = (int)Json.Nombre(d, "cpu"),
                });
            }
            return liste;
        }

        public static List<SvcDistant> Services(Dictionary<string, object> m)
        {
            var liste = new List<SvcDistant>();
            foreach (object o in Elements(m, "liste"))
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                liste.Add(new SvcDistant
                {
                    Nom = Json.Chaine(d, "nom"),
                    Libelle = Json.Chaine(d, "libelle"),
                    Etat = Json.Chaine(d, "etat"),
                    Demarrage = Json.Chaine(d, "demarrage"),
                });
            }
            return liste;
        }

        public static MsgOutilResultat OutilResultat(Dictionary<string, object> m)
        {
            return new MsgOutilResultat
            {
                Outil = Json.Chaine(m, "outil"),
                Ok = Json.Booleen(m, "ok"),
                Message = Json.Chaine(m, "message"),
            };
        }

        /// <summary>Phrase montrée quand le poste refuse une demande faute d'un droit.</summary>
        public static string RefusDroit(string type, string droit)
        {
            switch (droit)
            {
                case "redemarrage":
                    return "Le redémarrage à distance n'est pas autorisé sur ce poste.";
                case "outils":
                    return "Les outils d'administration (invite de commandes, processus, services) ne sont pas autorisés sur ce poste.";
                case "controle":
                    return "Le contrôle n'est pas autorisé sur ce poste : vous pouvez seulement regarder l'écran.";
                case "rdp":
                    return "Accès bureau à distance refusé : il n'est pas autorisé pour ce poste ou pas compris dans votre offre.";
                default:
                    return "Action refusée par le poste (droit « " + droit + " » manquant).";
            }
        }

        /// <summary>Services qui contiennent le filtre (nom ou libellé, sans casse), triés sur la colonne :
        /// libelle, nom, etat, demarrage ; les ex aequo restent par libellé puis par nom.</summary>
        public static List<SvcDistant> TrierServices(List<SvcDistant> liste, string colonne, bool decroissant, string filtre)
        {
            string f = (filtre ?? "").Trim();
            var garde = new List<SvcDistant>();
            foreach (SvcDistant s in liste)
                if (f.Length == 0 || s.Nom.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0
                    || s.Libelle.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)
                    garde.Add(s);
            StringComparer cmp = StringComparer.CurrentCultureIgnoreCase;
            garde.Sort(delegate(SvcDistant a, SvcDistant b)
            {
                int r = cmp.Compare(Cle(a, colonne), Cle(b, colonne));
                if (decroissant) r = -r;
                if (r == 0) r = cmp.Compare(Affiche(a), Affiche(b));
                return r != 0 ? r : string.CompareOrdinal(a.Nom, b.Nom);
            });
            return garde;
        }

        /// <summary>Ce que la colonne affiche : libellé vide → nom, états et démarrages en français.</summary>
        private static string Cle(SvcDistant s, string colonne)
        {
            switch (colonne)
            {
                case "nom": return s.Nom;
                case "etat": return EtatService(s.Etat);
                case "demarrage": return DemarrageService(s.Demarrage);
                default: return Affiche(s);
            }
        }

        private static string Affiche(SvcDistant s) { return s.Libelle.Length > 0 ? s.Libelle : s.Nom; }

        public static string EtatService(string etat)
        {
            switch (etat)
            {
                case "running": return "En cours";
                case "stopped": return "Arrêté";
                case "startpending": return "Démarrage…";
                case "stoppending": return "Arrêt…";
                case "paused": return "En pause";
                case "continuepending": return "Reprise…";
                case "pausepending": return "Mise en pause…";
                default: return etat ?? "";
            }
        }

        public static string DemarrageService(string demarrage)
        {
            switch (demarrage)
            {
                case "automatic": return "Automatique";
                case "manual": return "Manuel";
                case "disabled": return "Désactivé";
                case "boot": return "Amorçage";
                case "system": return "Système";
                default: return demarrage ?? "";
            }
        }

        /// <summary>Entrées du menu « Outils » : une par capacité d'outil que le poste annonce.
        /// Les droits (« rdp ») ont leur propre bouton dans le bandeau.</summary>
        public static List<EntreeOutil> Entrees(string[] droits, string[] caps)
        {
            var entrees = new List<EntreeOutil>();
            string[,] outils =
            {
                { "redemarrer", "Redémarrer le poste…" },
                { "terminal", "Invite de commandes" },
                { "processus", "Processus" },
                { "services", "Services" },
            };
            for (int i = 0; i < outils.GetLength(0); i++)
                if (caps != null && Array.IndexOf(caps, outils[i, 0]) >= 0)
                    entrees.Add(new EntreeOutil { Id = outils[i, 0], Libelle = outils[i, 1] });
            return entrees;
        }

        private static IEnumerable Elements(Dictionary<string, object> m, string cle)
        {
            object v;
            if (m != null && m.TryGetValue(cle, out v) && v is IEnumerable && !(v is string)) return (IEnumerable)v;
            return new object[0];
        }
    }
}
