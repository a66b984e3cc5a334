/*
 * Builds the operator screens for inviting a machine into the fleet, showing each machine as a
 * card, and removing a machine. InviterPoste gets a client path, either passed in or picked
 * through ChoisirClientPourInvitation. It then creates the folder and the invitation on a
 * thread-pool thread and hands the results back to the dispatcher, which refreshes the tree and
 * opens MontrerLienInvitation or shows a toast. LignePoste builds one card per PosteOp with
 * status, health, favourite and connect buttons, and a context menu. Drag start goes through the
 * shared fields _dragPret, _dragDebut and _dragPoste. RetirerPosteUi asks for confirmation,
 * removes the machine in the background, then updates _postes on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Drawing = System.Drawing;

namespace TordaRa
{
    internal sealed partial class FenetrePrincipale
    {
        /// <summary>Choix du client pour une invitation directe : le client du support est la
        /// source (clients vides et sites compris), avec saisie d'un nouveau nom si besoin.</summary>
        private string ChoisirClientPourInvitation()
        {
            // Returns the chosen or typed client name, or null when the dialog closes any other
            // way. The merged style dictionary lets every res["…"] lookup below resolve against
            // the same keyed styles.
            var res = Ui.Styles();
            // With no title bar, the usual ways out are a client button, a valid new name, Cancel,
            // or Escape in the name box; only the first two set a result.
            var dlg = new Window
            {
                Width = 470,
                SizeToContent = SizeToContent.Height,
                Title = "Inviter un poste",
                Owner = Fen,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Background = Ui.Brosse("#0E1B27"),
                Foreground = Ui.Brosse("#EAF1F8"),
                FontFamily = Fen.FontFamily,
                FontSize = 14
            };
            dlg.Resources.MergedDictionaries.Add(res);
            var pile = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            pile.Children.Add(new TextBlock { Text = "Inviter un poste", Style = (Style)res["Titre2"], Margin = new Thickness(0, 0, 0, 6) });
            pile.Children.Add(new TextBlock
            {
                Text = "Ajoute un poste au parc, durablement (ce n'est pas l'assistance ponctuelle). Vous obtenez un lien : la personne sur le poste l'ouvre, et c'est tout — aucun compte à créer, et le poste démarre avec Windows.",
                Style = (Style)res["Petit"], TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)
            });
            pile.Children.Add(new TextBlock { Text = "Chez quel client ranger ce poste ?", Foreground = Ui.Brosse("#CFD8E3"), Margin = new Thickness(0, 0, 0, 8) });
            // The typed name is capped at 120 characters; the slash it may contain is turned into
            // folder levels later by InviterPoste.
            var nouveauNom = new TextBox { Style = (Style)res["ChampTexte"], MaxLength = 120, Margin = new Thickness(0, 0, 0, 8) };
            // Création d'un nouveau client (« / » pour un site)
            var ligneNouveau = new Grid();
            ligneNouveau.ColumnDefinitions.Add(new ColumnDefinition());
            ligneNouveau.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            ligneNouveau.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var btnCreer = new Button { Content = "Créer le lien", Style = (Style)res["BtnPrimaire"] };
            Grid.SetColumn(btnCreer, 2);
            ligneNouveau.Children.Add(btnCreer);
            // Starts collapsed so the dialog first shows only the existing clients; btnNouveau
            // reveals it.
            var zoneNouveau = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 8) };
            zoneNouveau.Children.Add(new TextBlock { Text = "Nom du nouveau client (« / » pour un site, ex. « Boulangerie Durand/Caisse ») :", Style = (Style)res["Petit"], Margin = new Thickness(0, 0, 0, 4) });
            zoneNouveau.Children.Add(nouveauNom);
            zoneNouveau.Children.Add(ligneNouveau);
            var btnNouveau = new Button { Style = (Style)res["BtnContour"], HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 8), Content = "＋  Nouveau client" };
            // Hides the reveal button so it cannot be used twice, and focuses the box so typing
            // and Return work at once.
            btnNouveau.Click += delegate { zoneNouveau.Visibility = Visibility.Visible; btnNouveau.Visibility = Visibility.Collapsed; nouveauNom.Focus(); };
            pile.Children.Add(btnNouveau);
            pile.Children.Add(zoneNouveau);

            // Clients existants : dossiers virtuels + clients affectés aux PC + clients du support (source)
            var noms = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            // All three sources are trimmed and blank entries skipped, so " Durand " and "durand"
            // collapse into a single entry.
            foreach (var d in _dossiers) if (!string.IsNullOrWhiteSpace(d)) noms.Add(d.Trim());
            foreach (var p in _postes) { var c = (p.Client ?? "").Trim(); if (c.Length > 0) noms.Add(c); }
            foreach (var cl in _clientsSupport) if (cl != null && !string.IsNullOrWhiteSpace(cl.Nom)) noms.Add(cl.Nom.Trim());
            // A one-slot array lets the click and key closures write the result that is read after
            // ShowDialog returns; it stays null unless a name is chosen.
            string[] resultat = { null };
            if (noms.Count == 0)
            {
                pile.Children.Add(new TextBlock { Text = "Aucun client pour l'instant : utilisez « Nouveau client ».", Style = (Style)res["Petit"], Margin = new Thickness(2, 0, 0, 0) });
            }
            else
            {
                var liste = new StackPanel();
                foreach (var n0 in noms)
                {
                    // Each handler closes over its own copy of the name, so a button returns
                    // exactly the text it displays.
                    var n = n0;
                    var b = new Button
                    {
                        Style = (Style)Fen.FindResource("BtnPlat"),
                        Height = 36,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Padding = new Thickness(10, 0, 8, 0),
                        Margin = new Thickness(0, 0, 0, 2),
                        Content = new TextBlock { Text = n, Foreground = Ui.Brosse("#EAF1F8"), TextTrimming = TextTrimming.CharacterEllipsis }
                    };
                    // Choosing an existing client ends the dialog at once with that name.
                    b.Click += delegate { resultat[0] = n; dlg.Close(); };
                    liste.Children.Add(b);
                }
                // Because the window sizes to its content height, MaxHeight 240 with an automatic
                // scrollbar keeps a long client list from stretching the dialog.
                pile.Children.Add(new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    MaxHeight = 240,
                    Content = liste
                });
            }
            var annuler = new Button
            {
                Content = "Annuler",
                Style = (Style)res["BtnBase"],
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            annuler.Click += delegate { dlg.Close(); };
            pile.Children.Add(annuler);

            // Shared by the button and the Return key. The typed name is trimmed ("  Durand/Caisse
            // " gives "Durand/Caisse"), and an empty or whitespace-only name leaves the dialog
            // open with no result.
            Action valider = delegate
            {
                var nom = nouveauNom.Text.Trim();
                if (nom.Length > 0) { resultat[0] = nom; dlg.Close(); }
            };
            btnCreer.Click += delegate { valider(); };
            // Handled only in the name box: Return validates, Escape closes with a null result.
            nouveauNom.KeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == Key.Return) valider();
                else if (e.Key == Key.Escape) dlg.Close();
            };

            dlg.Content = new Border { BorderBrush = Ui.Brosse("#24FFFFFF"), BorderThickness = new Thickness(1), Child = pile };
            // ShowDialog blocks until a handler closes the window, so resultat[0] holds its final
            // value on the next line.
            dlg.ShowDialog();
            return resultat[0];
        }

        private void InviterPoste()
        {
            // With no pre-filled folder, the client is always asked for through the dialog.
            InviterPoste(null);
        }

        private void InviterPoste(string dossierPreRempli)
        {
            // Invitation d'un poste rangé DIRECTEMENT sous un client (sa carte client + ou clic droit) :
            // le poste arrive rangé chez ce client — pas de choix, rien à déplacer ensuite.
            // Sans dossier pré-rempli : choix du client dans une boîte de dialogue.
            string dossier;
            // A pre-filled value skips the dialog; it is trimmed, and an empty string leads to an
            // invitation with an empty folder and no folder creation.
            if (dossierPreRempli != null)
            {
                dossier = dossierPreRempli.Trim();
            }
            else
            {
                string choisi = ChoisirClientPourInvitation();
                // Fermé sans rien choisir (croix ou « Annuler », résultat null) : aucune invitation.
                if (choisi == null) return;
                dossier = choisi.Trim();
            }
            // Disabled before the background work starts and re-enabled in the dispatcher
            // callback, so a second invitation cannot be launched while one is pending.
            B("BtnInviterPoste").IsEnabled = false;
            // Server calls run on a pool thread so the window stays responsive; the results travel
            // back through the captured locals arbo and invitation.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // Stays at its default value when no folder is created, so the tree refresh below
                // depends only on what CreerDossier returned.
                InfoDossiers arbo = default(InfoDossiers);
                InfoInvitation invitation;
                try
                {
                    // Dossier = du texte libre : on le matérialise dans l'arborescence AVANT de
                    // créer l'invitation, pour que les groupes existent déjà
                    if (dossier.Length > 0)
                    {
                        // A failed folder creation is ignored; the invitation is still requested
                        // with the same path text.
                        try { arbo = _c.Operateur.CreerDossier(dossier, true); }
                        catch { /* le lien et la suite gardent leur chemin */ }
                    }
                    // Any exception from this call becomes an InfoInvitation carrying the message,
                    // so the UI shows a toast instead of failing.
                    invitation = _c.Operateur.CreerInvitation(dossier, "");
                }
                catch (Exception ex) { invitation = new InfoInvitation { Erreur = ex.Message }; }
                try
                {
                    // Controls belong to the dispatcher thread, so all UI updates are posted back
                    // through BeginInvoke.
                    Fen.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        B("BtnInviterPoste").IsEnabled = true;
                        if (arbo.Ok)
                        {
                            AppliquerDossiers(arbo);
                            // Déplier toute la chaîne d'ancêtres + le dossier lui-même : le client
                            // tout juste créé apparaît ouvert dans l'arborescence, prêt à accueillir
                            // le poste qu'on s'apprête à inviter.
                            string ouvert = "";
                            // Each ancestor path is added in turn. For example, "Boulangerie
                            // Durand/Caisse" adds "Boulangerie Durand" and then "Boulangerie
                            // Durand/Caisse", and empty segments are skipped, so "A//B" gives "A"
                            // and "A/B".
                            foreach (string seg in dossier.Split('/'))
                            {
                                if (seg.Length == 0) continue;
                                ouvert = ouvert.Length > 0 ? ouvert + "/" + seg : seg;
                                _ouverts.Add(ouvert);
                            }
                            // The tree is rebuilt after _ouverts is filled so the new expansions
                            // take effect.
                            RemplirArbre();
                        }
                        // Falls back to a generic message when Erreur is null or empty, and stops
                        // before the link dialog.
                        if (!invitation.Ok) { Toast(invitation.Erreur != null && invitation.Erreur.Length > 0 ? invitation.Erreur : "Lien non créé.", true); return; }
                        MontrerLienInvitation(invitation.Lien, dossier);
                    }));
                }
                catch { }
            });
        }

        private void MontrerLienInvitation(string lien, string dossier)
        {
            // Modal dialog that shows the link read-only with copy and close buttons; dossier only
            // feeds the explanatory sentence.
            var res = Ui.Styles();
            var dlg = new Window
            {
                Width = 480,
                SizeToContent = SizeToContent.Height,
                Title = "Lien d'invitation",
                Owner = Fen,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Background = Ui.Brosse("#0E1B27"),
                Foreground = Ui.Brosse("#EAF1F8"),
                FontFamily = Fen.FontFamily,
                FontSize = 14
            };
            dlg.Resources.MergedDictionaries.Add(res);
            var pile = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            pile.Children.Add(new TextBlock { Text = "Lien d'invitation", Style = (Style)res["Titre2"], Margin = new Thickness(0, 0, 0, 6) });
            // The client sentence is added only when the folder is non-blank; an empty folder
            // gives just the generic instructions.
            string phraseClient = (dossier != null && dossier.Trim().Length > 0) ? "Les postes invités seront rattachés au client « " + dossier.Trim() + " ». " : "";
            pile.Children.Add(new TextBlock
            {
                Text = phraseClient + "Transmettez ce lien à la personne sur le nouveau poste (e-mail, message). Il reste valable pour ajouter plusieurs postes, et peut être révoqué depuis le parc.",
                Style = (Style)res["Petit"], TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)
            });
            var champ = new TextBox { Text = lien, Style = (Style)res["ChampTexte"], IsReadOnly = true, Margin = new Thickness(0, 0, 0, 16) };
            // Selecting everything on focus makes a manual copy take the whole link.
            champ.GotFocus += delegate { champ.SelectAll(); };
            pile.Children.Add(champ);
            var grille = new Grid();
            grille.ColumnDefinitions.Add(new ColumnDefinition());
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grille.ColumnDefinitions.Add(new ColumnDefinition());
            var fermer = new Button { Content = "Fermer", Style = (Style)res["BtnBase"] };
            var copier = new Button { Content = "Copier le lien", Style = (Style)res["BtnPrimaire"] };
            Grid.SetColumn(fermer, 0); Grid.SetColumn(copier, 2);
            grille.Children.Add(fermer);
            grille.Children.Add(copier);
            pile.Children.Add(grille);
            // WPF clipboard access can throw when another process holds the clipboard; the failure
            // is swallowed and the label changes only after a successful copy.
            copier.Click += delegate { try { System.Windows.Clipboard.SetText(lien); copier.Content = "Lien copié ✓"; } catch { } };
            fermer.Click += delegate { dlg.Close(); };
            // Focus is set on Loaded because the box must be in the visual tree before it can take
            // focus.
            champ.Loaded += delegate { champ.Focus(); champ.SelectAll(); };
            dlg.Content = new Border { BorderBrush = Ui.Brosse("#24FFFFFF"), BorderThickness = new Thickness(1), Child = pile };
            dlg.ShowDialog();
        }

        private FrameworkElement LignePoste(PosteOp p)
        {
            // Builds one clickable card for a machine; every action it offers is a closure over p.
            var carte = new Border
            {
                Background = Ui.Brosse("#0FFFFFFF"),
                BorderBrush = Ui.Brosse("#24FFFFFF"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };
            var grille = new Grid();
            // Four columns: status dot, name block taking the remaining width, favourite button,
            // then connect button.
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var pastille = new Border
            {
                Width = 10,
                Height = 10,
                CornerRadius = new CornerRadius(5),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Ui.Brosse(p.Occupe ? "#F0A52A" : (p.EnLigne ? "#11C562" : "#5B6C80"))
            };
            Grid.SetColumn(pastille, 0);
            grille.Children.Add(pastille);

            var pileNom = new StackPanel { Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            var ligneNom = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // An empty name falls back to "Poste " followed by the formatted number.
            ligneNom.Children.Add(new TextBlock { Text = p.Nom.Length > 0 ? p.Nom : ("Poste " + Ui.Formate(p.Numero)), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            if (p.SurConsommation)
            {
                ligneNom.Children.Add(new TextBlock { Text = "⚠", Foreground = Ui.Brosse("#F0A52A"), FontSize = 14, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = p.RaisonAlerte });
            }
            pileNom.Children.Add(ligneNom);
            // Ce poste-ci (celui qui ouvre la console) : la prise en main y est refusée → on l'indique.
            bool estMoi = _c.EstMoi(p.Numero);
            // Busy overrides the online/offline wording.
            string etat = p.Occupe ? "prise en main en cours" : (p.EnLigne ? "en ligne" : "hors ligne");
            var bouts = new List<string>();
            if (p.Client.Length > 0) bouts.Add(p.Client);
            // On the machine running the console, the "ce poste-ci" label replaces the state; the
            // client comes first only when set.
            bouts.Add(estMoi ? "ce poste-ci" : etat);
            if (p.Numero.Length > 0) bouts.Add("ID " + Ui.Formate(p.Numero));
            // The version is shown only for Windows machines that report one.
            if (p.EstWindows && p.Version.Length > 0) bouts.Add("v" + p.Version);
            pileNom.Children.Add(new TextBlock { Text = string.Join("  ·  ", bouts.ToArray()), Foreground = Ui.Brosse("#93A3B6"), FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis });

            if (p.EstWindows && p.MajDisponible)
            {
                pileNom.Children.Add(new TextBlock
                {
                    Text = "⬆  Mise à jour disponible" + (p.Derniere.Length > 0 ? " (v" + p.Derniere + ")" : ""),
                    Foreground = Ui.Brosse("#F0A52A"),
                    FontSize = 11.5,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 2, 0, 0),
                    ToolTip = "Le poste appliquera la mise à jour tout seul (sous quelques heures) ou au prochain redémarrage de l'agent."
                });
            }

            // Santé remontée par le poste : charge CPU, disques, mémoire (silence = « donnée
            // inconnue », pas « poste sain »)
            if (p.ASante)
            {
                var boutsSante = new List<string>();
                // A negative CPU value is left out rather than shown.
                if (p.Cpu >= 0) boutsSante.Add("CPU " + (int)Math.Round(p.Cpu) + " %");
                var plein = p.DisquePlusRempli;
                // "0.#" keeps at most one decimal, so 12.34 Go prints as "12.3" and 40 prints as
                // "40".
                if (plein != null) boutsSante.Add("Disque " + plein.Lettre + ": " + plein.LibreGo.ToString("0.#") + " / " + plein.TotalGo.ToString("0.#") + " Go libres");
                // Shows the used share of RAM: 8192 Mo total and 2048 free gives 6144 × 100 / 8192
                // = 75, shown as "RAM 75 %". The total > 0 test avoids dividing by zero.
                if (p.RamTotalMo > 0) boutsSante.Add("RAM " + (int)Math.Round((p.RamTotalMo - p.RamLibreMo) * 100.0 / p.RamTotalMo) + " %");
                // When none of the three values is known, no health line is added at all.
                if (boutsSante.Count > 0)
                    pileNom.Children.Add(new TextBlock
                    {
                        Text = string.Join("  ·  ", boutsSante.ToArray()),
                        Foreground = Ui.Brosse(p.SurConsommation ? "#F0A52A" : "#7E8EA0"),
                        FontSize = 11.5,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(0, 2, 0, 0)
                    });
            }
            Grid.SetColumn(pileNom, 1);
            grille.Children.Add(pileNom);

            // Favori : l'étoile bascule le poste dans les favoris
            bool favPossible = p.EnLigne || p.Favori;
            var btnFav = new Button
            {
                Style = (Style)Fen.FindResource("BtnNu"),
                Width = 40, Height = 40,
                Content = new TextBlock { Text = p.Favori ? "★" : "☆", FontSize = 20, Foreground = Ui.Brosse(p.Favori ? "#F5C542" : "#93A3B6"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                Opacity = favPossible ? 1 : 0.35,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            btnFav.ToolTip = !favPossible ? "Poste hors ligne : connectez-vous pour l'ajouter aux favoris"
                : (p.Favori ? "Retirer des favoris" : "Ajouter aux favoris");
            btnFav.Click += delegate { BasculerFavori(p); };
            Grid.SetColumn(btnFav, 2);
            grille.Children.Add(btnFav);

            // Connecting needs all four conditions; the button is disabled and styled as secondary
            // otherwise.
            bool peutSeConnecter = p.EnLigne && p.EstWindows && !estMoi && !p.Occupe;
            var connecter = new Button
            {
                Content = "Se connecter",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                IsEnabled = peutSeConnecter
            };
            connecter.Style = (Style)Fen.FindResource(peutSeConnecter ? "BtnPrimaire" : "BtnBase");
            // Only the first matching reason is shown, checked in this order: own machine,
            // non-Windows, offline, busy.
            if (estMoi)
                connecter.ToolTip = "C'est ce poste-ci : vous ne pouvez pas en prendre la main";
            else if (!p.EstWindows)
                connecter.ToolTip = "Caisse Android : utilisez la console web";
            else if (!p.EnLigne)
                connecter.ToolTip = "Poste hors ligne";
            else if (p.Occupe)
                connecter.ToolTip = "Une prise en main est déjà en cours sur ce poste.";
            connecter.Click += delegate { ConnecterPosteUi(p, connecter); };
            Grid.SetColumn(connecter, 3);
            grille.Children.Add(connecter);

            carte.Child = grille;
            carte.Cursor = Cursors.Hand;
            // Clicks on the inner buttons arrive here already marked handled, so only clicks
            // elsewhere on the card open the details.
            carte.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
            {
                // Hors boutons : la fiche détaillée
                if (!e.Handled) DetailsPosteUi(p);
            };

            // Dragging is offered only for Windows machines that are not supervised, matching the
            // "Déplacer" menu entry below.
            if (p.EstWindows && !p.Supervise)
            {
                // Glisser-déposer : attrape la carte puis la lâche sur un dossier de l'arborescence
                carte.PreviewMouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
                {
                    // A press inside one of the card's buttons clears the drag flag, so a later
                    // mouse move cannot turn a button click into a drag.
                    if (EstDansBouton(e.OriginalSource as System.Windows.DependencyObject, carte))
                    {
                        _dragPret = false;    // un bouton : clic normal, pas de glissement
                        return;
                    }
                    // The drag fields are shared by every card; recording p here is what lets
                    // MouseMove ignore moves over other cards.
                    _dragDebut = e.GetPosition(null);
                    _dragPoste = p;
                    _dragPret = true;
                };
                carte.MouseMove += delegate(object s, System.Windows.Input.MouseEventArgs e)
                {
                    // A drag starts only from the card that was pressed, while the left button is
                    // still held.
                    if (!_dragPret || !ReferenceEquals(_dragPoste, p) || e.LeftButton != MouseButtonState.Pressed) return;
                    var pos = e.GetPosition(null);
                    // Movement below the system threshold on both axes counts as a click. For
                    // example, a 2-pixel wobble starts nothing, while a move past the horizontal
                    // minimum does.
                    if (Math.Abs(pos.X - _dragDebut.X) < SystemParameters.MinimumHorizontalDragDistance &&
                        Math.Abs(pos.Y - _dragDebut.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                    // The flag is cleared before DoDragDrop, which blocks until the drop, so moves
                    // during the drag cannot start a second one.
                    _dragPret = false;
                    // Charge = l'id du poste
                    var donnees = new System.Windows.DataObject("PosteOpId", p.Id);
                    try
                    {
                        // A failed drag is ignored; the card stays where it was.
                        System.Windows.DragDrop.DoDragDrop(carte, donnees, System.Windows.DragDropEffects.Move);
                    }
                    catch { }
                };
            }

            // Only Windows machines get a context menu; the others only get a tooltip.
            if (p.EstWindows)
            {
                var modifier = new MenuItem { Header = "Renommer / décrire…" };
                modifier.Click += delegate { ModifierPosteUi(p); };
                carte.ContextMenu = new System.Windows.Controls.ContextMenu();
                carte.ContextMenu.Items.Add(modifier);
                if (!p.Supervise)
                {
                    var deplacer = new MenuItem { Header = "Déplacer vers un dossier…" };
                    deplacer.Click += delegate { DeplacerPosteUi(p); };
                    carte.ContextMenu.Items.Add(deplacer);
                    // « Retirer du dossier » seulement s'il y a quelque chose à retirer
                    // (poste non classé : rien)
                    if ((p.Client ?? "").Trim().Length > 0)
                    {
                        var retirer = new MenuItem { Header = "Retirer du dossier" };
                        // An empty folder name puts the machine back among the unassigned
                        // machines.
                        retirer.Click += delegate { AffecterPosteDossier(p, ""); };
                        carte.ContextMenu.Items.Add(retirer);
                    }
                }
                // The assignment entry depends on the operator's PeutRattacher right.
                if (_c.Operateur.PeutRattacher)
                {
                    var affecter = new MenuItem { Header = "Affecter ce poste…" };
                    // The card's id, number and client are copied into a PosteDistant so the same
                    // assignment choice used elsewhere can handle it.
                    affecter.Click += delegate { ChoixRattachement(new PosteDistant { Bureau = p.Id, NumeroDistant = p.Numero, Client = p.Client ?? "" }); };
                    carte.ContextMenu.Items.Add(affecter);
                }
                carte.ContextMenu.Items.Add(new Separator());
                var retirerPoste = new MenuItem { Header = "Retirer ce poste…" };
                retirerPoste.Click += delegate { RetirerPosteUi(p); };
                carte.ContextMenu.Items.Add(retirerPoste);
                // The tooltip mentions moving and dragging only when the card actually offers
                // them.
                carte.ToolTip = p.Supervise
                    ? "Clic : détails  ·  clic droit : renommer ou retirer"
                    : "Clic : détails  ·  clic droit : renommer, ranger ou retirer  ·  glisser vers un dossier";
            }
            else
            {
                carte.ToolTip = "Clic : détails du poste";
            }
            return carte;
        }

        private void RetirerPosteUi(PosteOp p)
        {
            // Cancel is the default answer, so only an explicit OK removes the machine.
            var rep = MessageBox.Show(Fen,
                "Retirer « " + p.Nom + " » ?\n\nLe poste disparaît de vos postes et sa place dans la licence est libérée. " +
                "Le logiciel Bridge reste installé sur le PC mais ne se connecte plus : pour le revoir, il faudra le réinstaller avec un jeton d'enrôlement.",
                "Retirer un poste", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
            if (rep != MessageBoxResult.OK) return;
            // Removal runs on a pool thread; the result comes back as an error string that is
            // empty on success.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                // Exceptions are reduced to their type name so a readable message still reaches
                // the UI.
                try { err = _c.Operateur.RetirerPoste(p.Id); }
                catch (Exception ex) { err = "Poste non retiré : " + ex.GetType().Name; }
                try
                {
                    Fen.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        // On success the machine leaves the local list and the directory is
                        // redrawn; otherwise the error is shown in RepErreur and the list is left
                        // untouched.
                        if (err.Length == 0) { _postes.Remove(p); RemplirRepertoire(); Toast("Poste retiré.", false); }
                        else T("RepErreur").Text = err;
                    }));
                }
                catch { }
            });
        }

    }
}
