/*
 * Builds and refreshes one row of the transfer list as a WPF element tree: a rounded Border
 * holding a title, a status line, a thin progress bar and a row of action buttons. The constructor
 * assembles the controls and then calls Mettre, which can be called again with newer state of the
 * same transfer to rewrite the text, colour, bar length and visible buttons. Button clicks are
 * relayed only through the four events, so the owner subscribes to them to act. DonneesMarque is a
 * plain holder of brand logo and labels with non-null string defaults.
 */
namespace TordaRa
{
    using System;
    using System.Security.Cryptography;
    using System.Windows;
    using System.Windows.Controls;

    // Ligne d'un transfert dans la liste (titre, état, barre de progression et
    // actions).
    internal sealed class LigneTransfert
    {
        /// <summary>
        /// The owner places this element in the list; every other control lives inside it.
        /// </summary>
        public readonly Border Racine;
        private readonly TextBlock _titre, _etat;
        /// <summary>
        /// Star-sized columns whose weights always add up to 100 after Mettre, so the bar covers
        /// exactly the percentage: 40 gives 40* and 60*, filling 40 % of the track.
        /// </summary>
        private readonly ColumnDefinition _fait, _reste;
        private readonly Border _barre;
        private readonly StackPanel _actions;
        private readonly Button _accepter, _refuser, _annuler, _afficher;
        /// <summary>
        /// Contact and transfer id joined by a colon, so two contacts can reuse the same id without
        /// clashing.
        /// </summary>
        public readonly string Cle;

        /// <summary>
        /// Each click handler checks for null, so a click with no subscriber does nothing.
        /// </summary>
        public event Action Accepter, Refuser, Annuler, Afficher;

        public LigneTransfert(Transfert t, ResourceDictionary ressources)
        {
            Cle = t.Contact + ":" + t.Id;
            _titre = new TextBlock { FontWeight = System.Windows.FontWeights.SemiBold, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis };
            _etat = new TextBlock { Foreground = Ui.Brosse("#93A3B6"), FontSize = 12.5, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };

            Grid progression = new Grid { Height = 4, Margin = new Thickness(0, 6, 0, 0) };
            // Starts at 0* against 100*, an empty bar until Mettre sets the real share.
            _fait = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
            _reste = new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) };
            progression.ColumnDefinitions.Add(_fait);
            progression.ColumnDefinitions.Add(_reste);
            progression.Children.Add(new Border { Background = Ui.Brosse("#24FFFFFF"), CornerRadius = new CornerRadius(2), SnapsToDevicePixels = false });
            // The track spans both columns, under the bar and the remaining part alike.
            Grid.SetColumnSpan(progression.Children[0], 2);
            _barre = new Border { Background = Ui.Brosse("#11C562"), CornerRadius = new CornerRadius(2) };
            progression.Children.Add(_barre);
            // The bar sits in column 0 only, so its width follows _fait.
            Grid.SetColumn(_barre, 0);

            _accepter = Bouton("Enregistrer", "BtnPrimaire", ressources); _accepter.Click += (s, e) => { if (Accepter != null) Accepter(); };
            _refuser = Bouton("Refuser", "BtnBase", ressources); _refuser.Click += (s, e) => { if (Refuser != null) Refuser(); };
            _annuler = Bouton("Annuler", "BtnBase", ressources); _annuler.Click += (s, e) => { if (Annuler != null) Annuler(); };
            _afficher = Bouton("Afficher le fichier", "BtnBase", ressources); _afficher.Click += (s, e) => { if (Afficher != null) Afficher(); };
            _actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            foreach (Button b in new[] { _accepter, _refuser, _annuler, _afficher }) _actions.Children.Add(b);

            StackPanel corps = new StackPanel();
            corps.Children.Add(_titre);
            corps.Children.Add(_etat);
            corps.Children.Add(progression);
            corps.Children.Add(_actions);
            Racine = new Border
            {
                Background = Ui.Brosse("#0FFFFFFF"), BorderBrush = Ui.Brosse("#24FFFFFF"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 9, 12, 10), Margin = new Thickness(0, 0, 0, 6),
                Child = corps
            };
            // Called last because it writes into every control created above.
            Mettre(t);
        }

        /// <summary>
        /// Buttons start collapsed; only Mettre makes them visible.
        /// </summary>
        private static Button Bouton(string texte, string style, ResourceDictionary ressources)
        {
            Button b = new Button { Content = texte, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0), FontSize = 12.5, Visibility = Visibility.Collapsed };
            b.Style = (System.Windows.Style)ressources[style];
            return b;
        }

        /// <summary>
        /// Recomputes every displayed value from t alone, so repeated calls with successive states
        /// are enough to keep the row current.
        /// </summary>
        public void Mettre(Transfert t)
        {
            bool envoi = t.Sens == SensTransfert.Envoi;
            _titre.Text = (envoi ? "↑ " : "↓ ") + t.Nom + "  ·  " + Ui.Taille(t.Taille);
            string etat;
            switch (t.Etat)
            {
                case EtatTransfert.Attente:
                    etat = envoi ? "En attente de l'acceptation du destinataire…" : "Propose ce fichier. Enregistrer ?"; break;
                case EtatTransfert.EnCours:
                    etat = (envoi ? "Envoi" : "Réception") + "… " + t.Pourcent + " %"; break;
                case EtatTransfert.Termine:
                    etat = envoi ? "Envoyé" : "Reçu : " + t.Chemin; break;
                case EtatTransfert.Refuse: etat = "Refusé"; break;
                case EtatTransfert.Annule: etat = "Annulé"; break;
                // Covers Erreur and any other state; t.Erreur must not be null here, since its
                // Length is read.
                default: etat = "Échec" + (t.Erreur.Length > 0 ? " : " + t.Erreur : ""); break;
            }
            _etat.Text = etat;
            _etat.Foreground = Ui.Brosse(t.Etat == EtatTransfert.Erreur ? "#F0605A" : t.Etat == EtatTransfert.Termine ? "#11C562" : "#93A3B6");
            // A finished transfer shows a full bar whatever Pourcent says; Math.Max keeps the
            // remaining weight at zero if the percentage exceeds 100, e.g. 120 gives 120* and 0*.
            int pct = t.Etat == EtatTransfert.Termine ? 100 : t.Pourcent;
            _fait.Width = new GridLength(pct, GridUnitType.Star);
            _reste.Width = new GridLength(Math.Max(0, 100 - pct), GridUnitType.Star);

            // Save and refuse appear only for an incoming offer; cancel for an outgoing offer
            // still waiting or for any transfer in progress; show only for a received, finished
            // file.
            _accepter.Visibility = _refuser.Visibility = (!envoi && t.Etat == EtatTransfert.Attente)
                ? Visibility.Visible : Visibility.Collapsed;
            _annuler.Visibility = (t.Etat == EtatTransfert.Attente && envoi) || t.Etat == EtatTransfert.EnCours
                ? Visibility.Visible : Visibility.Collapsed;
            _afficher.Visibility = (!envoi && t.Etat == EtatTransfert.Termine) ? Visibility.Visible : Visibility.Collapsed;
            // _refuser is not tested because it always shares _accepter's visibility; collapsing
            // the panel when empty removes its top margin.
            _actions.Visibility = (_accepter.Visibility == Visibility.Visible || _annuler.Visibility == Visibility.Visible || _afficher.Visibility == Visibility.Visible)
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    // Logo et libellés d'une marque privée.
    internal sealed class DonneesMarque
    {
        /// <summary>
        /// Logo stays null until set, unlike the strings, which default to empty.
        /// </summary>
        public byte[] Logo;
        public string Id = "", Nom = "", Couleur = "", Aide = "", Mail = "", Tel = "";
        public bool Signature = true;
        public string Empreinte = "";
    }
}
