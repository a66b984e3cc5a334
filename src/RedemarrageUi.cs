/*
 * Carries out restart effects on this computer for the agent's restart logic. DemanderAccord opens
 * a Yes/No dialog whose answer goes to AccordRedemarrage. AfficherCompteARebours opens a countdown
 * whose only action is AnnulerRedemarrage. Only one dialog is kept, in _dialogue, and each new one
 * closes the previous one. All window work runs through _app.Executer. Redemarrer reports the
 * launch, starts shutdown.exe unless TORDARA_SANS_SHUTDOWN is set, and closes the window. Annoncer
 * logs a state and passes it on.
 */
using System;
using System.Diagnostics;

namespace TordaRa
{
    /// <summary>Les effets du redémarrage côté poste : la fenêtre, le redémarrage lui-même et la piste laissée.</summary>
    internal sealed class RedemarrageUi : IRedemarrageEffets
    {
        private readonly FenetreApp _app;
        private readonly OutilsAgent _outils;
        private DialogueRedemarrage _dialogue;

        public RedemarrageUi(FenetreApp app, OutilsAgent outils) { _app = app; _outils = outils; }

        /// <summary>
        /// Reports whether the desktop can be reached, as checked by Capteur.BureauAccessible.
        /// </summary>
        public bool SessionVisible() { return Capteur.BureauAccessible(); }

        public bool DemanderAccord(string qui, int delaiS)
        {
            // Application.Dispatcher n'est pas l'agent, qui est sur son STA à lui : d'où _app.Executer.
            return _app.Executer(delegate
            {
                try
                {
                    FermerIci();
                    // Question mode: Accept, Refuse, a manual close, and the countdown reaching
                    // zero all end up in AccordRedemarrage; the cancel action is not used in this
                    // mode.
                    _dialogue = new DialogueRedemarrage(qui, delaiS, true,
                        oui => _outils.AccordRedemarrage(oui),
                        () => _outils.AnnulerRedemarrage());
                    _dialogue.Montrer();
                }
                catch (Exception ex)
                {
                    Journal.Ecrire("boîte de redémarrage impossible : " + ex.Message);
                    _dialogue = null;
                    // If the question cannot be shown, it is answered as a refusal.
                    _outils.AccordRedemarrage(false);
                }
            });
        }

        public bool AfficherCompteARebours(string qui, int secondes)
        {
            return _app.Executer(delegate
            {
                try
                {
                    FermerIci();
                    // Countdown mode: the answer callback does nothing; the Cancel button or a
                    // manual close calls AnnulerRedemarrage. Reaching zero triggers nothing inside
                    // the dialog.
                    _dialogue = new DialogueRedemarrage(qui, secondes, false,
                        oui => { },
                        () => _outils.AnnulerRedemarrage());
                    _dialogue.Montrer();
                }
                catch (Exception ex)
                {
                    Journal.Ecrire("compte à rebours impossible à afficher : " + ex.Message);
                    _dialogue = null;
                    // If the countdown cannot be shown, the restart is cancelled, so it never goes
                    // ahead without the notice.
                    _outils.AnnulerRedemarrage();
                }
            });
        }

        private void FermerIci()
        {
            // Prélevé en premier : la fermeture déclenche l'événement Closing, qui lirait la case encore pleine.
            var ancien = _dialogue; _dialogue = null;
            if (ancien != null) ancien.Fermer();
        }

        public void Fermer() { _app.Executer(delegate { FermerIci(); }); }

        public void Redemarrer(string qui)
        {
            // Reported before the process starts, since the restart can end this process at any
            // moment.
            _outils.RedemarrageLance();
            string raison = "Redémarrage demandé par " + OrdreOutil.NomTechnicien(qui) + " via " + TordaRa.Marque.Nom;
            // L'essai présente le chemin jusqu'à l'appel sans l'exécuter (SANS_SHUTDOWN).
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORDARA_SANS_SHUTDOWN")))
            {
                Journal.Ecrire("[essai] redémarrage NON lancé (TORDARA_SANS_SHUTDOWN) : " + raison);
                Fermer();
                return;
            }
            Journal.Ecrire("redémarrage du poste : " + raison);
            // Double quotes in the reason become single quotes so the /c comment stays one quoted
            // argument; /r /t 0 restarts with no delay.
            Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0 /c \"" + raison.Replace("\"", "'") + "\"") { UseShellExecute = false, CreateNoWindow = true });
            Fermer();
        }

        public void Annoncer(string sp, string etat, int secondes, string message)
        {
            // The message is added in parentheses only when it is not empty: state "annulé" with
            // an empty message logs "redémarrage : annulé".
            Journal.Ecrire("redémarrage : " + etat + (message.Length > 0 ? " (" + message + ")" : ""));
            _outils.AnnoncerRedemarrage(sp, etat, secondes, message);
        }
    }
}
