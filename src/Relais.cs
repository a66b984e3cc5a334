using System;
using System.Collections.Generic;

namespace TordaRa
{
    // ÉBAUCHE : à remplacer par la liaison réelle (issue 4).
    internal sealed class Demande
    {
        public string Sp = "";
        public string Qui = "";
        public bool Fiable;
    }

    internal sealed class Relais
    {
        public enum Etat { HorsLigne, Connexion, Connecte }

        public sealed class Operateur
        {
            public string Qui = "";
            public bool Fiable;
        }

        public event Action Changement;
        public event Action<Demande> NouvelleDemande;
        public event Action<string> DemandeAnnulee;
        public event Action<string, string> ChatRecu;
        public event Action<Transfert> TransfertChange;

        public Etat Connexion { get { throw new NotImplementedException(); } }
        public string Detail { get { throw new NotImplementedException(); } }
        public string Numero { get { throw new NotImplementedException(); } }
        public string Code { get { throw new NotImplementedException(); } }
        public string MdpTemp { get { throw new NotImplementedException(); } }
        public string MotDePasse { get { throw new NotImplementedException(); } }
        public int CodeRestantS { get { throw new NotImplementedException(); } }
        public bool MdpFixeDefini { get { throw new NotImplementedException(); } }
        public string Consentement { get { throw new NotImplementedException(); } }
        public bool ControleAutorise { get { throw new NotImplementedException(); } }
        public bool PeutRedemarrer { get { throw new NotImplementedException(); } }
        public bool OutilsAdminAutorises { get { throw new NotImplementedException(); } }
        public bool EnregistrementAutorise { get { throw new NotImplementedException(); } }
        public bool EnregistrementActif { get { throw new NotImplementedException(); } }
        public int Spectateurs { get { throw new NotImplementedException(); } }
        public List<Operateur> Operateurs { get { throw new NotImplementedException(); } }
        public int SessionSecondes { get { throw new NotImplementedException(); } }
        public OutilsAgent Outils { get { throw new NotImplementedException(); } }

        public void Arreter() { throw new NotImplementedException(); }
        public void RenouvelerMdp() { throw new NotImplementedException(); }
        public void RenouvelerCode() { throw new NotImplementedException(); }
        public void CreerCodeAssistance() { throw new NotImplementedException(); }
        public string DefinirMdpFixe(string mdp) { throw new NotImplementedException(); }
        public void SupprimerMdpFixe() { throw new NotImplementedException(); }
        public void Repondre(string sp, bool oui) { throw new NotImplementedException(); }
        public void TerminerSession() { throw new NotImplementedException(); }
        public void ChangerControle(bool autorise) { throw new NotImplementedException(); }
        public void ChangerConsentement(string valeur) { throw new NotImplementedException(); }
        public void ChangerRedemarrage(bool autorise) { throw new NotImplementedException(); }
        public void ChangerOutilsAdmin(bool autorise) { throw new NotImplementedException(); }
        public void ChangerRdp(bool autorise) { throw new NotImplementedException(); }
        public void ChangerEnregistrement(bool autorise) { throw new NotImplementedException(); }
        public void EnvoyerChat(string texte) { throw new NotImplementedException(); }
        public void BrancherEnregistrement(IEnregistrementFenetre fenetre) { throw new NotImplementedException(); }
        public void RepondreEnregistrement(string sp, bool ok) { throw new NotImplementedException(); }
        public Transfert ProposerFichier(string chemin, string sp) { throw new NotImplementedException(); }
        public void AccepterFichier(string sp, int id, string chemin) { throw new NotImplementedException(); }
        public void RefuserFichier(string sp, int id) { throw new NotImplementedException(); }
        public void AnnulerFichier(string sp, int id) { throw new NotImplementedException(); }
    }
}
