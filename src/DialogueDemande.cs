/*
 * Asks the person at this computer whether a technician may view and control it, with a countdown
 * that refreshes every 250 ms. The first outcome is handed once to the callback: true only for
 * Autoriser, and false for Refuser, for the countdown reaching zero, or for the user closing the
 * window. The constructor loads the XAML, fills in the text, wires the handlers and paints the
 * countdown once. Montrer then shows the window and starts the timer. _repondu ensures a single
 * answer, and _ferme lets Fermer close the window without it counting as a refusal.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TordaRa
{
    /// <summary>La fenêtre que le poste montre quand un technicien veut le voir et le contrôler.</summary>
    /// <remarks>C'est l'accord du poste physique (§6) : visible, avec un délai de réponse après lequel la demande est refusée.</remarks>
    internal sealed class DialogueDemande
    {
        public readonly Window Fen;
        private readonly Action<bool> _reponse;
        /// <summary>
        /// The deadline is set in UTC at construction time, so the countdown starts then rather
        /// than when Montrer is called.
        /// </summary>
        private readonly DateTime _fin;
        private readonly DispatcherTimer _horloge = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        private bool _ferme;
        private bool _repondu;

        private T F<T>(string nom) where T : class { return Fen.FindName(nom) as T; }

        public DialogueDemande(string qui, bool fiable, int secondes, Action<bool> reponse)
        {
            _reponse = reponse;
            _fin = DateTime.UtcNow.AddSeconds(secondes);
            Fen = Ui.ChargerFenetre("demande.xaml");
            Fen.Icon = Ui.Icone();
            UiOutils.ExclureDeLaCapture(Fen);
            // A null or empty name falls back to the generic label.
            var nom = qui ?? "";
            if (nom.Length == 0) nom = "Un technicien";
            F<TextBlock>("Detail").Text = nom + " souhaite voir et contrôler cet ordinateur.\n\n"
                + (fiable ? "Identité vérifiée : compte Bridge." : "Identité non vérifiée : cette personne s'est présentée avec l'ID et le mot de passe de ce poste.");
            F<Button>("BtnRefuser").Click += (s, e) => Repondre(false);
            F<Button>("BtnAutoriser").Click += (s, e) => Repondre(true);
            // Closing the window by hand counts as a refusal, unless an answer was already given
            // or the window is being closed by Fermer.
            Fen.Closing += (s, e) =>
            {
                if (_ferme || _repondu) return;
                _repondu = true;
                Appeler(false);
            };
            _horloge.Tick += (s, e) => Rafraichir();
            Rafraichir();
        }

        /// <summary>
        /// Exceptions from the callback are logged and not rethrown, so a failing callback cannot
        /// break the click or timer handler.
        /// </summary>
        private void Appeler(bool oui) { try { _reponse(oui); } catch (Exception ex) { Journal.Ecrire("demande : réponse non transmise : " + ex.Message); } }

        private void Repondre(bool oui)
        {
            if (_repondu) return;
            _repondu = true;
            F<Button>("BtnAutoriser").IsEnabled = false;
            F<Button>("BtnRefuser").IsEnabled = false;
            Appeler(oui);
            // _repondu is already true at this point, so the Closing handler that this close
            // triggers reports nothing more.
            Fermer();
        }

        private void Rafraichir()
        {
            // Rounding up with a floor of zero: 2.1 s left shows 3, and a deadline already past
            // shows 0.
            int reste = (int)Math.Max(0, Math.Ceiling((_fin - DateTime.UtcNow).TotalSeconds));
            F<TextBlock>("Reste").Text = "Refus automatique dans " + reste + " s";
            // Reaching zero sends the refusal and closes the window, which also stops the timer.
            if (reste <= 0) Repondre(false);
        }

        public void Montrer() { Fen.Show(); _horloge.Start(); Fen.Activate(); F<Button>("BtnRefuser").Focus(); }

        /// <summary>
        /// _ferme is set before Close so that Closing does not report a refusal; any error from
        /// Close is ignored.
        /// </summary>
        public void Fermer() { _ferme = true; _horloge.Stop(); try { Fen.Close(); } catch { } }
    }
}
