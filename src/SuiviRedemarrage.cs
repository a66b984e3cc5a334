namespace TordaRa
{
    /// <summary>
    /// Suivi, pour le bandeau de la visionneuse, d'un redémarrage demandé au poste : demande, accord,
    /// compte à rebours, coupure de la liaison pendant le redémarrage, retour du poste. Le temps
    /// (UiOutils.Mono, en ms) est passé en argument.
    /// </summary>
    internal sealed class SuiviRedemarrage
    {
        private PhaseRedemarrage _phase = PhaseRedemarrage.Aucune;
        private string _message = "";   // dernier message de l'agent
        private long _echeance;         // fin du compte à rebours annoncé
        private long _coupeLe;          // liaison coupée après le compte à rebours
        private long _absence;          // durée de l'absence du poste, une fois revenu

        public PhaseRedemarrage Phase { get { return _phase; } }

        public bool Actif { get { return _phase != PhaseRedemarrage.Aucune; } }

        /// <summary>Issue connue : le bandeau reste encore un moment puis disparaît.</summary>
        public bool Terminee
        {
            get
            {
                return _phase == PhaseRedemarrage.Refuse || _phase == PhaseRedemarrage.Revenu
                    || _phase == PhaseRedemarrage.Impossible;
            }
        }

        /// <summary>La demande vient de partir vers le poste.</summary>
        public void Envoye()
        {
            _phase = PhaseRedemarrage.Demande;
            _message = "";
        }

        /// <summary>Message « redemarrage » de l'agent.</summary>
        public void Message(MsgRedemarrage m, long maintenant)
        {
            switch (m.Etat)
            {
                case "demande": _phase = PhaseRedemarrage.Demande; break;
                case "accepte": _phase = PhaseRedemarrage.Accepte; break;
                case "refuse": _phase = PhaseRedemarrage.Refuse; break;
                case "impossible": _phase = PhaseRedemarrage.Impossible; break;
                case "en_cours":
                    _phase = PhaseRedemarrage.Compte;
                    _echeance = maintenant + m.Secondes * 1000L;
                    break;
                default: return;
            }
            _message = m.Message;
        }

        /// <summary>Changement d'état de la liaison (LiaisonVisionneuse.EtatChange).</summary>
        public void Liaison(string etat, long maintenant)
        {
            if (etat == "fini") { Reinitialiser(); return; }
            bool coupee = etat == "connexion" || etat == "reconnexion" || etat == "hors_ligne";
            if (coupee && _phase == PhaseRedemarrage.Compte)
            {
                // Le poste redémarre : la visionneuse se reconnectera seule quand il sera revenu.
                _phase = PhaseRedemarrage.AttenteRetour;
                _coupeLe = maintenant;
            }
            else if (coupee && (_phase == PhaseRedemarrage.Demande || _phase == PhaseRedemarrage.Accepte))
            {
                // L'agent abandonne une attente d'accord quand la visionneuse revient.
                _phase = PhaseRedemarrage.Impossible;
                _message = "Liaison interrompue : la demande de redémarrage est abandonnée.";
            }
            else if ((etat == "connecte" || etat == "attente") && _phase == PhaseRedemarrage.AttenteRetour)
            {
                _phase = PhaseRedemarrage.Revenu;
                _absence = maintenant - _coupeLe;
            }
        }

        public void Reinitialiser()
        {
            _phase = PhaseRedemarrage.Aucune;
            _message = "";
        }

        /// <summary>Texte du bandeau.</summary>
        public string Texte(long maintenant)
        {
            switch (_phase)
            {
                case PhaseRedemarrage.Demande:
                    return _message.Length > 0 ? "Redémarrage demandé. " + _message : "Demande de redémarrage envoyée au poste…";
                case PhaseRedemarrage.Accepte:
                    return _message.Length > 0 ? _message : "Redémarrage accepté.";
                case PhaseRedemarrage.Compte:
                    long reste = (_echeance - maintenant + 999) / 1000;
                    return reste > 0 ? "Redémarrage du poste dans " + reste + " s…" : "Redémarrage du poste en cours…";
                case PhaseRedemarrage.AttenteRetour:
                    return "Le poste redémarre : en attente de son retour (" + Duree(maintenant - _coupeLe) + ")…";
                case PhaseRedemarrage.Revenu:
                    return "Le poste est revenu après son redémarrage (" + Duree(_absence) + ").";
                case PhaseRedemarrage.Refuse:
                    return _message.Length > 0 ? _message : "Redémarrage refusé.";
                case PhaseRedemarrage.Impossible:
                    return _message.Length > 0 ? _message : "Redémarrage impossible.";
                default:
                    return "";
            }
        }

        private static string Duree(long ms)
        {
            long s = ms / 1000;
            return s < 60 ? s + " s" : (s / 60) + " min " + (s % 60).ToString("00") + " s";
        }
    }
}
