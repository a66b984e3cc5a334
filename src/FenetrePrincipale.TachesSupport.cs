/*
 * Builds the WPF elements that a partial main-window class puts on screen for machines and support
 * tickets. LigneMachineUnifiee draws one card per machine from an ESET record, a Bridge record or
 * both. Its status, name, details and buttons come from Bridge first and fall back to ESET.
 * RemplirTachesSupport filters and sorts _tachesSupport, then rebuilds the RepListe panel with
 * LigneTacheSupport rows. CreerTicketUi opens a modal dialog that sends the ticket from a
 * thread-pool thread and comes back through the window dispatcher, reloading with
 * ChargerRepertoire on success. PeindrePuce and VueCourte are small helpers for urgency chips and
 * date display.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace TordaRa
{
    internal sealed partial class FenetrePrincipale
    {
        // ------------------------------------------------------------------
        // Bridge + ESET unifiés — le rendu d'un poste réunissant les deux portées.
        // ------------------------------------------------------------------

        /// <summary>Une ligne de machine avec les capacités qu'elle expose — les machines unifiées
        /// portent B (Bridge) et/ou E (ESET). Le survol nomme ce que chaque pastille autorise.
        /// Le statut vient de Bridge lorsqu'il expose le poste, sinon d'ESET.</summary>
        private FrameworkElement LigneMachineUnifiee(PosteEset eset, PosteOp bridge)
        {
            // Same card look as the ticket rows in LigneTacheSupport, so machine and ticket lists
            // match visually.
            var carte = new Border
            {
                Background = Ui.Brosse("#0FFFFFFF"), BorderBrush = Ui.Brosse("#24FFFFFF"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8)
            };
            // Four columns: capability badges, a fixed 14-pixel status dot, a star column that
            // takes the remaining width so name and details trim with an ellipsis, and the action
            // buttons sized to their content.
            var grille = new Grid();
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var capacites = new StackPanel
            {
                Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            // Each badge is drawn active only when its record was passed in; the tooltip states
            // which capability is present or missing.
            capacites.Children.Add(PastilleCapacite("B", bridge != null, "#11C562",
                bridge != null ? "Bridge : prise en main à distance" : "Pas de poste Bridge"));
            capacites.Children.Add(PastilleCapacite("E", eset != null, "#3B82F6",
                eset != null ? "ESET : supervision antivirus" : "Pas de supervision ESET"));
            Grid.SetColumn(capacites, 0);
            grille.Children.Add(capacites);

            // L'état : une prise en main en cours, sinon en ligne ou hors ligne pour Bridge ;
            // sinon ce que consigne ESET.
            string couleur, libelle;
            // At least one of bridge and eset must be non-null: this branch and the name below
            // dereference eset whenever bridge is null. A busy session wins over online state, so
            // a Bridge post with Occupe true shows "Prise en main en cours" whatever EnLigne says.
            if (bridge != null)
            {
                couleur = bridge.Occupe ? "#F0A52A" : bridge.EnLigne ? "#11C562" : "#5B6C80";
                libelle = bridge.Occupe ? "Prise en main en cours" : bridge.EnLigne ? "En ligne" : "Hors ligne";
            }
            else
            {
                // ESET precedence: Alerte, then ASurveiller, then EtatProtect equal to "ok".
                // Anything else falls to the same colour Bridge uses for offline.
                couleur = eset.Alerte ? "#E5484D" : eset.ASurveiller ? "#F0A52A"
                    : eset.EtatProtect == "ok" ? "#11C562" : "#5B6C80";
                libelle = eset.EtatLibelle;
            }
            var point = new Border
            {
                Width = 10, Height = 10, CornerRadius = new CornerRadius(5),
                VerticalAlignment = VerticalAlignment.Center, Background = Ui.Brosse(couleur), ToolTip = libelle
            };
            Grid.SetColumn(point, 1);
            grille.Children.Add(point);

            var centre = new StackPanel { Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            // With an ESET record the Bridge name is never consulted: Libelle, then Nom. Without
            // one, the Bridge name is used, or "Poste " plus the formatted number when the name is
            // empty. An empty result is shown as "(sans nom)".
            string nom = eset != null
                ? (eset.Libelle.Length > 0 ? eset.Libelle : eset.Nom)
                : (bridge.Nom.Length > 0 ? bridge.Nom : "Poste " + Ui.Formate(bridge.Numero));
            var titreLigne = new StackPanel { Orientation = Orientation.Horizontal };
            titreLigne.Children.Add(new TextBlock
            {
                Text = nom.Length > 0 ? nom : "(sans nom)", FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
            });
            // The warning glyph appears on Alerte or any problem count. Its tooltip gives the
            // count when positive, e.g. NbProblemes 3 gives "3 problème(s)", otherwise "Action
            // requise".
            if (eset != null && (eset.Alerte || eset.NbProblemes > 0))
            {
                titreLigne.Children.Add(new TextBlock
                {
                    Text = "⚠", Foreground = Ui.Brosse("#F0A52A"), FontSize = 14,
                    Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = eset.NbProblemes > 0 ? eset.NbProblemes + " problème(s)" : "Action requise"
                });
            }
            centre.Children.Add(titreLigne);

            var details = new List<string>();
            if (bridge != null)
            {
                // The own-machine check comes before Occupe and EnLigne, so the local post always
                // reads "ce poste-ci".
                details.Add(_c.EstMoi(bridge.Numero) ? "ce poste-ci"
                    : bridge.Occupe ? "prise en main en cours"
                    : bridge.EnLigne ? "en ligne" : "hors ligne");
            }
            if (eset != null)
            {
                details.Add(eset.EtatLibelle);
                // Trim removes the joining space when Os or OsVersion is empty; when both are
                // empty the item is skipped.
                string os = (eset.Os + " " + eset.OsVersion).Trim();
                if (os.Length > 0) details.Add(os);
                if (eset.IpLocale.Length > 0) details.Add(eset.IpLocale);
            }
            else if (bridge != null && bridge.Numero.Length > 0)
            {
                // The Bridge ID is only listed when there is no ESET record, since ESET details
                // already identify the machine.
                details.Add("ID " + Ui.Formate(bridge.Numero));
            }
            // If every detail is absent the list is empty and the line renders blank rather than
            // being omitted.
            centre.Children.Add(new TextBlock
            {
                Text = string.Join("  ·  ", details.ToArray()), Foreground = Ui.Brosse("#93A3B6"),
                FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis
            });
            if (eset != null && eset.AffecteA.Length > 0)
            {
                centre.Children.Add(new TextBlock
                {
                    Text = "Affecté à " + eset.AffecteA, Foreground = Ui.Brosse("#7E8EA0"),
                    FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }
            Grid.SetColumn(centre, 2);
            grille.Children.Add(centre);

            // Les actions : prendre la main là où Bridge expose le poste, inviter là où il
            // ne l'expose pas ; puis ce qui lie ou affecte le poste.
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // "Prendre la main" and "Inviter au Bridge" are mutually exclusive: invitation is only
            // offered for an ESET machine with no Bridge post.
            if (bridge != null)
            {
                // prenable requires all four conditions: online, Windows, not this machine, and no
                // session in progress.
                bool moi = _c.EstMoi(bridge.Numero);
                // Le bouton reste présent, avec un info-bulle qui dit pourquoi il est inactif.
                bool prenable = bridge.EnLigne && bridge.EstWindows && !moi && !bridge.Occupe;
                var prendre = new Button { Content = "Prendre la main", VerticalAlignment = VerticalAlignment.Center, IsEnabled = prenable };
                // The style follows enablement, so a disabled button never carries the primary
                // look.
                prendre.Style = (Style)Fen.FindResource(prenable ? "BtnPrimaire" : "BtnBase");
                // Tooltips are checked in the same order as the reasons for disabling, so only the
                // first failing reason is shown. An enabled button gets no tooltip.
                if (moi) prendre.ToolTip = "C'est ce poste-ci : vous ne pouvez pas en prendre la main";
                else if (!bridge.EstWindows) prendre.ToolTip = "Caisse Android : utilisez la console web";
                else if (!bridge.EnLigne) prendre.ToolTip = "Poste hors ligne";
                else if (bridge.Occupe) prendre.ToolTip = "Une prise en main est déjà en cours sur ce poste.";
                // The handler receives both the post and the button itself.
                prendre.Click += (s, e) => ConnecterPosteUi(bridge, prendre);
                actions.Children.Add(prendre);
            }
            else if (eset != null)
            {
                // A blank or whitespace-only client is passed to InviterPoste as null rather than
                // as an empty string.
                string clientParc = eset.Client.Trim().Length > 0 ? eset.Client.Trim() : null;
                var inviter = new Button
                {
                    Content = "Inviter au Bridge", Style = (Style)Fen.FindResource("BtnBase"),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "Envoyer un lien d'invitation pour installer Bridge sur cette machine"
                };
                inviter.Click += (s, e) => InviterPoste(clientParc);
                actions.Children.Add(inviter);
            }
            // The pencil depends only on the ESET record, whether or not a Bridge post is
            // attached; its tooltip reflects eset.Lie.
            if (eset != null)
            {
                var crayon = new Button
                {
                    Style = (Style)Fen.FindResource("BtnNu"), Width = 40, Height = 40,
                    Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    Content = new TextBlock
                    {
                        Text = "✎", FontSize = 16, Foreground = Ui.Brosse("#93A3B6"),
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                    },
                    ToolTip = eset.Lie ? "Modifier le lien Bridge / l'affectation" : "Lier à un poste Bridge / affecter"
                };
                crayon.Click += (s, e) => EditerPosteEsetUi(eset);
                actions.Children.Add(crayon);
            }
            Grid.SetColumn(actions, 3);
            grille.Children.Add(actions);

            carte.Child = grille;
            return carte;
        }

        // ------------------------------------------------------------------
        // Tickets support (onglet Support)
        // ------------------------------------------------------------------

        /// <summary>Les tickets support du compte, filtrés par le champ de recherche et rangés
        /// urgents en tête.</summary>
        private void RemplirTachesSupport(string q)
        {
            // q must be non-null and already lower-case: only the ticket text is lowered here, so
            // an upper-case letter in q never matches. An empty q keeps every ticket.
            var visibles = new List<TacheSupport>();
            foreach (var t in _tachesSupport)
            {
                if (q.Length > 0 && !(t.Titre + " " + t.ClientNom + " " + t.EtatLibelle + " " + t.Tenant)
                    .ToLowerInvariant().Contains(q)) continue;
                visibles.Add(t);
            }
            // Sort rank is 0 for Urgente, 1 for Haute and 2 otherwise; Urgente is tested first, so
            // a ticket flagged both counts as urgent. Within a rank, Date strings compare
            // ordinally with b before a, giving newest first. This matches chronological order
            // only for fixed-width ISO strings.
            visibles.Sort((a, b) =>
            {
                // Urgents d'abord, puis du plus récent au plus ancien.
                int rangA = a.Urgente ? 0 : a.Haute ? 1 : 2, rangB = b.Urgente ? 0 : b.Haute ? 1 : 2;
                // Ranks stay within 0..2, so the subtraction cannot overflow and its sign gives
                // the order.
                if (rangA != rangB) return rangA - rangB;
                return string.Compare(b.Date, a.Date, StringComparison.Ordinal);
            });
            // The heading shows the filtered count, not the total held in _tachesSupport.
            T("RepTitreDossier").Text = "Tickets  (" + visibles.Count + ")";
            StackPanel pile = E("RepListe") as StackPanel;
            // The list is rebuilt from scratch on each call. The "+ Nouveau ticket" button is
            // always added first, even when no ticket is visible.
            pile.Children.Clear();
            var bouton = new Button
            {
                Content = "+ Nouveau ticket", Style = (Style)Fen.FindResource("BtnPrimaire"),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12)
            };
            bouton.Click += (s, e) => CreerTicketUi();
            pile.Children.Add(bouton);
            foreach (TacheSupport t in visibles) pile.Children.Add(LigneTacheSupport(t));
            // The empty message tells the case of an account with no tickets apart from a search
            // that matched none.
            if (visibles.Count == 0)
                pile.Children.Add(new TextBlock
                {
                    Text = _tachesSupport.Count == 0 ? "Aucun ticket support pour ce compte." : "Aucun ticket ne correspond.",
                    Foreground = Ui.Brosse("#93A3B6"), FontSize = 13.5, Margin = new Thickness(2, 6, 0, 0)
                });
            // Hides the empty-state text and makes the list visible, whatever the result count.
            T("RepVide").Visibility = Visibility.Collapsed;
            E("RepListe").Visibility = Visibility.Visible;
        }

        /// <summary>Le dialogue de création : client, objet, description, urgence.</summary>
        private void CreerTicketUi()
        {
            // The combo below preselects index 0 and the create handler casts its selected item,
            // so at least one client must exist.
            if (_clientsSupport.Count == 0)
            {
                Toast("Aucun client supervisé : impossible de créer un ticket.", true);
                return;
            }
            // The style dictionary is merged into the dialog so that st[...] lookups and implicit
            // styles apply inside this separate window.
            ResourceDictionary st = Ui.Styles();
            var dlg = new Window
            {
                Width = 470, SizeToContent = SizeToContent.Height, Title = "Nouveau ticket",
                Owner = Fen, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                Background = Ui.Brosse("#0E1B27"), Foreground = Ui.Brosse("#EAF1F8"),
                FontFamily = Fen.FontFamily, FontSize = 14
            };
            dlg.Resources.MergedDictionaries.Add(st);
            var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            panel.Children.Add(new TextBlock { Text = "Nouveau ticket", Style = (Style)st["Titre2"],
                Margin = new Thickness(0, 0, 0, 12) });
            panel.Children.Add(new TextBlock { Text = "Client", Style = (Style)st["Petit"], Margin = new Thickness(0, 0, 0, 4) });
            // Sorting a copy leaves the order of _clientsSupport unchanged for other users of that
            // list.
            var clients = new List<ClientSupport>(_clientsSupport);
            clients.Sort((a, b) => string.Compare(a.Nom, b.Nom, StringComparison.CurrentCultureIgnoreCase));
            var combo = new ComboBox { Margin = new Thickness(0, 0, 0, 12), Foreground = Ui.Brosse("#EAF1F8") };
            // Each item's Tag keeps the ClientSupport object, read back when the ticket is
            // created. The tenant is appended to the label only when present.
            foreach (ClientSupport c in clients)
                combo.Items.Add(new ComboBoxItem
                {
                    Content = c.Nom + (c.Tenant.Length > 0 ? "  ·  " + c.Tenant : ""), Tag = c
                });
            // The first client in name order is preselected, so SelectedItem is set unless the
            // user clears it.
            combo.SelectedIndex = 0;
            panel.Children.Add(combo);
            panel.Children.Add(new TextBlock { Text = "Objet", Style = (Style)st["Petit"], Margin = new Thickness(0, 0, 0, 4) });
            var champObjet = new TextBox { Style = (Style)st["ChampTexte"], MaxLength = 200,
                Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(champObjet);
            panel.Children.Add(new TextBlock { Text = "Description", Style = (Style)st["Petit"], Margin = new Thickness(0, 0, 0, 4) });
            var champDesc = new TextBox { Style = (Style)st["ChampTexte"], MaxLength = 4000,
                Margin = new Thickness(0, 0, 0, 12), AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap, MinHeight = 70, VerticalContentAlignment = VerticalAlignment.Top };
            panel.Children.Add(champDesc);
            // Le choix de l'urgence, en pastilles cliquables.
            panel.Children.Add(new TextBlock { Text = "Urgence", Style = (Style)st["Petit"], Margin = new Thickness(0, 0, 0, 4) });
            // A one-element array lets the chip click lambdas write the chosen urgency and the
            // worker thread read it later. A plain local string could not be changed that way from
            // inside them.
            string[] urg = { "normale" };
            var pileUrg = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
            string[] choix = { "normale", "haute", "urgente" };
            var puces = new Button[3];
            for (int i = 0; i < 3; i++)
            {
                // u is copied per iteration because the click lambda would otherwise capture the
                // shared loop variable i, which ends at 3.
                string u = choix[i];
                var b = new Button
                {
                    Style = (Style)Fen.FindResource("BtnPlat"),
                    Content = char.ToUpper(u[0]) + u.Substring(1),
                    Height = 34, Width = 120, Margin = new Thickness(i == 0 ? 0 : 6, 0, 0, 0)
                };
                b.Click += (s, e) =>
                {
                    urg[0] = u;
                    // All three chips are repainted on each click so the previous choice loses its
                    // highlight.
                    for (int k = 0; k < 3; k++) PeindrePuce(puces[k], choix[k], urg[0]);
                };
                puces[i] = b;
                pileUrg.Children.Add(b);
            }
            // Initial paint with "normale" highlighted, matching urg's starting value.
            for (int i = 0; i < 3; i++) PeindrePuce(puces[i], choix[i], urg[0]);
            panel.Children.Add(pileUrg);
            var msg = new TextBlock { Style = (Style)st["Erreur"], Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
            panel.Children.Add(msg);
            var actions = new Grid();
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            var annuler = new Button { Content = "Annuler", Style = (Style)st["BtnBase"] };
            var ok = new Button { Content = "Créer le ticket", Style = (Style)st["BtnPrimaire"] };
            Grid.SetColumn(annuler, 0);
            Grid.SetColumn(ok, 2);
            actions.Children.Add(annuler);
            actions.Children.Add(ok);
            panel.Children.Add(actions);
            annuler.Click += (s, e) => dlg.Close();
            // Only the trimmed subject is required. The description is sent as typed, untrimmed,
            // and may be empty.
            ok.Click += (s, e) =>
            {
                string titre = champObjet.Text.Trim();
                if (titre.Length == 0)
                {
                    msg.Text = "Donnez un objet au ticket.";
                    msg.Visibility = Visibility.Visible;
                    return;
                }
                // Control values are read here, on the UI thread, because the worker thread below
                // must not touch WPF controls.
                ClientSupport c = (ClientSupport)((ComboBoxItem)combo.SelectedItem).Tag;
                string desc = champDesc.Text;
                // Disabling the button blocks a second submission until the result comes back. The
                // failure path re-enables it.
                ok.IsEnabled = false;
                // The network call runs off the UI thread, so the modal dialog stays responsive
                // while the ticket is sent.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    string erreur;
                    // Contract: an empty string means success and any other text is the error to
                    // show. An exception becomes a message holding only its type name.
                    try { erreur = _c.Operateur.CreerTicketSupport(c.IdGs, c.IdClient, titre, desc, urg[0]); }
                    catch (Exception ex) { erreur = "Création impossible : " + ex.GetType().Name; }
                    try
                    {
                        // BeginInvoke brings the result back to the UI thread, where closing the
                        // dialog and updating controls are allowed.
                        Fen.Dispatcher.BeginInvoke((Action)delegate
                        {
                            // On success the dialog closes before ChargerRepertoire reloads, then
                            // a toast confirms. On failure the dialog stays open with the message
                            // under the urgency chips.
                            if (erreur.Length == 0)
                            {
                                dlg.Close();
                                ChargerRepertoire();
                                Toast("Ticket créé.", false);
                            }
                            else
                            {
                                ok.IsEnabled = true;
                                msg.Text = erreur;
                                msg.Visibility = Visibility.Visible;
                            }
                        });
                    }
                    catch { }
                });
            };
            // The window has no system frame because WindowStyle is None, so this border provides
            // its visible edge.
            dlg.Content = new Border { BorderBrush = Ui.Brosse("#24FFFFFF"), BorderThickness = new Thickness(1), Child = panel };
            // ShowDialog blocks until the dialog closes. Meanwhile the worker's BeginInvoke
            // callbacks still run through the dispatcher loop.
            dlg.ShowDialog();
        }

        /// <summary>Colore une puce d'urgence selon qu'elle est choisie.</summary>
        private void PeindrePuce(Button b, string valeur, string choisi)
        {
            // Only the chosen chip gets its urgency colour on text and border. The others share a
            // neutral grey, and any value other than "urgente" or "haute" uses the "normale"
            // colour.
            bool actif = valeur == choisi;
            string c = valeur == "urgente" ? "#E5484D" : valeur == "haute" ? "#F0A52A" : "#11C562";
            b.Foreground = Ui.Brosse(actif ? c : "#93A3B6");
            b.BorderBrush = Ui.Brosse(actif ? c : "#24FFFFFF");
            // The border thickness is set on each repaint, so the very first call also gives the
            // chip a visible outline.
            b.BorderThickness = new Thickness(1);
        }

        /// <summary>Une ligne de ticket : urgence en point, client, état et date.</summary>
        private FrameworkElement LigneTacheSupport(TacheSupport t)
        {
            var carte = new Border
            {
                Background = Ui.Brosse("#0FFFFFFF"), BorderBrush = Ui.Brosse("#24FFFFFF"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8)
            };
            var grille = new Grid();
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Same Urgente-then-Haute precedence as the sort, with a neutral colour for normal
            // tickets.
            string couleur = t.Urgente ? "#E5484D" : t.Haute ? "#F0A52A" : "#5B6C80";
            // Top alignment with a 5-pixel offset keeps the dot beside the title line when the row
            // grows to two lines.
            var point = new Border
            {
                Width = 10, Height = 10, CornerRadius = new CornerRadius(5),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 5, 0, 0),
                Background = Ui.Brosse(couleur), ToolTip = "Urgence : " + (t.Urgence.Length > 0 ? t.Urgence : "normale")
            };
            Grid.SetColumn(point, 0);
            grille.Children.Add(point);
            var centre = new StackPanel { Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            var titreLigne = new StackPanel { Orientation = Orientation.Horizontal };
            titreLigne.Children.Add(new TextBlock
            {
                Text = t.Titre.Length > 0 ? t.Titre : "(sans titre)", FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
            });
            // The dot marks tickets with an unread message, shown after the title.
            if (t.MsgNouveau)
                titreLigne.Children.Add(new TextBlock
                {
                    Text = "●", Foreground = Ui.Brosse("#11C562"), FontSize = 11,
                    Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = "Nouveau message"
                });
            centre.Children.Add(titreLigne);
            var details = new List<string>();
            if (t.ClientNom.Length > 0) details.Add(t.ClientNom);
            if (t.EtatLibelle.Length > 0) details.Add(t.EtatLibelle);
            // Normal urgency is left out of the details; only other non-empty values are listed.
            if (t.Urgence.Length > 0 && t.Urgence != "normale") details.Add("urgence " + t.Urgence);
            if (t.AMoi) details.Add("affecté à moi");
            centre.Children.Add(new TextBlock
            {
                Text = string.Join("  ·  ", details.ToArray()),
                Foreground = Ui.Brosse(t.Urgente ? "#F0A52A" : "#93A3B6"),
                FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis
            });
            Grid.SetColumn(centre, 1);
            grille.Children.Add(centre);
            var droite = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            droite.Children.Add(new TextBlock
            {
                Text = VueCourte(t.Date), Foreground = Ui.Brosse("#93A3B6"), FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Right
            });
            Grid.SetColumn(droite, 2);
            grille.Children.Add(droite);
            carte.Child = grille;
            return carte;
        }

        /// <summary>Date/heure ISO en vue courte, pour une ligne compacte.</summary>
        private static string VueCourte(string iso)
        {
            DateTime d;
            // TryParse uses the current culture and returns false for null, empty or malformed
            // text, giving "—". A parsed value shows as two-digit day/month followed by 24-hour
            // time, with no year.
            return DateTime.TryParse(iso, out d) ? d.ToString("dd/MM HH:mm") : "—";
        }
    }
}
