/*
 * Part of the main window covering actions on a directory post (rename, favourite, folder
 * placement, connect by post or by 9-digit ID) and the RDP address-book page. Each server call
 * runs on a thread-pool thread through _c.Operateur, and its outcome comes back through
 * Fen.Dispatcher.BeginInvoke. An exception thrown by the call counts as failure. Favourite and
 * folder changes update the local PosteOp and redraw right away, then restore the previous value
 * if the server refuses. A rename updates local data only after success. On the RDP page,
 * _chargeRdp allows one load at a time, and _rdpEditId tells the form which entry it edits, where
 * 0 means a new one.
 */
namespace TordaRa {
    using System;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Threading;
    using System.Collections.Generic;

    internal sealed partial class FenetrePrincipale {
        // ---------- modifier, favori, affecter un dossier ----------

        /// <summary>Renommer un poste (modification de fiche) : nom d'affichage et commentaire.</summary>
        private void ModifierPosteUi(PosteOp p) {
            // The dialog is built in code. The shared styles are merged into its resources so the
            // dico keys used below resolve.
            ResourceDictionary dico = Ui.Styles();
            Window dlg = new Window {
                Width = 470, SizeToContent = SizeToContent.Height, Title = "Renommer le poste",
                Owner = Fen, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                Background = Ui.Brosse("#0E1B27"), Foreground = Ui.Brosse("#EAF1F8"),
                FontFamily = Fen.FontFamily, FontSize = 14
            };
            dlg.Resources.MergedDictionaries.Add(dico);
            StackPanel pile = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            pile.Children.Add(new TextBlock { Text = "Nom et description du poste", Style = (Style)dico["Titre2"], Margin = new Thickness(0, 0, 0, 2) });
            // The machine name shown falls back from Hostname to Machine. If both are empty, the
            // parenthesis is left out.
            string hote = p.Hostname.Length > 0 ? p.Hostname : p.Machine;
            pile.Children.Add(new TextBlock {
                Text = "Le nom affiché est libre ; le nom de la machine" + (hote.Length > 0 ? " (" + hote + ")" : "") + " est conservé.",
                Style = (Style)dico["Petit"], Margin = new Thickness(0, 0, 0, 14), TextWrapping = TextWrapping.Wrap
            });
            pile.Children.Add(new TextBlock { Text = "Nom affiché", Style = (Style)dico["Petit"], Margin = new Thickness(0, 0, 0, 4) });
            TextBox champNom = new TextBox { Style = (Style)dico["ChampTexte"], MaxLength = 80, Text = p.Nom, Margin = new Thickness(0, 0, 0, 12) };
            pile.Children.Add(champNom);
            pile.Children.Add(new TextBlock { Text = "Description (facultatif)", Style = (Style)dico["Petit"], Margin = new Thickness(0, 0, 0, 4) });
            TextBox champNotes = new TextBox {
                Style = (Style)dico["ChampTexte"], MaxLength = 2000, Text = p.Notes,
                Margin = new Thickness(0, 0, 0, 16), TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true, MinLines = 2, MaxLines = 5, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            pile.Children.Add(champNotes);
            TextBlock msg = new TextBlock { Style = (Style)dico["Erreur"], Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
            pile.Children.Add(msg);
            Grid boutons = new Grid();
            boutons.ColumnDefinitions.Add(new ColumnDefinition());
            boutons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            boutons.ColumnDefinitions.Add(new ColumnDefinition());
            Button annuler = new Button { Content = "Annuler", Style = (Style)dico["BtnBase"] };
            Button ok = new Button { Content = "Enregistrer", Style = (Style)dico["BtnPrimaire"] };
            Grid.SetColumn(annuler, 0); Grid.SetColumn(ok, 2);
            boutons.Children.Add(annuler); boutons.Children.Add(ok);
            pile.Children.Add(boutons);
            annuler.Click += delegate { dlg.Close(); };
            ok.Click += delegate {
                // The name is trimmed and must not be empty; the description may be empty.
                string nom = champNom.Text.Trim();
                if (nom.Length == 0) {
                    msg.Text = "Saisissez un nom affiché (ou le nom de la machine).";
                    msg.Visibility = Visibility.Visible;
                    return;
                }
                string notes = champNotes.Text.Trim();
                // Disabling Enregistrer prevents a second submission while the call runs. It is
                // enabled again only on failure, because success closes the dialog.
                ok.IsEnabled = false;
                ThreadPool.QueueUserWorkItem(delegate {
                    bool fait;
                    // Any exception from the server call is treated the same as a refusal.
                    try { fait = _c.Operateur.ModifierPoste(p.Id, nom, notes); } catch { fait = false; }
                    try {
                        Fen.Dispatcher.BeginInvoke(new Action(delegate {
                            if (fait) {
                                // The local record changes only after the server accepted it, then
                                // the directory is redrawn from it.
                                p.Nom = nom; p.Notes = notes;
                                dlg.Close();
                                RemplirRepertoire();
                                Toast("Poste mis à jour.", false);
                            } else {
                                ok.IsEnabled = true;
                                msg.Text = "Enregistrement refusé.";
                                msg.Visibility = Visibility.Visible;
                            }
                        }));
                    } catch { }
                });
            };
            dlg.Content = pile;
            // ShowDialog blocks here until the dialog closes. The worker's callback still runs
            // through the dispatcher while the dialog is open.
            dlg.ShowDialog();
        }

        /// <summary>Favori : inverse le marqueur et l'enregistre côté serveur ; rétablit l'état
        /// précédent en cas d'échec.</summary>
        private void BasculerFavori(PosteOp p) {
            // The flag is flipped and drawn before the server answers. Success shows nothing; only
            // a failure puts it back.
            bool voulu = !p.Favori;
            p.Favori = voulu;
            RemplirRepertoire();
            ThreadPool.QueueUserWorkItem(delegate {
                bool ok;
                try { ok = _c.Operateur.Favori(p.Id, voulu); } catch { ok = false; }
                if (!ok) {
                    try {
                        Fen.Dispatcher.BeginInvoke(new Action(delegate {
                            // On failure the flag goes back to the value it had before the click.
                            p.Favori = !voulu;
                            RemplirRepertoire();
                            Toast("Favori non enregistré.", false);
                        }));
                    } catch { }
                }
            });
        }

        /// <summary>Affecter / déplacer un poste à un dossier du carnet.</summary>
        private void AffecterPosteDossier(PosteOp p, string chemin) {
            // Supervised posts are never moved, and a null post is ignored.
            if (p == null || p.Supervise) return;
            chemin = (chemin ?? "").Trim();
            string avant = p.Client ?? "";
            // Placement is compared after trimming, so Client " Acme " with chemin "Acme" is a
            // no-op and causes no server call.
            if (chemin == avant.Trim()) return;
            // avant keeps the untrimmed previous value, which is what is restored if the server
            // refuses.
            p.Client = chemin;
            RemplirRepertoire();
            ThreadPool.QueueUserWorkItem(delegate {
                bool ok;
                try { ok = _c.Operateur.AffecterDossier(p.Id, chemin); } catch { ok = false; }
                try {
                    Fen.Dispatcher.BeginInvoke(new Action(delegate {
                        if (ok) Toast(chemin.Length > 0 ? "Poste rangé dans « " + chemin + " »." : "Poste sorti du dossier.", false);
                        else {
                            p.Client = avant; RemplirRepertoire();
                            Toast("Déplacement non enregistré.", false);
                        }
                    }));
                } catch { }
            });
        }

        /// <summary>
        /// Lists the folder names offered for placement: the user's own folders plus the Client of
        /// each non-supervised post, trimmed, without blanks, with duplicates removed ignoring case
        /// and sorted in the current culture. "acme" and "Acme" give one entry, the first one
        /// added.
        /// </summary>
        private List<string> DossiersPersoConnus() {
            SortedSet<string> s = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (string d in _dossiersPerso)
                if (!string.IsNullOrWhiteSpace(d)) s.Add(d.Trim());
            foreach (PosteOp p in _postes)
                if (!p.Supervise) {
                    string c = (p.Client ?? "").Trim();
                    if (c.Length > 0) s.Add(c);
                }
            return new List<string>(s);
        }

        private void DeplacerPosteUi(PosteOp p) {
            if (p == null || p.Supervise) return;
            ResourceDictionary dico = Ui.Styles();
            Window dlg = new Window {
                Width = 460, SizeToContent = SizeToContent.Height,
                Title = "Déplacer le poste", Owner = Fen,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                Background = Ui.Brosse("#0E1B27"), Foreground = Ui.Brosse("#EAF1F8"),
                FontFamily = Fen.FontFamily, FontSize = 14
            };
            dlg.Resources.MergedDictionaries.Add(dico);
            StackPanel pile = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            pile.Children.Add(new TextBlock { Text = "Ranger « " + (p.Nom.Length > 0 ? p.Nom : "ce poste") + " »", Style = (Style)dico["Titre2"], Margin = new Thickness(0, 0, 0, 2) });
            pile.Children.Add(new TextBlock { Text = "Choisissez un dossier de votre carnet, ou créez-en un.", Style = (Style)dico["Petit"], Margin = new Thickness(0, 0, 0, 14), TextWrapping = TextWrapping.Wrap });
            pile.Children.Add(new TextBlock { Text = "Dossier", Style = (Style)dico["Petit"], Margin = new Thickness(0, 0, 0, 4) });
            ComboBox combo = new ComboBox { Margin = new Thickness(0, 0, 0, 12) };
            // The root label is the first item. It is recognised later by comparing strings, so it
            // must match the text tested in the OK handler.
            combo.Items.Add("(Racine — aucun dossier)");
            foreach (string d in DossiersPersoConnus()) combo.Items.Add(d);
            string cur = (p.Client ?? "").Trim();
            // The current folder is preselected only if it is in the list; otherwise the root item
            // is selected.
            combo.SelectedItem = cur.Length > 0 && combo.Items.Contains(cur) ? cur : "(Racine — aucun dossier)";
            pile.Children.Add(combo);
            pile.Children.Add(new TextBlock { Text = "ou nouveau dossier (« Client » ou « Client/Site »)", Style = (Style)dico["Petit"], Margin = new Thickness(0, 0, 0, 4) });
            TextBox champNouveau = new TextBox { Style = (Style)dico["ChampTexte"], MaxLength = 120, Margin = new Thickness(0, 0, 0, 16) };
            pile.Children.Add(champNouveau);
            TextBlock msg = new TextBlock { Style = (Style)dico["Erreur"], Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
            pile.Children.Add(msg);
            Grid boutons = new Grid();
            boutons.ColumnDefinitions.Add(new ColumnDefinition());
            boutons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            boutons.ColumnDefinitions.Add(new ColumnDefinition());
            Button annuler = new Button { Content = "Annuler", Style = (Style)dico["BtnBase"] };
            Button ok = new Button { Content = "Déplacer", Style = (Style)dico["BtnPrimaire"] };
            Grid.SetColumn(annuler, 0); Grid.SetColumn(ok, 2);
            boutons.Children.Add(annuler); boutons.Children.Add(ok);
            pile.Children.Add(boutons);
            annuler.Click += delegate { dlg.Close(); };
            ok.Click += delegate {
                // A typed new folder takes priority over the combo. Surrounding spaces and slashes
                // are removed, so "/Client/Site/" becomes "Client/Site".
                string nouveau = champNouveau.Text.Trim().Trim('/');
                // The root item, or no selection, means an empty path, which takes the post out of
                // any folder.
                string chemin = nouveau.Length > 0 ? nouveau
                    : combo.SelectedItem as string == "(Racine — aucun dossier)" || combo.SelectedItem == null ? ""
                    : combo.SelectedItem as string;
                // The dialog closes before the call. AffecterPosteDossier then updates the
                // directory locally and reports the server's answer in a toast.
                dlg.Close();
                AffecterPosteDossier(p, chemin);
            };
            dlg.Content = new Border { BorderBrush = Ui.Brosse("#24FFFFFF"), BorderThickness = new Thickness(1), Child = pile };
            dlg.ShowDialog();
        }

        /// <summary>
        /// ConnecterPoste returns an empty string on success or a message to show. The button is
        /// disabled while it runs.
        /// </summary>
        private void ConnecterPosteUi(PosteOp p, Button bouton) {
            T("RepErreur").Text = "";
            bouton.IsEnabled = false;
            ThreadPool.QueueUserWorkItem(delegate {
                string msg;
                // Only the exception's type name reaches the user.
                try { msg = _c.ConnecterPoste(p, ""); } catch (Exception e) { msg = "Connexion impossible : " + e.GetType().Name; }
                try {
                    Fen.Dispatcher.BeginInvoke(new Action(delegate {
                        // The button is enabled again only if the post is online and runs Windows.
                        bouton.IsEnabled = p.EnLigne && p.EstWindows;
                        if (msg.Length > 0) T("RepErreur").Text = msg;
                    }));
                } catch { }
            });
        }

        // ---------- Connexion par identifiant (barre du répertoire) ----------

        private void ConnecterParId() {
            string id = Ui.Chiffres(F<TextBox>("RepChampId").Text);
            // The field text passes through Ui.Chiffres, and the result must be exactly 9
            // characters long before any request is made.
            if (id.Length != 9) { T("RepErreur").Text = "L'identifiant comporte 9 chiffres."; return; }
            T("RepErreur").Text = "";
            B("BtnRepConnecterId").IsEnabled = false;
            ThreadPool.QueueUserWorkItem(delegate {
                string msg;
                try {
                    ResultatPrise r = _c.Operateur.ConnexionRapide(id, "");
                    // Success needs status 200, type "poste" and a non-empty ticket. The viewer
                    // then opens with that ticket. A post in _postes with the same Numero supplies
                    // its Id and favourite state; otherwise "" and false are passed.
                    if (r.Statut == 200 && r.Type == "poste" && r.Ticket.Length > 0) {
                        PosteOp p = _postes.Find(delegate(PosteOp x) { return x.Numero == id; });
                        _c.Fenetres.OuvrirVisionneuseParTicket(id, r.Nom.Length > 0 ? r.Nom : "Poste " + Ui.Formate(id),
                            r.Ticket, p != null ? p.Id : "", p != null && p.Favori);
                        // An empty msg marks success. The dispatcher callback then clears the ID
                        // field instead of showing an error.
                        msg = "";
                    } else if (r.Type == "code") msg = "Ce poste est en mode invité : utilisez « Se connecter à un poste » avec le mot de passe affiché.";
                    else if (r.Type == "android") msg = "Les caisses Android ne sont pas prises en charge dans le client : utilisez la console web.";
                    else msg = r.Erreur.Length > 0 ? r.Erreur : "Aucun poste ne répond à cet identifiant.";
                } catch (Exception e) { msg = "Connexion impossible : " + e.GetType().Name; }
                try {
                    Fen.Dispatcher.BeginInvoke(new Action(delegate {
                        B("BtnRepConnecterId").IsEnabled = true;
                        if (msg.Length == 0) F<TextBox>("RepChampId").Text = "";
                        else T("RepErreur").Text = msg;
                    }));
                } catch { }
            });
        }

        // ---------- Carnet RDP (page) ----------

        /// <summary>Clic global « Carnet RDP ». Connecté → carnet ; sinon, demande la connexion d'abord.</summary>
        private void OuvrirCarnetRdp() {
            // When not logged in, the home view is shown and a toast asks for the account login
            // instead of opening the page.
            if (_c.Operateur.Connecte) { AfficherCarnetRdp(); return; }
            AfficherVue(true);
            Toast("Connectez-vous à votre compte Bridge ci-dessous.", false);
        }

        /// <summary>Affiche la page « Carnet RDP » (remplace le contenu de la fenêtre).</summary>
        private void AfficherCarnetRdp() {
            // Only one page flag is true at a time. RemplirCarnetRdp checks _surRdp, so a load
            // that finishes after the user leaves does not redraw.
            _surParametres = false; _surRepertoire = false; _surRdp = true;
            E("VueAccueil").Visibility = E("VueParametres").Visibility = E("VueRepertoire").Visibility = Visibility.Collapsed;
            E("VueCarnetRdp").Visibility = Visibility.Visible;
            // The form is reset each time the page is shown, so an unfinished edit is not carried
            // over.
            ReinitFormRdp();
            ChargerCarnetRdp();
        }

        private void ChargerCarnetRdp() {
            // While a load is running, further calls return at once. Nothing loads when the
            // operator is not logged in.
            if (_chargeRdp || !_c.Operateur.Connecte) return;
            _chargeRdp = true;
            T("RdpVide").Visibility = Visibility.Visible;
            T("RdpVide").Text = "Chargement…";
            E("RdpListe").Visibility = Visibility.Collapsed;
            ThreadPool.QueueUserWorkItem(delegate {
                List<ConnexionRdp> res = new List<ConnexionRdp>();
                // A failed load is logged and leaves an empty list, so the page shows its
                // empty-book message.
                try { res = _c.Operateur.ConnexionsRdp(); } catch (Exception e) { Journal.Ecrire("carnet RDP : " + e.GetType().Name); }
                try {
                    Fen.Dispatcher.BeginInvoke(new Action(delegate {
                        _chargeRdp = false;
                        _rdp = res;
                        RemplirCarnetRdp();
                    }));
                } catch { _chargeRdp = false; }
            });
        }

        private void RemplirCarnetRdp() {
            // The list is still stored in _rdp even when the page is no longer shown; only the
            // drawing is skipped.
            if (!_surRdp) return;
            _rdp.Sort(delegate(ConnexionRdp a, ConnexionRdp b) { return string.Compare(a.Titre, b.Titre, StringComparison.CurrentCultureIgnoreCase); });
            StackPanel pile = E("RdpListe") as StackPanel;
            pile.Children.Clear();
            foreach (ConnexionRdp c in _rdp) pile.Children.Add(LigneRdp(c));
            bool vide = _rdp.Count == 0;
            T("RdpVide").Visibility = vide ? Visibility.Visible : Visibility.Collapsed;
            // The text is replaced after loading but is visible only when the list is empty.
            T("RdpVide").Text = "Aucune connexion enregistrée. Ajoutez-en une ci-dessus.";
            E("RdpListe").Visibility = vide ? Visibility.Collapsed : Visibility.Visible;
        }

        private FrameworkElement LigneRdp(ConnexionRdp c) {
            Border b = new Border {
                Background = Ui.Brosse("#0FFFFFFF"),
                BorderBrush = Ui.Brosse("#24FFFFFF"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8)
            };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel texte = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            texte.Children.Add(new TextBlock { Text = c.Titre, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            List<string> sous = new List<string>();
            // The port is shown only when it is not 3389, for example "srv:3390". A Bridge ID is
            // shown formatted.
            if (c.ADirect) sous.Add(c.Hote + (c.Port == 3389 ? "" : ":" + c.Port));
            if (c.ABridge) sous.Add("ID " + Ui.Formate(c.Bridge));
            if (!string.IsNullOrEmpty(c.Utilisateur)) sous.Add((string.IsNullOrEmpty(c.Domaine) ? "" : c.Domaine + "\\") + c.Utilisateur);
            texte.Children.Add(new TextBlock { Text = string.Join("  ·  ", sous.ToArray()), Foreground = Ui.Brosse("#93A3B6"), FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(texte, 0); g.Children.Add(texte);
            Button edit = new Button { Style = (Style)Fen.FindResource("BtnNu"), Width = 40, Height = 40, Content = new TextBlock { Text = "✎", FontSize = 16, Foreground = Ui.Brosse("#93A3B6"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Modifier" };
            edit.Click += delegate { RemplirFormRdp(c); };
            Grid.SetColumn(edit, 1); g.Children.Add(edit);
            Button del = new Button { Style = (Style)Fen.FindResource("BtnNu"), Width = 40, Height = 40, Content = new TextBlock { Text = "✕", FontSize = 15, Foreground = Ui.Brosse("#93A3B6"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Supprimer" };
            del.Click += delegate { SupprimerRdpUi(c); };
            Grid.SetColumn(del, 2); g.Children.Add(del);
            Button go = new Button { Content = "Se connecter", Style = (Style)Fen.FindResource("BtnPrimaire"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            // A Bridge-only entry keeps an active button. The tooltip explains it, and
            // ConnecterRdpUi redirects the click.
            if (!c.ADirect) go.ToolTip = "Connexion par ID Bridge : passez par « Mes postes ».";
            go.Click += delegate { ConnecterRdpUi(c); };
            Grid.SetColumn(go, 3); g.Children.Add(go);
            b.Child = g;
            return b;
        }

        /// <summary>« Se connecter » sur une fiche : RDP direct (mot de passe demandé), ou passage par Mes postes pour un ID.</summary>
        private void ConnecterRdpUi(ConnexionRdp c) {
            T("RdpErreur").Text = "";
            // Entries without a direct address cannot be opened over RDP here: the directory is
            // shown with the ID prefilled, and the user finishes with its connect button.
            if (!c.ADirect) {
                AfficherRepertoire();
                TextBox id = F<TextBox>("RepChampId");
                if (id != null) id.Text = c.Bridge;
                Toast("Connexion par ID : utilisez « Se connecter » ci-dessous.", false);
                return;
            }
            string mdp = Ui.DemanderMotDePasse(Fen, Fen.Resources, "Mot de passe",
                "Mot de passe Windows pour " + (string.IsNullOrEmpty(c.Utilisateur) ? c.Hote : c.Utilisateur + " @ " + c.Hote) + ".");
            // A null result means the prompt was cancelled. The password goes straight to
            // CarnetRdp.Connecter and is not put in the entry.
            if (mdp == null) return;
            try {
                CarnetRdp.Connecter(c.Hote, c.Port, c.Utilisateur, c.Domaine, mdp);
                Toast("Ouverture de la session RDP…", false);
            } catch (Exception e) {
                T("RdpErreur").Text = "Connexion impossible : " + e.GetType().Name;
            }
        }

        private void RemplirFormRdp(ConnexionRdp c) {
            // Saving sends _rdpEditId as the entry's Id, so the server updates this entry instead
            // of adding one.
            _rdpEditId = c.Id;
            T("RdpTitreForm").Text = "Modifier la connexion";
            F<TextBox>("RdpNom").Text = c.Label;
            F<TextBox>("RdpHote").Text = c.Hote;
            F<TextBox>("RdpPort").Text = c.Port.ToString();
            F<TextBox>("RdpUtilisateur").Text = c.Utilisateur;
            F<TextBox>("RdpDomaine").Text = c.Domaine;
            T("RdpErreur").Text = "";
            E("BtnRdpReinit").Visibility = Visibility.Visible;
        }

        private void ReinitFormRdp() {
            // 0 marks the form as a new entry.
            _rdpEditId = 0;
            T("RdpTitreForm").Text = "Nouvelle connexion";
            F<TextBox>("RdpNom").Text = "";
            F<TextBox>("RdpHote").Text = "";
            F<TextBox>("RdpPort").Text = "3389";
            F<TextBox>("RdpUtilisateur").Text = "";
            F<TextBox>("RdpDomaine").Text = "";
            T("RdpErreur").Text = "";
            E("BtnRdpReinit").Visibility = Visibility.Collapsed;
        }

        private void EnregistrerRdpUi() {
            T("RdpErreur").Text = "";
            string hote = F<TextBox>("RdpHote").Text.Trim();
            if (hote.Length == 0) { T("RdpErreur").Text = "Renseignez l'adresse du poste (IP ou nom)."; return; }
            int port;
            // An unparsable or out-of-range port silently becomes 3389, so "abc" or "70000" both
            // give 3389.
            if (!int.TryParse(F<TextBox>("RdpPort").Text.Trim(), out port) || port < 1 || port > 65535) port = 3389;
            // The entry is read from the controls on the UI thread before the worker starts, so
            // the worker never touches them.
            ConnexionRdp c = new ConnexionRdp {
                Id = _rdpEditId, Label = F<TextBox>("RdpNom").Text.Trim(), Hote = hote,
                Port = port, Utilisateur = F<TextBox>("RdpUtilisateur").Text.Trim(), Domaine = F<TextBox>("RdpDomaine").Text.Trim()
            };
            B("BtnRdpEnregistrer").IsEnabled = false;
            ThreadPool.QueueUserWorkItem(delegate {
                ConnexionRdp r = null;
                // A null result, whether returned or caused by an exception, counts as failure.
                try { r = _c.Operateur.EnregistrerRdp(c); } catch { }
                try {
                    Fen.Dispatcher.BeginInvoke(new Action(delegate {
                        B("BtnRdpEnregistrer").IsEnabled = true;
                        if (r == null) { T("RdpErreur").Text = "Enregistrement impossible."; return; }
                        // After a successful save, the form returns to a new entry and the list is
                        // reloaded, unless a load is already running.
                        ReinitFormRdp();
                        ChargerCarnetRdp();
                    }));
                } catch { }
            });
        }

        /// <summary>
        /// The entry is deleted with no confirmation step.
        /// </summary>
        private void SupprimerRdpUi(ConnexionRdp c) {
            ThreadPool.QueueUserWorkItem(delegate {
                bool ok;
                try { ok = _c.Operateur.SupprimerRdp(c.Id); } catch { ok = false; }
                try {
                    Fen.Dispatcher.BeginInvoke(new Action(delegate {
                        // If the deleted entry was open in the form, the form is reset so a later
                        // save cannot send the removed Id.
                        if (ok) { if (_rdpEditId == c.Id) ReinitFormRdp(); ChargerCarnetRdp(); }
                        else Toast("Suppression impossible.", false);
                    }));
                } catch { }
            });
        }
    }
}
