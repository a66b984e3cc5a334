/*
 * Builds the ESET supervision part of the main window: one card per supervised machine, a
 * remote-control action for machines linked to a Bridge station, an edit dialog for a machine's
 * display name, Bridge link and assignee, and a dialog that attaches the local station to a
 * supervised machine or to a client group. Server calls through _c.Operateur run on thread-pool
 * workers, and their results come back through Fen.Dispatcher.BeginInvoke, where buttons are
 * re-enabled, messages shown and local objects updated. The edit dialog refreshes the list with
 * RemplirRepertoire, while the attach dialog and VerifierRattachement set _rattachementFait and
 * the visibility of BandeauRattacher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TordaRa
{
    internal sealed partial class FenetrePrincipale
    {
        // ============================================================================
        //  Supervision ESET — une ligne par poste
        // ============================================================================

        private FrameworkElement LignePosteEset(PosteEset p)
        {
            // Returns the card for one supervised machine, laid out as a four-column grid: status
            // dot, name and details, last-seen time, then action buttons.
            var carte = new Border
            {
                Background = Ui.Brosse("#0FFFFFFF"),
                BorderBrush = Ui.Brosse("#24FFFFFF"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };
            var g = new Grid();
            // The first column is a fixed 14 px for the 10 px dot. The star column takes the
            // remaining width so long text trims with an ellipsis, and the two Auto columns size
            // to the last-seen text and the buttons.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Point d'etat (alerte = rouge ; a surveiller = orange ; protege = vert).
            string coul = p.Alerte ? "#E5484D" : (p.ASurveiller ? "#F0A52A" : (p.EtatProtect == "ok" ? "#11C562" : "#5B6C80"));
            // The colour tests run in order, so an alert wins over the watch flag: Alerte gives
            // red even when ASurveiller is also true. Grey is used only when neither flag is set
            // and EtatProtect is not exactly "ok".
            var point = new Border
            {
                Width = 10, Height = 10, CornerRadius = new CornerRadius(5),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Ui.Brosse(coul),
                ToolTip = p.EtatLibelle
            };
            Grid.SetColumn(point, 0);
            g.Children.Add(point);

            // Centre : nom + meta. Le nom personnalise (s'il y en a un) reste affiche, la
            // machine d'ESET vient dans la meta.
            var centre = new StackPanel { Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            var ligneNom = new StackPanel { Orientation = Orientation.Horizontal };
            ligneNom.Children.Add(new TextBlock
            {
                Text = p.Libelle.Length > 0 ? p.Libelle : "(sans nom)",
                FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            });
            // The warning sign appears when Alerte is set or NbProblemes is positive. Its tooltip
            // gives the count when there is one, so an alert with zero problems reads "Action
            // requise" and 3 problems read "3 problème(s)".
            if (p.Alerte || p.NbProblemes > 0)
            {
                ligneNom.Children.Add(new TextBlock
                {
                    Text = "⚠", Foreground = Ui.Brosse("#F0A52A"), FontSize = 14,
                    Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = p.NbProblemes > 0 ? p.NbProblemes + " problème(s)" : "Action requise"
                });
            }
            centre.Children.Add(ligneNom);

            // Meta line parts are joined by a spaced middle dot; EtatLibelle is always included,
            // and the other parts only when non-empty.
            var bits = new List<string>();
            // Example: with NomPerso "Caisse 1" and Nom "PC-07", "PC-07" is added here; with an
            // empty NomPerso nothing is added.
            if (p.NomPerso.Length > 0 && p.Nom.Length > 0) bits.Add(p.Nom);
            if (p.Client.Length > 0) bits.Add(p.Client);
            bits.Add(p.EtatLibelle);
            // Os and OsVersion are joined and then trimmed, so an empty version leaves "Windows"
            // without a trailing space, and both empty leave nothing to add.
            string os = (p.Os + " " + p.OsVersion).Trim();
            if (os.Length > 0) bits.Add(os);
            centre.Children.Add(new TextBlock
            {
                Text = string.Join("  ·  ", bits.ToArray()),
                Foreground = Ui.Brosse("#93A3B6"), FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            // Infos materielles et affectation.
            var infos = new List<string>();
            // A DisqueGo of zero or less counts as unknown and is left out; the whole second line
            // is skipped when every part is empty.
            if (p.IpLocale.Length > 0) infos.Add(p.IpLocale);
            if (p.Cpu.Length > 0) infos.Add(p.Cpu);
            if (p.DisqueGo > 0) infos.Add(p.DisqueGo + " Go");
            if (p.AffecteA.Length > 0) infos.Add(p.AffecteA);
            if (infos.Count > 0)
            {
                centre.Children.Add(new TextBlock
                {
                    Text = string.Join("  ·  ", infos.ToArray()),
                    Foreground = Ui.Brosse("#7E8EA0"), FontSize = 11.5,
                    TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0)
                });
            }
            Grid.SetColumn(centre, 1);
            g.Children.Add(centre);

            // Droite : derniere remontee de la machine.
            var droite = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            droite.Children.Add(new TextBlock
            {
                Text = "Vu", Foreground = Ui.Brosse("#5B6C80"), FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right
            });
            // Muet turns the date red and adds a tooltip; the text itself comes from VueCourte
            // applied to DerniereVue.
            droite.Children.Add(new TextBlock
            {
                Text = VueCourte(p.DerniereVue),
                Foreground = Ui.Brosse(p.Muet ? "#E5484D" : "#93A3B6"), FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Right,
                ToolTip = p.Muet ? "Muet depuis plus d'une semaine" : null
            });
            Grid.SetColumn(droite, 2);
            g.Children.Add(droite);

            var boutons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            // Remote control is offered only when Lie is set. The button is passed along so
            // PrendreMainEset can disable it during the attempt.
            if (p.Lie)
            {
                var prendre = new Button { Content = "Prendre la main", Style = (Style)Fen.FindResource("BtnPrimaire"), VerticalAlignment = VerticalAlignment.Center };
                prendre.Click += (a, e) => PrendreMainEset(p, prendre);
                boutons.Children.Add(prendre);
            }
            // The edit button is always present; its tooltip switches between editing an existing
            // link and creating one.
            var edit = new Button
            {
                Style = (Style)Fen.FindResource("BtnNu"), Width = 40, Height = 40, Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Content = new TextBlock { Text = "✎", FontSize = 16, Foreground = Ui.Brosse("#93A3B6"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                ToolTip = p.Lie ? "Modifier le lien Bridge / l'affectation" : "Lier à un poste Bridge / affecter"
            };
            // The handlers capture p itself, so the dialog's edits land on the same object this
            // card was built from.
            edit.Click += (a, e) => EditerPosteEsetUi(p);
            boutons.Children.Add(edit);
            Grid.SetColumn(boutons, 3);
            g.Children.Add(boutons);

            carte.Child = g;
            return carte;
        }

        /// <summary>Connexion distante a partir de la ligne d'un poste Bridge lie.</summary>
        private void PrendreMainEset(PosteEset p, Button bouton)
        {
            // Clears any earlier message first, so a stale error from a previous attempt does not
            // stay next to this one.
            T("RepErreur").Text = "";
            // Refuses the station's own number before any network call; in that case the button is
            // left enabled.
            if (_c.EstMoi(p.BridgeNumero)) { T("RepErreur").Text = "C'est ce poste-ci : vous ne pouvez pas en prendre la main."; return; }
            // Stays disabled until the worker's result is posted back, which prevents a second
            // attempt while one is running.
            bouton.IsEnabled = false;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string erreur;
                try
                {
                    // ConnexionRapide is called with an empty second argument; the reply's Statut,
                    // Type, Ticket and Erreur select one of four outcomes.
                    var r = _c.Operateur.ConnexionRapide(p.BridgeNumero, "");
                    // Only a 200 status of type "poste" with a non-empty ticket opens a viewer. A
                    // "poste" reply without a ticket falls through to the generic error branch.
                    if (r.Statut == 200 && r.Type == "poste" && r.Ticket.Length > 0)
                    {
                        // The viewer title is the display name, or "Poste " followed by the
                        // formatted Bridge number when Libelle is empty.
                        _c.Fenetres.OuvrirVisionneuseParTicket(p.BridgeNumero,
                            p.Libelle.Length > 0 ? p.Libelle : "Poste " + Ui.Formate(p.BridgeNumero),
                            r.Ticket, "", false);
                        // An empty string means success and leaves the error area empty.
                        erreur = "";
                    }
                    else if (r.Type == "code")
                    {
                        erreur = "Le poste Bridge lié est en mode invité : connectez-vous avec son ID et le mot de passe affiché.";
                    }
                    else if (r.Type == "android")
                    {
                        erreur = "Le poste lié est une caisse Android : utilisez la console web.";
                    }
                    else erreur = r.Erreur.Length > 0 ? r.Erreur : "Le poste Bridge lié ne répond pas (vérifiez le numéro).";
                }
                catch (Exception ex) { erreur = "Connexion impossible : " + ex.GetType().Name; }
                // Posting back is wrapped so an exception from BeginInvoke does not escape the
                // worker thread.
                try
                {
                    Fen.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Runs on the UI thread. The button is re-enabled in every outcome, and
                        // only a non-empty error is written.
                        bouton.IsEnabled = true;
                        if (erreur.Length > 0) T("RepErreur").Text = erreur;
                    }));
                }
                catch { }
            });
        }

        /// <summary>Nom personnalise + lien vers le poste Bridge et l'affectation.</summary>
        private void EditerPosteEsetUi(PosteEset p)
        {
            // Builds a modal dialog for the editable fields of one machine. Ui.Styles() supplies
            // the named styles used below, merged into the dialog's own resources.
            var styles = Ui.Styles();
            var dlg = new Window
            {
                Width = 470, SizeToContent = SizeToContent.Height, Title = "Poste supervisé",
                Owner = Fen, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                Background = Ui.Brosse("#0E1B27"), Foreground = Ui.Brosse("#EAF1F8"),
                FontFamily = Fen.FontFamily, FontSize = 14
            };
            dlg.Resources.MergedDictionaries.Add(styles);
            var panneau = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            panneau.Children.Add(new TextBlock { Text = p.Libelle.Length > 0 ? p.Libelle : "Poste supervisé", Style = (Style)styles["Titre2"], Margin = new Thickness(0, 0, 0, 2) });
            panneau.Children.Add(new TextBlock
            {
                Text = "Les informations ESET (OS, IP, état de protection) viennent de la supervision et sont en lecture seule. " +
                       "Vous pouvez donner un nom lisible à ce poste, le lier à un poste Bridge et l'affecter à une personne.",
                Style = (Style)styles["Petit"], Margin = new Thickness(0, 0, 0, 14), TextWrapping = TextWrapping.Wrap
            });
            panneau.Children.Add(new TextBlock { Text = "Nom affiché — laissez vide pour garder le nom de la machine" + (p.Nom.Length > 0 ? " (" + p.Nom + ")" : ""), Style = (Style)styles["Petit"], Margin = new Thickness(0, 0, 0, 4) });
            // Prefilled with the current custom name. An empty value on save is sent as an empty
            // name.
            var tbNom = new TextBox { Style = (Style)styles["ChampTexte"], MaxLength = 80, Text = p.NomPerso, Margin = new Thickness(0, 0, 0, 12) };
            panneau.Children.Add(tbNom);
            panneau.Children.Add(new TextBlock { Text = "Poste Bridge lié — identifiant à 9 chiffres (vide = aucun lien)", Style = (Style)styles["Petit"], Margin = new Thickness(0, 0, 0, 4) });
            // Prefilled with Ui.Formate of the current Bridge number. On save, only the result of
            // Ui.Chiffres on this text is checked and sent.
            var tbBridge = new TextBox { Style = (Style)styles["ChampTexte"], MaxLength = 11, Text = Ui.Formate(p.BridgeNumero), Margin = new Thickness(0, 0, 0, 12) };
            panneau.Children.Add(tbBridge);
            panneau.Children.Add(new TextBlock { Text = "Affecté à", Style = (Style)styles["Petit"], Margin = new Thickness(0, 0, 0, 4) });
            var tbAff = new TextBox { Style = (Style)styles["ChampTexte"], MaxLength = 190, Text = p.AffecteA, Margin = new Thickness(0, 0, 0, 16) };
            panneau.Children.Add(tbAff);
            // Collapsed until a validation or server error needs showing.
            var msg = new TextBlock { Style = (Style)styles["Erreur"], Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
            panneau.Children.Add(msg);
            var pied = new Grid();
            pied.ColumnDefinitions.Add(new ColumnDefinition());
            pied.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            pied.ColumnDefinitions.Add(new ColumnDefinition());
            var annuler = new Button { Content = "Annuler", Style = (Style)styles["BtnBase"] };
            var ok = new Button { Content = "Enregistrer", Style = (Style)styles["BtnPrimaire"] };
            Grid.SetColumn(annuler, 0); Grid.SetColumn(ok, 2);
            pied.Children.Add(annuler); pied.Children.Add(ok);
            panneau.Children.Add(pied);
            annuler.Click += delegate { dlg.Close(); };
            ok.Click += delegate
            {
                // Le nom et le lien sont enregistres l'un apres l'autre, et le dialogue
                // ne se ferme que si les deux ont abouti.
                string bridge = Ui.Chiffres(tbBridge.Text);
                // Accepts either no number at all, which removes the link, or exactly nine. A
                // length of 8 or 10 shows the message and keeps the dialog open without any server
                // call.
                if (bridge.Length != 0 && bridge.Length != 9)
                {
                    msg.Text = "L'identifiant Bridge comporte 9 chiffres (ou laissez vide pour dissocier)."; msg.Visibility = Visibility.Visible; return;
                }
                string affecte = tbAff.Text.Trim();
                string nom = tbNom.Text.Trim();
                // The link call is made only when the number or the assignee differs from what p
                // holds; the name is always sent. Example: changing only the name leaves
                // editerPoste false, okEdit stays true and a single server call is made.
                bool editerPoste = bridge != p.BridgeNumero || affecte != p.AffecteA;
                // Disabled while the worker runs, so Save cannot queue a second pair of calls.
                ok.IsEnabled = false;
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    bool okNom;
                    // Each call is wrapped on its own, so a throw counts as a refusal for that
                    // part only and the second call still runs.
                    try { okNom = _c.Operateur.DefinirNomSupport(p.IdGs, p.Uuid, nom); }
                    catch { okNom = false; }
                    bool okEdit = true;
                    if (editerPoste)
                    {
                        try { okEdit = _c.Operateur.EditerPosteSupport(p.IdGs, p.Uuid, bridge, affecte); }
                        catch { okEdit = false; }
                    }
                    try
                    {
                        Fen.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // p is updated on the UI thread, only for the parts the server
                            // accepted, before the list is rebuilt from it.
                            if (okNom) p.NomPerso = nom;
                            if (okEdit) { if (editerPoste) { p.BridgeNumero = bridge; p.AffecteA = affecte; } }
                            // Full success closes the dialog, rebuilds the list and shows a toast.
                            // Otherwise the dialog stays open with Save re-enabled.
                            if (okNom && okEdit) { dlg.Close(); RemplirRepertoire(); Toast("Poste mis à jour.", false); }
                            else if (okNom && !okEdit)
                            {
                                ok.IsEnabled = true;
                                // Le nom est passe, mais le lien a echoue : on rafraichit la liste.
                                RemplirRepertoire();
                                msg.Text = "Nom enregistré. Le lien Bridge / l'affectation n'a pas pu l'être (accès par invitation, ou refusé)."; msg.Visibility = Visibility.Visible;
                            }
                            else { ok.IsEnabled = true; msg.Text = "Enregistrement refusé."; msg.Visibility = Visibility.Visible; }
                        }));
                    }
                    catch { }
                });
            };
            dlg.Content = new Border { BorderBrush = Ui.Brosse("#24FFFFFF"), BorderThickness = new Thickness(1), Child = panneau };
            // Blocks until Cancel or a full success closes the window. Results posted from the
            // worker are processed meanwhile by the dialog's message loop.
            dlg.ShowDialog();
        }

        /// <summary>
        /// Checks in the background whether any supervised machine already carries this Bridge
        /// number. If one does, it marks the attachment as done and hides BandeauRattacher. No
        /// match, or a failed call, changes nothing, so the banner keeps whatever visibility it
        /// had.
        /// </summary>
        private void VerifierRattachement(string numero)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                bool connu = false;
                try
                {
                    foreach (var p in _c.Operateur.PostesSupport())
                    {
                        // Uses an exact string comparison with the given number, and the scan
                        // stops at the first match.
                        if (p.BridgeNumero == numero) { connu = true; break; }
                    }
                }
                catch { }
                if (!connu) return;
                try
                {
                    Fen.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _rattachementFait = true;
                        E("BandeauRattacher").Visibility = Visibility.Collapsed;
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Opens a dialog that attaches the local Bridge station either to one supervised machine
        /// or to a client group. The machine and client lists load in the background while the
        /// dialog is already shown, and the lambdas below redraw the choice list and button states
        /// from shared local state.
        /// </summary>
        private void RattacherSupervisionUi()
        {
            string numero = Identifiant();
            // Requires _c.Hote and a nine-character identifier. Otherwise only an error toast is
            // shown and no dialog opens.
            if (!_c.Hote || numero.Length != 9) { Toast("Mettez d'abord ce poste en service.", true); return; }
            var styles = Ui.Styles();
            var dlg = new Window
            {
                Width = 520, SizeToContent = SizeToContent.Height, MaxHeight = 640,
                Title = "Rattacher à la supervision", Owner = Fen, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                Background = Ui.Brosse("#0E1B27"), Foreground = Ui.Brosse("#EAF1F8"),
                FontFamily = Fen.FontFamily, FontSize = 14
            };
            dlg.Resources.MergedDictionaries.Add(styles);
            var panneau = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            panneau.Children.Add(new TextBlock { Text = "Rattacher ce poste à la supervision", Style = (Style)styles["Titre2"], Margin = new Thickness(0, 0, 0, 2) });
            panneau.Children.Add(new TextBlock
            {
                Text = "Ce poste (ID " + Ui.Formate(numero) + ") : reliez-le à sa machine supervisée (ESET), ou — s'il n'est pas encore supervisé — affectez-le à un client.",
                Style = (Style)styles["Petit"], Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap
            });

            // Choix du mode : machine supervisee par defaut, affectation client en repli.
            bool[] modeMachine = { true };
            // The two mode buttons swap between BtnPrimaire and BtnBase in majBoutons to show
            // which mode is active.
            var btnModeM = new Button { Content = "Machine supervisée", Style = (Style)styles["BtnBase"] };
            var btnModeC = new Button { Content = "Affecter à un client", Style = (Style)styles["BtnBase"] };
            var modes = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            modes.ColumnDefinitions.Add(new ColumnDefinition());
            modes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            modes.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(btnModeM, 0); Grid.SetColumn(btnModeC, 2);
            modes.Children.Add(btnModeM); modes.Children.Add(btnModeC);
            panneau.Children.Add(modes);

            var recherche = new TextBox { Style = (Style)styles["ChampTexte"], Margin = new Thickness(0, 0, 0, 10) };
            panneau.Children.Add(recherche);
            var etat = new TextBlock { Text = "Chargement…", Style = (Style)styles["Petit"], Margin = new Thickness(2, 0, 0, 8) };
            panneau.Children.Add(etat);
            var scroll = new ScrollViewer { MaxHeight = 280, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var liste = new StackPanel();
            scroll.Content = liste;
            panneau.Children.Add(scroll);
            var msg = new TextBlock { Style = (Style)styles["Erreur"], Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
            panneau.Children.Add(msg);

            var pied = new Grid { Margin = new Thickness(0, 16, 0, 0) };
            pied.ColumnDefinitions.Add(new ColumnDefinition());
            pied.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            pied.ColumnDefinitions.Add(new ColumnDefinition());
            var annuler = new Button { Content = "Annuler", Style = (Style)styles["BtnBase"] };
            // Starts disabled. majBoutons enables it only once the active mode has a selection,
            // which is why the Rattacher handler reads selM[0] or selC[0] without a null check.
            var ok = new Button { Content = "Rattacher", Style = (Style)styles["BtnPrimaire"], IsEnabled = false };
            Grid.SetColumn(annuler, 0); Grid.SetColumn(ok, 2);
            pied.Children.Add(annuler); pied.Children.Add(ok);
            panneau.Children.Add(pied);
            annuler.Click += delegate { dlg.Close(); };

            // These empty lists are replaced once loading finishes. The lambdas capture the
            // variables rather than the lists, so after the reassignment they see the loaded data.
            var machines = new List<PosteEset>();
            var clients = new List<ClientSupport>();
            // Like modeMachine, selM and selC are one-element arrays holding the current machine
            // and client selections, shared by every lambda below; null means nothing is chosen.
            var selM = new PosteEset[1];
            var selC = new ClientSupport[1];
            // The local computer name is used as the group argument in machine mode and is passed
            // to LierPosteSupport in both modes.
            string machineLocale = Environment.MachineName;

            // Builds one clickable row. A selected row gets a green tint and border, and the
            // subtitle line is omitted when empty.
            System.Func<string, string, bool, Border> ligneChoix = (titre, sous, choisi) =>
            {
                var carte = new Border
                {
                    Background = Ui.Brosse(choisi ? "#2611C562" : "#0FFFFFFF"),
                    BorderBrush = Ui.Brosse(choisi ? "#8011C562" : "#24FFFFFF"),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 6),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                var sp = new StackPanel();
                sp.Children.Add(new TextBlock { Text = titre, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
                if (!string.IsNullOrEmpty(sous))
                    sp.Children.Add(new TextBlock { Text = sous, Foreground = Ui.Brosse("#93A3B6"), FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis });
                carte.Child = sp;
                return carte;
            };

            // Recomputes the mode buttons' styles and whether Rattacher is enabled; it is called
            // after every change of mode, selection or loaded data.
            Action majBoutons = () =>
            {
                btnModeM.Style = (Style)styles[modeMachine[0] ? "BtnPrimaire" : "BtnBase"];
                btnModeC.Style = (Style)styles[modeMachine[0] ? "BtnBase" : "BtnPrimaire"];
                ok.IsEnabled = modeMachine[0] ? selM[0] != null : selC[0] != null;
            };
            // Declared as null first so the lambda can call itself: clicking a row changes the
            // selection and then redraws the whole list.
            Action redessiner = null;
            redessiner = () =>
            {
                liste.Children.Clear();
                bool machine = modeMachine[0];
                etat.Text = machine
                    ? (machines.Count == 0 ? "Aucune machine supervisée ne porte encore cet ID."
                       : "Choisissez la machine supervisée à lier à ce poste :")
                    : (clients.Count == 0 ? "Aucun client supervisé disponible."
                       : "Aucun handshake détecté visuellement. Attention : si la machine ne se remonte pas dans ESET, l'ajout au groupe statique ne sert à rien — elle n'apparaîtra pas dans le rapport. Vérifiez l'agent ESET de la caisse.");
                // The filter is trimmed and lower-cased; an empty filter shows every entry up to
                // the row limit.
                string filtre = (recherche.Text ?? "").Trim().ToLowerInvariant();
                if (machine)
                {
                    int n = 0;
                    foreach (var m in machines)
                    {
                        // In machine mode the filter is a substring match on name, custom name,
                        // OS, version and local IP together. For example, "192.168" matches any
                        // machine whose IP contains it.
                        string bits = ((m.Nom + " " + (m.NomPerso ?? "")) + " " + m.Os + " " + m.OsVersion + " " + m.IpLocale).ToLowerInvariant();
                        if (filtre.Length > 0 && bits.IndexOf(filtre) < 0) continue;
                        // The display name prefers the custom name, then the machine name, then
                        // "(sans nom)".
                        string nomAff = (m.NomPerso ?? "").Length > 0 ? m.NomPerso : (m.Nom != "" ? m.Nom : "(sans nom)");
                        string client = m.Client.Length > 0 ? m.Client : "Bridge — sans client";
                        var ligne = ligneChoix(nomAff, client + "  ·  " + m.EtatLibelle, m == selM[0]);
                        // The row keeps only the Uuid. On click it looks the machine up again and
                        // selects the first entry in machines with that Uuid.
                        string uuid = m.Uuid;
                        ligne.MouseLeftButtonDown += (a, e) =>
                        {
                            foreach (var x in machines) if (x.Uuid == uuid) { selM[0] = x; break; }
                            majBoutons(); redessiner();
                        };
                        liste.Children.Add(ligne);
                        // At most 60 machine rows are drawn. The 60th is followed by a hint to
                        // narrow the search, and matching rows beyond it are never built.
                        if (++n >= 60) { liste.Children.Add(new TextBlock { Text = "Affinez la recherche pour en voir davantage.", Style = (Style)styles["Petit"] }); break; }
                    }
                }
                else
                {
                    int n = 0;
                    foreach (var c in clients)
                    {
                        // Clients are filtered on their name only.
                        string bits = c.Nom.ToLowerInvariant();
                        if (filtre.Length > 0 && bits.IndexOf(filtre) < 0) continue;
                        var ligne = ligneChoix(c.Nom, "Groupe rootGroup/" + c.Groupe, c == selC[0]);
                        var capture = c;
                        // capture holds this iteration's client for the click handler, which
                        // selects it and redraws.
                        ligne.MouseLeftButtonDown += (a, e) => { selC[0] = capture; majBoutons(); redessiner(); };
                        liste.Children.Add(ligne);
                        // Client rows also stop at 60, but without the hint line.
                        if (++n >= 60) break;
                    }
                }
            };

            // Typing redraws immediately. Switching mode clears the search, which redraws through
            // TextChanged when the box held text, before the explicit redraw.
            recherche.TextChanged += (a, e) => redessiner();
            btnModeM.Click += (a, e) => { modeMachine[0] = true; recherche.Clear(); majBoutons(); redessiner(); };
            btnModeC.Click += (a, e) => { modeMachine[0] = false; recherche.Clear(); majBoutons(); redessiner(); };

            ok.Click += delegate
            {
                // The arguments depend on the mode. A machine sends its ESET name, the local
                // computer name as group, and its Uuid and IdGs. A client sends its name and
                // Groupe, with an empty Uuid and IdGs 0.
                bool machine = modeMachine[0];
                string nom = machine ? selM[0].Nom : selC[0].Nom;
                string groupe = machine ? machineLocale : selC[0].Groupe;
                string uuid = machine ? selM[0].Uuid : "";
                long idGs = machine ? selM[0].IdGs : 0;
                // Save is disabled and any earlier error hidden while both calls run.
                ok.IsEnabled = false; msg.Visibility = Visibility.Collapsed;
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    bool okGroupe;
                    try
                    {
                        okGroupe = _c.Operateur.AjouterMachineAuGroupe(nom, groupe);
                    }
                    catch { okGroupe = false; }
                    // Le lien machine est enregistre independamment du groupe.
                    bool okLien = false;
                    // LierPosteSupport is called in both modes, even when the group call failed.
                    try { okLien = _c.Operateur.LierPosteSupport(idGs, uuid, machineLocale); }
                    catch { okLien = false; }
                    try
                    {
                        Fen.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Either success closes the dialog, but only okLien marks the
                            // attachment as done and hides the banner. Example: in machine mode
                            // with okGroupe true and okLien false, the banner is shown again and
                            // the toast says the machine will be recognised later.
                            if (okGroupe || okLien)
                            {
                                _rattachementFait = okLien;
                                E("BandeauRattacher").Visibility = okLien ? Visibility.Collapsed : Visibility.Visible;
                                dlg.Close();
                                Toast(machine ? (okLien ? "Machine liée au poste Bridge." : "Affectation faite côté client — la machine sera reconnue au prochain handshake.")
                                              : "Poste affecté au client — la machine aura exactement ce nom et apparaîtra sans doublon.", false);
                            }
                            else { ok.IsEnabled = true; msg.Text = machine ? "Liaison refusée." : "Affectation refusée par la console ESET."; msg.Visibility = Visibility.Visible; }
                        }));
                    }
                    catch { }
                });
            };

            // Chargement des machines supervisees et des clients hors du fil de l'interface.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // Each list is read in its own try, so a failed client read still keeps the
                // machines and vice versa; a failure yields an empty list.
                var postesLus = new List<PosteEset>();
                try { foreach (var p in _c.Operateur.PostesSupport()) postesLus.Add(p); } catch { }
                var clientsLus = new List<ClientSupport>();
                try { foreach (var c in _c.Operateur.ClientsSupport()) clientsLus.Add(c); } catch { }
                try
                {
                    Fen.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Runs on the UI thread, so swapping the lists cannot race with a redraw.
                        machines = postesLus;
                        clients = clientsLus;
                        int n = 0;
                        // Preselects the first machine already declared with this number unless
                        // the user has picked one, then counts every such machine for the status
                        // text. Example: two machines carrying the number give n = 2, and the
                        // first one is preselected.
                        if (selM[0] == null) { foreach (var p in machines) { if (p.BridgeNumero == numero) { selM[0] = p; break; } } }
                        foreach (var p in machines) if (p.BridgeNumero == numero) n++;
                        // With no machines the dialog falls back to client mode, and in client
                        // mode the first client is preselected if none is chosen.
                        if (modeMachine[0] && machines.Count == 0) modeMachine[0] = false;
                        if (!modeMachine[0] && selC[0] == null && clients.Count > 0) selC[0] = clients[0];
                        majBoutons();
                        // Redraws only while the dialog is shown. The status text set next
                        // replaces the one redessiner just wrote, and depends on whether any
                        // machine was loaded and on n.
                        if (dlg.IsVisible) redessiner();
                        etat.Text = machines.Count == 0
                            ? "Aucun poste renommé ne porte cet ID. Choisissez un groupe ci-dessous."
                            : (n > 0 ? "Cet ID est déjà déclaré sur " + n + " poste(s) supervisé(s) — le lien se fera au clic." : "Aucun poste supervisé ne porte cet ID. Choisissez un groupe en repli.");
                    }));
                }
                catch { }
            });

            // Sets the initial button state: machine mode active, and Rattacher disabled until
            // loading selects something.
            majBoutons();
            dlg.Content = new Border { BorderBrush = Ui.Brosse("#24FFFFFF"), BorderThickness = new Thickness(1), Child = panneau };
            // The load worker was queued before ShowDialog, so its results may arrive while the
            // dialog is open; the dialog's message loop runs the posted update.
            dlg.ShowDialog();
        }
    }
}
