/*
 * Declares shared building blocks with no logic of their own: build constants, state enums for
 * connection, restart and transfer, interfaces for effects such as consent prompts, message
 * sending, process and service control and terminals, and small result structs. Interface methods
 * that take an accord or consent return a bool, so callers can branch on the user's answer.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TordaRa
{
    internal static class Build
    {
        public const string Version = "0.10.58";
        public const string ServeurParDefaut = "https://bridge01.caisse.example/postes";
        public const string CleMajPublique = "RUNTMSAAAACVG6pctFGYT/xyKAVxgaGrPzybS8aQRr63FC74GK0Bhqv1uQUYZhAl96Ya68ljT1uleesFPZli03ayHLQQJW+Z";
    }

    /// <summary>
    /// The first member is zero, so an unassigned EtapeConnexion field reads as Erreur.
    /// </summary>
    internal enum EtapeConnexion { Erreur, DeuxFacteurs, Connecte }

    /// <summary>
    /// A default-initialised value is Repos, since it is the zero member.
    /// </summary>
    internal enum EtatRedemarrage { Repos, AttenteAccord, CompteARebours, Lance }

    internal enum EtatTransfert { Attente, EnCours, Termine, Refuse, Annule, Erreur }

    internal enum GenreIa { Aucun, Indisponible, Occupee, Session, Requete, Injoignable, Delai, Autre }

    /// <summary>
    /// Texte is synchronous while Trame returns a Task, so binary frames can be awaited.
    /// </summary>
    internal interface ICanalFichiers
    {
        void Texte(Dictionary<string, object> m);
        Task Trame(byte[] trame);
    }

    internal interface IEnregistrementEffets
    {
        bool DemanderAccord(string sp);
        void Fermer(string sp);
        void Envoyer(Dictionary<string, object> m);
        void Journal(string texte);
    }

    internal interface IEnregistrementFenetre
    {
        bool DemanderAccord(string sp);
        void Fermer(string sp);
    }

    internal interface IPoste
    {
        List<InfoProcessus> Processus();
        string NomProcessus(int pid);
        ResultatOutil TuerProcessus(int pid);
        List<InfoService> Services();
        ResultatOutil ActionService(string nom, string action);
        ITerminal OuvrirTerminal();
    }

    internal interface IRedemarrageEffets
    {
        bool SessionVisible();
        bool DemanderAccord(string qui, int delaiS);
        bool AfficherCompteARebours(string qui, int secondes);
        void Fermer();
        void Redemarrer(string qui);
        void Annoncer(string sp, string etat, int secondes, string message);
    }

    /// <summary>
    /// Sortie passes two strings per event and Termine passes one int.
    /// </summary>
    internal interface ITerminal
    {
        event Action<string, string> Sortie;
        event Action<int> Termine;
        void Demarrer();
        void Ecrire(string texte);
        void Tuer();
    }

    /// <summary>
    /// As a struct, a default InfoDossiers has Ok false and both lists null, so check Ok before
    /// reading them.
    /// </summary>
    internal struct InfoDossiers
    {
        public bool Ok;
        public List<string> Perso;
        public List<string> Support;
    }

    internal struct InfoEnrolement
    {
        public bool Ok;
        public string Jeton;
    }

    /// <summary>
    /// A default InfoInvitation has Ok false and Lien, Espace and Erreur all null.
    /// </summary>
    internal struct InfoInvitation
    {
        public bool Ok;
        public string Lien;
        public string Espace;
        public string Erreur;
    }

    /// <summary>
    /// Its zero member, and so its default value, is Aucune.
    /// </summary>
    internal enum PhaseRedemarrage
    {
        Aucune, Demande, Accepte, Refuse, Compte, AttenteRetour, Revenu, Impossible
    }

    internal enum SensTransfert { Envoi, Reception }
}
