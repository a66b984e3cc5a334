using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace TordaRa
{
    /// <summary>Les outils d'administration côté poste (redémarrage, invite de commandes, processus,
    /// services) : valide les ordres des visionneuses, agit par le contexte, répond par contexte.Envoyer.</summary>
    internal sealed class OutilsAgent
    {
        /// <summary>Taille des morceaux de sortie de l'invite de commandes (Decoupe.Sortie).</summary>
        public const int MorceauTerminal = 4000;

        private readonly ContexteOutils _c;
        private readonly object _verrou = new object();
        private readonly Dictionary<string, ITerminal> _terminaux = new Dictionary<string, ITerminal>();
        private MachineRedemarrage _redemarrage;

        public OutilsAgent(ContexteOutils contexte)
        {
            _c = contexte;
            // Sans fenêtre (--sans-ui) : personne devant l'écran, le compte à rebours direct puis le redémarrage.
            _redemarrage = new MachineRedemarrage(contexte.Redemarrage ?? new SansFenetre(this));
        }

        /// <summary>Vrai si le message est un ordre d'outil (traité ou refusé ici).</summary>
        public bool Traiter(string sp, string qui, Dictionary<string, object> m)
        {
            string t = Json.Chaine(m, "t");
            switch (t)
            {
                case "redemarrer":
                    if (!_c.RedemarrageAutorise()) { Refuser(sp, t, "redemarrage"); return true; }
                    lock (_verrou) _redemarrage.Demander(sp, qui, _c.Maintenant());
                    return true;
                case "term_ouvre":
                case "term_entree":
                case "term_ferme":
                case "proc_demande":
                case "proc_tue":
                case "svc_demande":
                case "svc_action":
                    if (!_c.OutilsAutorise()) { Refuser(sp, t, "outils"); return true; }
                    break;
                default:
                    return false;
            }
            switch (t)
            {
                case "term_ouvre": OuvrirTerminal(sp); break;
                case "term_entree": EntreeTerminal(sp, m); break;
                case "term_ferme": FermerTerminal(sp); break;
                case "proc_demande": _c.EnArriere(() => ListerProcessus(sp)); break;
                case "proc_tue": TuerProcessus(sp, m); break;
                case "svc_demande": _c.EnArriere(() => ListerServices(sp)); break;
                case "svc_action": ActionService(sp, m); break;
            }
            return true;
        }

        public void Tick()
        {
            lock (_verrou) _redemarrage.Tick(_c.Maintenant());
        }

        /// <summary>La visionneuse est partie : son invite de commandes se termine, son attente d'accord est abandonnée.</summary>
        public void Quitte(string sp)
        {
            ITerminal t;
            lock (_verrou)
            {
                _redemarrage.VisionneusePartie(sp);
                if (_terminaux.TryGetValue(sp, out t)) _terminaux.Remove(sp);
            }
            if (t != null) Arreter(t);
        }

        /// <summary>Le redémarrage à distance vient d'être interdit.</summary>
        public void Revoquer()
        {
            lock (_verrou) _redemarrage.Revoquer();
        }

        public void BrancherRedemarrage(IRedemarrageEffets effets)
        {
            lock (_verrou)
            {
                _c.Redemarrage = effets;
                _redemarrage = new MachineRedemarrage(effets);
            }
        }

        public void AccordRedemarrage(bool oui)
        {
            lock (_verrou) _redemarrage.Accord(oui, _c.Maintenant());
        }

        public void AnnulerRedemarrage()
        {
            lock (_verrou) _redemarrage.Annuler();
        }

        /// <summary>Appelé par les effets au moment où MachineRedemarrage lance le redémarrage, avant lui.</summary>
        public void RedemarrageLance() { _c.RedemarrageLance(); }

        public void AnnoncerRedemarrage(string sp, string etat, int secondes, string message)
        {
            var m = Message(sp, "redemarrage");
            m["etat"] = etat; m["secondes"] = secondes; m["message"] = message ?? "";
            _c.Envoyer(m);
        }

        // --- Messages ---

        private static Dictionary<string, object> Message(string sp, string type)
        {
            var m = new Dictionary<string, object>();
            m["t"] = type;
            m["sp"] = sp;
            return m;
        }

        private void Refuser(string sp, string type, string droit)
        {
            var m = Message(sp, "refus_droit");
            m["type"] = type; m["droit"] = droit;
            _c.Envoyer(m);
        }

        private void Resultat(string sp, string outil, bool ok, string message)
        {
            var m = Message(sp, "outil_resultat");
            m["outil"] = outil; m["ok"] = ok; m["message"] = message ?? "";
            _c.Envoyer(m);
        }

        private void EtatTerminal(string sp, string etat, int code, string message)
        {
            var m = Message(sp, "term_etat");
            m["etat"] = etat;
            if (etat == "ferme") m["code"] = code;
            m["message"] = message;
            _c.Envoyer(m);
        }

        // --- Invite de commandes ---

        private void OuvrirTerminal(string sp)
        {
            ITerminal t;
            lock (_verrou)
            {
                // Une seule invite par visionneuse : la redemander la laisse telle quelle.
                if (_terminaux.ContainsKey(sp)) { EtatTerminal(sp, "ouvert", 0, ""); return; }
                try { t = _c.Poste.OuvrirTerminal(); }
                catch (Exception ex) { EtatTerminal(sp, "erreur", 0, "Invite de commandes impossible : " + ex.Message); return; }
                _terminaux[sp] = t;
            }
            // Chaque invite a son débit : la sortie d'une commande bavarde est étalée, jamais perdue.
            var debit = new LimiteDebit(_c.DebitTerminalParSeconde, _c.RafaleTerminal);
            t.Sortie += (flux, texte) =>
            {
                foreach (string morceau in Decoupe.Sortie(texte, MorceauTerminal))
                {
                    int attente = debit.Reserver(morceau.Length, _c.Maintenant());
                    if (attente > 0) _c.Attendre(attente);
                    var m = Message(sp, "term_sortie");
                    m["flux"] = flux == "err" ? "err" : "out"; m["texte"] = morceau;
                    _c.Envoyer(m);
                }
            };
            t.Termine += code =>
            {
                // Une invite fermée par Quitte ne s'annonce plus : sa visionneuse est partie.
                bool annoncer;
                lock (_verrou)
                {
                    ITerminal actuel;
                    annoncer = _terminaux.TryGetValue(sp, out actuel) && actuel == t;
                    if (annoncer) _terminaux.Remove(sp);
                }
                if (annoncer) EtatTerminal(sp, "ferme", code, "L'invite de commandes s'est terminée (code " + code + ").");
            };
            try { t.Demarrer(); }
            catch (Exception ex)
            {
                lock (_verrou) _terminaux.Remove(sp);
                EtatTerminal(sp, "erreur", 0, "Invite de commandes impossible : " + ex.Message);
                return;
            }
            _c.Journal("invite de commandes ouverte à distance");
            EtatTerminal(sp, "ouvert", 0, "");
        }

        private void EntreeTerminal(string sp, Dictionary<string, object> m)
        {
            string ligne = OrdreOutil.LigneTerminal(m);
            if (ligne.Length == 0) return;
            ITerminal t;
            lock (_verrou) _terminaux.TryGetValue(sp, out t);
            if (t == null) { Resultat(sp, "term_entree", false, "Aucune invite de commandes n'est ouverte."); return; }
            try { t.Ecrire(ligne); }
            catch (Exception ex) { Resultat(sp, "term_entree", false, "Écriture impossible : " + ex.Message); }
        }

        private void FermerTerminal(string sp)
        {
            ITerminal t;
            lock (_verrou) _terminaux.TryGetValue(sp, out t);
            // Termine annoncera « ferme » avec le code de sortie.
            if (t != null) Arreter(t);
            else EtatTerminal(sp, "ferme", 0, "");
        }

        private void Arreter(ITerminal t)
        {
            try { t.Tuer(); }
            catch (Exception ex) { _c.Journal("invite de commandes : arrêt impossible : " + ex.Message); }
        }

        // --- Processus ---

        private void ListerProcessus(string sp)
        {
            List<InfoProcessus> liste;
            try { liste = _c.Poste.Processus(); }
            catch (Exception ex) { Resultat(sp, "proc_demande", false, "Liste des processus impossible : " + ex.Message); return; }
            var l = new List<object>();
            foreach (InfoProcessus p in liste)
            {
                var d = new Dictionary<string, object>();
                d["pid"] = p.Pid; d["nom"] = p.Nom; d["mem"] = p.MemOctets; d["cpu"] = p.CpuCentiemes;
                l.Add(d);
            }
            var m = Message(sp, "proc_liste");
            m["liste"] = l;
            _c.Envoyer(m);
        }

        private void TuerProcessus(string sp, Dictionary<string, object> m)
        {
            int pid;
            if (!OrdreOutil.Pid(m, out pid)) { Resultat(sp, "proc_tue", false, "Numéro de processus invalide."); return; }
            _c.EnArriere(() =>
            {
                ResultatOutil r;
                try
                {
                    string refus = ProcessusProteges.Refus(pid, _c.Poste.NomProcessus(pid), _c.PidAgent);
                    r = refus.Length > 0 ? ResultatOutil.Echec(refus) : _c.Poste.TuerProcessus(pid);
                }
                catch (Exception ex) { r = ResultatOutil.Echec("Arrêt impossible : " + ex.Message); }
                _c.Journal("arrêt du processus " + pid + " demandé à distance : " + (r.Ok ? "fait" : r.Message));
                Resultat(sp, "proc_tue", r.Ok, r.Message);
            });
        }

        // --- Services ---

        private void ListerServices(string sp)
        {
            List<InfoService> liste;
            // FenetreServices attend l'échec de la liste sous « svc_liste ».
            try { liste = _c.Poste.Services(); }
            catch (Exception ex) { Resultat(sp, "svc_liste", false, "Liste des services impossible : " + ex.Message); return; }
            var l = new List<object>();
            foreach (InfoService s in liste)
            {
                var d = new Dictionary<string, object>();
                d["nom"] = s.Nom; d["libelle"] = s.Libelle;
                d["etat"] = s.Etat.ToLowerInvariant(); d["demarrage"] = s.Demarrage.ToLowerInvariant();
                l.Add(d);
            }
            var m = Message(sp, "svc_liste");
            m["liste"] = l;
            _c.Envoyer(m);
        }

        private void ActionService(string sp, Dictionary<string, object> m)
        {
            string nom = OrdreOutil.NomService(m);
            string action = OrdreOutil.ActionService(m);
            if (nom.Length == 0 || action.Length == 0) { Resultat(sp, "svc_action", false, "Ordre de service invalide."); return; }
            _c.EnArriere(() =>
            {
                ResultatOutil r;
                try { r = _c.Poste.ActionService(nom, action); }
                catch (Exception ex) { r = ResultatOutil.Echec(ex.Message); }
                _c.Journal("service " + nom + " (" + action + ") demandé à distance : " + (r.Ok ? "fait" : r.Message));
                Resultat(sp, "svc_action", r.Ok, r.Message);
            });
        }

        /// <summary>Les effets du redémarrage quand l'agent n'a pas de fenêtre : personne ne peut
        /// répondre ni voir le compte à rebours, il court donc sans affichage jusqu'au redémarrage.
        /// RedemarrageUi ne peut même pas se charger ici (ses champs sont des types WPF) : ses
        /// quelques lignes de redémarrage sont reprises telles quelles.</summary>
        private sealed class SansFenetre : IRedemarrageEffets
        {
            private readonly OutilsAgent _outils;

            public SansFenetre(OutilsAgent outils) { _outils = outils; }

            public bool SessionVisible() { return false; }
            public bool DemanderAccord(string qui, int delaiS) { return false; }
            public bool AfficherCompteARebours(string qui, int secondes) { return true; }
            public void Fermer() { }

            public void Redemarrer(string qui)
            {
                _outils.RedemarrageLance();
                string raison = "Redémarrage demandé par " + OrdreOutil.NomTechnicien(qui) + " via " + TordaRa.Marque.Nom;
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORDARA_SANS_SHUTDOWN")))
                {
                    _outils._c.Journal("[essai] redémarrage NON lancé (TORDARA_SANS_SHUTDOWN) : " + raison);
                    return;
                }
                _outils._c.Journal("redémarrage du poste : " + raison);
                Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0 /c \"" + raison.Replace("\"", "'") + "\"") { UseShellExecute = false, CreateNoWindow = true });
            }

            public void Annoncer(string sp, string etat, int secondes, string message)
            {
                _outils._c.Journal("redémarrage : " + etat + (message.Length > 0 ? " (" + message + ")" : ""));
                _outils.AnnoncerRedemarrage(sp, etat, secondes, message);
            }
        }
    }
}
