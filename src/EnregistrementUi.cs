/*
 * Bridges the relay's recording-consent requests to dialogs, keeping at most one
 * DialogueEnregistrement per sp key. Every dictionary change and window call runs through
 * _app.Executer on the agent's UI thread. A new request for the same key closes the previous
 * dialog first. If the window cannot be built, false is sent straight to the relay.
 */
using System;
using System.Collections.Generic;

namespace TordaRa
{
    /// <summary>La fenêtre de demande d'enregistrement du contrôle à distance (§9.3), sous la forme que le relais attend.</summary>
    internal sealed class EnregistrementUi : IEnregistrementFenetre
    {
        private readonly FenetreApp _app;
        private readonly Relais _relais;
        private readonly Dictionary<string, DialogueEnregistrement> _dialogues = new Dictionary<string, DialogueEnregistrement>();

        public EnregistrementUi(FenetreApp app, Relais relais) { _app = app; _relais = relais; }

        public bool DemanderAccord(string sp)
        {
            return _app.Executer(delegate
            {
                try
                {
                    // The previous dialog for this key is closed through Fermer, which sets its
                    // _ferme flag, so it sends no refusal of its own.
                    FermerIci(sp);
                    var dlg = new DialogueEnregistrement(ok => _relais.RepondreEnregistrement(sp, ok));
                    _dialogues[sp] = dlg;
                    dlg.Montrer();
                }
                catch (Exception ex)
                {
                    Journal.Ecrire("fenêtre d'enregistrement impossible : " + ex.Message);
                    // The entry is removed so that a later Fermer(sp) does not reach a half-built
                    // dialog.
                    _dialogues.Remove(sp);
                    _relais.RepondreEnregistrement(sp, false);
                }
            });
        }

        public void Fermer(string sp) { _app.Executer(delegate { FermerIci(sp); }); }

        private void FermerIci(string sp)
        {
            DialogueEnregistrement ancien;
            // The entry is removed before the dialog is closed, so the dictionary never holds a
            // closed window.
            if (_dialogues.TryGetValue(sp, out ancien)) { _dialogues.Remove(sp); ancien.Fermer(); }
        }
    }
}
