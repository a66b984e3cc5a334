/*
 * Asks the person at this computer to accept or refuse recording of the control session, with a
 * countdown from MachineEnregistrement.DelaiAccordS that refreshes every 250 ms. Buttons and a
 * manual close each send one answer through the callback, guarded by _repondu. Closing the window
 * by hand sends false. The timer here only updates the remaining-time text. After an answer the
 * window stays open with both buttons disabled, until Fermer closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TordaRa
{
    /// <summary>La fenêtre que le poste montre quand un technicien veut enregistrer la session de contrôle (§9.3).</summary>
    /// <remarks>Même forme que la demande de contrôle : visible sur le poste physique (§6), avec un délai de réponse affiché.</remarks>
    internal sealed class DialogueEnregistrement
    {
        public readonly Window Fen;
        private readonly Action<bool> _reponse;
        /// <summary>
        /// The deadline is fixed at construction, so the displayed countdown runs from then and not
        /// from Montrer.
        /// </summary>
        private readonly DateTime _fin;
        private readonly DispatcherTimer _horloge = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        private bool _ferme;
        private bool _repondu;

        private T F<T>(string nom) where T : class { return Fen.FindName(nom) as T; }

        public DialogueEnregistrement(Action<bool> reponse)
        {
            _reponse = reponse;
            _fin = DateTime.UtcNow.AddSeconds(MachineEnregistrement.DelaiAccordS);
            Fen = Ui.ChargerFenetre("enregistrement.xaml");
            Fen.Icon = Ui.Icone();
            UiOutils.ExclureDeLaCapture(Fen);
            F<TextBlock>("Detail").Text = "Un technicien connecté à ce poste par " + TordaRa.Marque.Nom
                + " va enregistrer cette session (une vidéo de votre écran, conservée de façon chiffrée et relue par les seuls administrateurs). "
                + "Acceptez-vous ? Sans réponse, la demande est refusée.";
            F<Button>("BtnRefuser").Click += (s, e) => Repondre(false);
            F<Button>("BtnAccepter").Click += (s, e) => Repondre(true);
            Fen.Closing += (s, e) =>
            {
                // _ferme is set by Fermer and _repondu by an answer; either one stops a manual
                // close from sending a second answer.
                if (_ferme || _repondu) return;
                _repondu = true;
                Appeler(false);
            };
            _horloge.Tick += (s, e) => Rafraichir();
            Rafraichir();
        }

        /// <summary>
        /// Callback failures are logged under the recording label and swallowed, so the UI handler
        /// continues.
        /// </summary>
        private void Appeler(bool oui) { try { _reponse(oui); } catch (Exception ex) { Journal.Ecrire("enregistrement : réponse non transmise : " + ex.Message); } }

        private void Repondre(bool oui)
        {
            if (_repondu) return;
            // Only the first click counts. The window is not closed here but later by Fermer.
            _repondu = true;
            F<Button>("BtnAccepter").IsEnabled = false;
            F<Button>("BtnRefuser").IsEnabled = false;
            Appeler(oui);
        }

        private void Rafraichir()
        {
            // Rounds the time left up and never shows less than 0: 0.3 s left shows 1.
            int reste = (int)Math.Max(0, Math.Ceiling((_fin - DateTime.UtcNow).TotalSeconds));
            F<TextBlock>("Reste").Text = "Refus automatique dans " + reste + " s";
        }

        public void Montrer() { Fen.Show(); _horloge.Start(); Fen.Activate(); F<Button>("BtnRefuser").Focus(); }

        /// <summary>
        /// Sets _ferme before Close so the Closing handler stays silent, and ignores any error from
        /// closing.
        /// </summary>
        public void Fermer() { _ferme = true; _horloge.Stop(); try { Fen.Close(); } catch { } }
    }
}
