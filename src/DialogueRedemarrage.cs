using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TordaRa
{
    /// <summary>La fenêtre que le poste montre quand on veut le redémarrer.</summary>
    /// <remarks>
    /// Sans accord : le technicien connecté demande, le poste répond par une question (Oui / Non) et n'agit pas sur une absence de réponse.
    /// Avec accord : le poste a déjà dit oui d'entrée, la fenêtre annonce le compte à rebours et permet encore d'annuler.
    /// XAML et code-behind sont dissociés (§15), comme tout ce que l'agent montre.
    /// </remarks>
    internal sealed class DialogueRedemarrage
    {
        public readonly Window Fen;
        private readonly Action<bool> _reponse;
        private readonly Action _annuler;
        private readonly string _qui;
        private readonly bool _question;
        private readonly DateTime _fin;
        /// <summary>
        /// A 250 ms tick keeps the displayed seconds within a quarter second of the deadline.
        /// </summary>
        private readonly DispatcherTimer _horloge = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        private bool _ferme;
        private bool _repondu;

        private T F<T>(string nom) where T : class { return Fen.FindName(nom) as T; }

        /// <summary>• qui : celui qui a demandé (technicien connecté ou tâche planifiée) • question : sans accord, sinon l'annonce d'un envoi pris à rebours • reponse et annuler : ce que l'agent fait de la réponse.</summary>
        public DialogueRedemarrage(string qui, int secondes, bool question, Action<bool> reponse, Action annuler)
        {
            _qui = qui; _question = question; _reponse = reponse; _annuler = annuler;
            // The deadline is fixed at construction, so time spent before Montrer counts against
            // the delay.
            _fin = DateTime.UtcNow.AddSeconds(secondes);
            Fen = Ui.ChargerFenetre("redemarrage.xaml");
            Fen.Icon = Ui.Icone();
            // Must come before Montrer, since the affinity is set when the window's source is
            // initialized.
            UiOutils.ExclureDeLaCapture(Fen);
            if (question)
            {
                F<TextBlock>("Titre").Text = qui + " demande de redémarrer ce poste";
                F<TextBlock>("Detail").Text = "Un technicien connecté à ce poste par " + TordaRa.Marque.Nom
                    + " en demande le redémarrage. Enregistrez votre travail avant d'accepter. Si vous acceptez, un compte à rebours de "
                    + MachineRedemarrage.CompteAReboursS + " s s'affichera et vous pourrez encore annuler. Sans réponse, la demande est refusée.";
                F<Button>("BtnRefuser").Click += (s, e) => Repondre(false);
                F<Button>("BtnAccepter").Click += (s, e) => Repondre(true);
            }
            else
            {
                F<TextBlock>("Titre").Text = "Redémarrage de ce poste imminent";
                F<TextBlock>("Detail").Text = qui + " a demandé le redémarrage de ce poste. Enregistrez votre travail : vous pouvez l'annuler tant que le compte à rebours n'est pas terminé.";
                F<Grid>("PanneauQuestion").Visibility = Visibility.Collapsed;
                F<Grid>("PanneauCompte").Visibility = Visibility.Visible;
                F<Button>("BtnAnnuler").Click += (s, e) => Repondre(false);
            }
            // A close by the user counts as a "no" (a refusal, or a cancel in countdown mode),
            // sent once. Fermer sets _ferme first, so closing from code sends nothing.
            Fen.Closing += (s, e) => { if (!_ferme && !_repondu) { _repondu = true; Appeler(false); } };
            _horloge.Tick += (s, e) => Rafraichir();
            Rafraichir();
        }

        /// <summary>
        /// In countdown mode any answer means cancel and oui is ignored. Callback exceptions are
        /// logged so they don't escape into the WPF event.
        /// </summary>
        private void Appeler(bool oui) { try { if (_question) _reponse(oui); else _annuler(); } catch (Exception ex) { Journal.Ecrire("redémarrage : réponse non transmise : " + ex.Message); } }

        private void Repondre(bool oui)
        {
            // At most one answer per dialog, whether it comes from a button or from Closing.
            if (_repondu) return;
            _repondu = true;
            // Only this button is disabled. The window stays open until Fermer.
            F<Button>(_question ? "BtnAccepter" : "BtnAnnuler").IsEnabled = false;
            Appeler(oui);
        }

        private void Rafraichir()
        {
            // Rounded up and clamped at zero: 2.1 s left shows "3 s", and a past deadline shows "0
            // s".
            int reste = (int)Math.Max(0, Math.Ceiling((_fin - DateTime.UtcNow).TotalSeconds));
            F<TextBlock>("Reste").Text = _question ? "Refus automatique dans " + reste + " s" : "Redémarrage dans " + reste + " s";
            if (!_question) F<TextBlock>("Titre").Text = "Redémarrage de ce poste dans " + reste + " s";
        }

        /// <summary>
        /// The timer starts only once the window is shown. Focus goes to the refusing or cancelling
        /// button, never the accepting one.
        /// </summary>
        public void Montrer() { Fen.Show(); _horloge.Start(); Fen.Activate(); F<Button>(_question ? "BtnRefuser" : "BtnAnnuler").Focus(); }

        /// <summary>
        /// _ferme is set before Close so the Closing handler sends no answer.
        /// </summary>
        public void Fermer() { _ferme = true; _horloge.Stop(); try { Fen.Close(); } catch { } }
    }
}
