/*
 * Builds the WPF pieces of the main window's folder and workstation view: a modal details dialog
 * for one workstation, clickable client cards, indented folder-tree rows, navigation buttons that
 * accept dragged workstations, a text prompt dialog, and creation of a new folder. These pieces
 * share state with the rest of the window. `_selDossier` holds the selected navigation key,
 * `_ouverts` holds the paths of expanded folders, and `_postes` is searched when a workstation is
 * dropped. Click handlers change that state and then call `RemplirRepertoire` or `RemplirArbre`,
 * which rebuild the affected panel rather than patching existing controls. Folder creation runs on
 * a thread-pool thread and returns to the dispatcher before it touches any UI or `_ouverts`.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Input;
using Button     = System.Windows.Controls.Button;
using ListBox    = System.Windows.Controls.ListBox;
using TextBox    = System.Windows.Controls.TextBox;
using TextBlock  = System.Windows.Controls.TextBlock;
using Brushes    = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;

namespace TordaRa
{
    internal sealed partial class FenetrePrincipale
    {
        /// <summary>
        /// Builds a borderless modal dialog for one workstation and blocks until it closes. Rows
        /// appear only for data the workstation actually has, and the "Se connecter" button is
        /// enabled only when the workstation can take a remote session.
        /// </summary>
        private void DetailsPosteUi(PosteOp p)
        {
            // The style dictionary is both merged into the dialog and indexed directly below
            // (`rd["Titre2"]`, `rd["BtnBase"]`…), so every key used here must exist in it or the
            // cast fails.
            var rd = Ui.Styles();
            var dlg = new Window
            {
                Width = 460,
                SizeToContent = SizeToContent.Height,
                Title = "Détails du poste",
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
            dlg.Resources.MergedDictionaries.Add(rd);

            var pile = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            // Nom + indicateur d'état
            var tete = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            // Status dot colour: busy takes precedence over online. A workstation that is both
            // busy and online shows amber, not green, and the grey colour is used only when it is
            // neither.
            tete.Children.Add(new Border
            {
                Width = 10,
                Height = 10,
                CornerRadius = new CornerRadius(5),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                Background = Ui.Brosse(p.Occupe ? "#F0A52A" : p.EnLigne ? "#11C562" : "#5B6C80")
            });
            // Falls back to "Poste " plus the formatted number when the name is empty; `Nom` must
            // not be null since `.Length` is read directly.
            tete.Children.Add(new TextBlock
            {
                Text = p.Nom.Length > 0 ? p.Nom : "Poste " + Ui.Formate(p.Numero),
                Style = (Style)rd["Titre2"],
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            pile.Children.Add(tete);

            // Row helper: silently skips null or empty values, so callers may pass optional fields
            // unchecked. Each row is a two-column grid with a 130 px label and a wrapping value; a
            // null colour means the default light text.
            Action<string, string, string> ligne = (etiquette, valeur, couleur) =>
            {
                if (string.IsNullOrEmpty(valeur)) return;
                var g = new Grid { Margin = new Thickness(0, 6, 0, 0) };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var k = new TextBlock
                {
                    Text = etiquette,
                    Foreground = Ui.Brosse("#7E8EA0"),
                    FontSize = 12.5,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top
                };
                var v = new TextBlock
                {
                    Text = valeur,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13.5,
                    Foreground = Ui.Brosse(couleur ?? "#EAF1F8")
                };
                Grid.SetColumn(k, 0);
                Grid.SetColumn(v, 1);
                g.Children.Add(k);
                g.Children.Add(v);
                pile.Children.Add(g);
            };

            // Same precedence as the status dot, so the text and its colour always agree with it.
            string etat = p.Occupe ? "Prise en main en cours" : p.EnLigne ? "En ligne" : "Hors ligne";
            ligne("État", etat, p.Occupe ? "#F0A52A" : p.EnLigne ? "#11C562" : "#93A3B6");
            if (p.Numero.Length > 0) ligne("Identifiant", Ui.Formate(p.Numero), null);
            // The machine name is shown only when it differs from the display name ignoring case,
            // so "PC01" named "pc01" does not repeat the title.
            if (p.Hostname.Length > 0 && !string.Equals(p.Hostname, p.Nom, StringComparison.OrdinalIgnoreCase))
                ligne("Nom de la machine", p.Hostname, null);
            if (p.Client.Length > 0) ligne("Dossier / client", p.Client, null);
            if (p.Notes.Length > 0) ligne("Description", p.Notes, null);
            // `Os` is passed without a length check; the helper itself drops it when null or
            // empty.
            ligne("Système", p.Os, null);
            // Agent version and update rows exist only for Windows workstations.
            if (p.EstWindows)
            {
                ligne("Version de l'agent",
                    p.Version.Length > 0 ? "v" + p.Version : "inconnue", null);
                // An available update shows amber with the target version when known. "À jour" is
                // claimed only when the installed version is known, so an unknown version with no
                // update pending shows no update row at all.
                if (p.MajDisponible)
                    ligne("Mise à jour",
                        "Disponible" + (p.Derniere.Length > 0 ? " (v" + p.Derniere + ")" : "") + " — s'applique seule sous quelques heures",
                        "#F0A52A");
                else if (p.Version.Length > 0)
                    ligne("Mise à jour", "À jour", "#11C562");
            }
            // The relative time is computed only for offline workstations; an online one always
            // reads "En ligne maintenant".
            ligne("Dernière activité", p.EnLigne ? "En ligne maintenant" : DepuisQuand(p.VuLe), null);
            if (p.Utilisateur.Length > 0)
                ligne("Session Windows",
                    p.Utilisateur + (p.Machine.Length > 0 ? "  (" + p.Machine + ")" : ""), null);

            // The health block appears only when health data was reported. Within it, a negative
            // `Cpu` skips the CPU row, and usage of 90 % or more turns amber.
            if (p.ASante)
            {
                pile.Children.Add(new TextBlock
                {
                    Text = "SANTÉ",
                    Style = (Style)rd["Petit"],
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 14, 0, 0)
                });
                if (p.Cpu >= 0)
                    ligne("Processeur", (int)Math.Round(p.Cpu) + " %",
                        p.Cpu >= 90 ? "#F0A52A" : null);
                // The `RamTotalMo > 0` guard avoids division by zero. Example: total 8192 Mo and
                // free 2048 Mo gives 6144×100/8192 = 75 % used and 8192/1024 = "8 Go".
                if (p.RamTotalMo > 0)
                    ligne("Mémoire",
                        (int)Math.Round((p.RamTotalMo - p.RamLibreMo) * 100.0 / p.RamTotalMo) + " % utilisée  (" +
                        (p.RamTotalMo / 1024.0).ToString("0.#") + " Go)", null);
                // A disk turns amber under 10 % free or under 5 Go free. Because `&&` binds before
                // `||`, the 5 Go test also applies when `TotalGo` is 0. Example: 40 of 500 Go is 8
                // %, so amber; 6 of 50 Go is 12 % and above 5 Go, so normal.
                foreach (DisqueOp d in p.Disques)
                    ligne("Disque " + d.Lettre,
                        d.LibreGo.ToString("0.#") + " / " + d.TotalGo.ToString("0.#") + " Go libres",
                        (d.TotalGo > 0 && d.LibreGo / d.TotalGo < 0.10 || d.LibreGo < 5) ? "#F0A52A" : null);
            }

            // Boutons
            var barre = new Grid { Margin = new Thickness(0, 20, 0, 0) };
            barre.ColumnDefinitions.Add(new ColumnDefinition());
            barre.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            barre.ColumnDefinitions.Add(new ColumnDefinition());
            var fermer = new Button { Content = "Fermer", Style = (Style)rd["BtnBase"] };
            // Connection requires all three conditions; the tooltips below explain the first one
            // that fails, in the order Windows, online, not busy.
            bool peutConnecter = p.EnLigne && p.EstWindows && !p.Occupe;
            var connecter = new Button
            {
                Content = "Se connecter",
                Style = (Style)rd[peutConnecter ? "BtnPrimaire" : "BtnBase"],
                IsEnabled = peutConnecter
            };
            if (!p.EstWindows)
                connecter.ToolTip = "Caisse Android : utilisez la console web";
            else if (!p.EnLigne)
                connecter.ToolTip = "Poste hors ligne";
            else if (p.Occupe)
                connecter.ToolTip = "Une prise en main est déjà en cours sur ce poste.";
            Grid.SetColumn(fermer, 0);
            Grid.SetColumn(connecter, 2);
            barre.Children.Add(fermer);
            barre.Children.Add(connecter);
            pile.Children.Add(barre);

            fermer.Click += (s, ev) => dlg.Close();
            // The dialog is closed before `ConnecterPosteUi` runs, and the button from the
            // now-closed dialog is passed along with the workstation.
            connecter.Click += (s, ev) => { dlg.Close(); ConnecterPosteUi(p, connecter); };

            dlg.Content = new Border
            {
                BorderBrush = Ui.Brosse("#24FFFFFF"),
                BorderThickness = new Thickness(1),
                Child = pile
            };
            // `ShowDialog` blocks here until one of the buttons closes the window.
            dlg.ShowDialog();
        }

        /// <summary>
        /// Turns an ISO timestamp into a short French relative time. Empty input gives "inconnue",
        /// and an unparseable string is returned unchanged. Examples: 150 s gives "il y a 2 min",
        /// 5.5 h gives "il y a 5 h", and 40 days gives a dd/MM/yyyy date.
        /// </summary>
        private static string DepuisQuand(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return "inconnue";
            DateTime t;
            // `AssumeUniversal` treats strings without an offset as UTC, and `AdjustToUniversal`
            // keeps the result in UTC, so the subtraction from `UtcNow` compares like with like.
            if (!DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out t)) return iso;
            TimeSpan d = DateTime.UtcNow - t;
            // The thresholds are checked from smallest to largest. Anything under 90 s reads as
            // "just now", so the minute form starts at "il y a 1 min".
            if (d.TotalSeconds < 90) return "à l'instant";
            if (d.TotalMinutes < 60) return "il y a " + (int)d.TotalMinutes + " min";
            if (d.TotalHours < 24) return "il y a " + (int)d.TotalHours + " h";
            if (d.TotalDays < 30) return "il y a " + (int)d.TotalDays + " j";
            // Past 30 days an absolute date is shown, converted back to local time for display.
            return "le " + t.ToLocalTime().ToString("dd/MM/yyyy");
        }


        /// <summary>
        /// Builds one clickable card for a support client, showing a status dot, the name, a
        /// summary line and the workstation count. Clicking it selects that client's key and
        /// rebuilds the directory list.
        /// </summary>
        private FrameworkElement LigneClientSupport(ClientSupport c)
        {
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
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Red when the client has an alert, otherwise amber when something needs watching,
            // otherwise green.
            var pastille = new Border
            {
                Width = 10,
                Height = 10,
                CornerRadius = new CornerRadius(5),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Background = Ui.Brosse(c.Alerte ? "#E5484D" : c.NbSurveiller > 0 ? "#F0A52A" : "#11C562")
            };
            Grid.SetColumn(pastille, 0);
            grille.Children.Add(pastille);

            var info = new StackPanel { Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            info.Children.Add(new TextBlock
            {
                Text = c.Nom.Length > 0 ? c.Nom : "(sans nom)",
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            var bits = new List<string>();
            // Only counts above 1 take the plural, so 0 reads "0 poste". The two counters below
            // are appended only when positive and are never pluralised.
            bits.Add(c.NbPostes + (c.NbPostes > 1 ? " postes" : " poste"));
            if (c.NbAlertes > 0) bits.Add(c.NbAlertes + " action requise");
            if (c.NbSurveiller > 0) bits.Add(c.NbSurveiller + " à surveiller");
            info.Children.Add(new TextBlock
            {
                Text = string.Join("  ·  ", bits.ToArray()),
                Foreground = Ui.Brosse(c.Alerte ? "#F0A52A" : "#93A3B6"),
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            Grid.SetColumn(info, 1);
            grille.Children.Add(info);

            var flèche = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            flèche.Children.Add(new TextBlock
            {
                Text = c.NbPostes.ToString(),
                Foreground = Ui.Brosse("#93A3B6"),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            flèche.Children.Add(new TextBlock
            {
                Text = "›",
                Foreground = Ui.Brosse("#5B6C80"),
                FontSize = 20,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            Grid.SetColumn(flèche, 2);
            grille.Children.Add(flèche);

            carte.Child = grille;

            // The card is wrapped in a flat button so the whole surface is clickable; `Stretch`
            // makes the card fill the row width.
            var bouton = new Button
            {
                Style = (Style)Fen.FindResource("BtnPlat"),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Padding = new Thickness(0),
                Content = carte
            };
            bouton.Click += (s, ev) =>
            {
                // The "ecli:" prefix plus the raw client name forms the selection key that
                // `NoeudBouton` compares against to highlight the active entry.
                _selDossier = "ecli:" + c.Nom;
                F<TextBox>("RepRecherche").Text = ""; // la recherche ne masque pas la navigation
                // Rebuilds the directory with the new selection; the search box was cleared first
                // so its filter does not apply.
                RemplirRepertoire();
            };
            return bouton;
        }




        /// <summary>
        /// Depth-first walk that flattens the visible part of the folder tree into one panel, in
        /// the enumeration order of `Enfants.Values`. The root node `n` itself gets no row.
        /// Children of a collapsed node are skipped entirely, and each recursion level increases
        /// the indentation by one.
        /// </summary>
        private void AjouterNoeuds(NoeudDossier n, int profondeur, StackPanel parent)
        {
            foreach (NoeudDossier enf in n.Enfants.Values)
            {
                bool aEnf = enf.Enfants.Count > 0;
                bool ouvert = _ouverts.Contains(enf.Chemin);
                parent.Children.Add(LigneNoeud(enf, profondeur, aEnf, ouvert));
                if (aEnf && ouvert) AjouterNoeuds(enf, profondeur + 1, parent);
            }
        }

        /// <summary>
        /// Builds one tree row: an expand arrow when the folder has children, the folder's
        /// selection button, and a "+" button that invites a workstation into that folder.
        /// </summary>
        private FrameworkElement LigneNoeud(NoeudDossier enf, int profondeur, bool aEnfants, bool ouvert)
        {
            // Indentation comes only from this margin, at 16 px per depth, which is why the name
            // button below is created with depth 0.
            var g = new Grid { Margin = new Thickness(profondeur * 16, 0, 0, 2) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });      // flèche
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });         // bouton "+ poste"

            if (aEnfants)
            {
                var fl = new Button
                {
                    Style = (Style)Fen.FindResource("BtnPlat"),
                    Width = 22, Height = 32,
                    Content = new TextBlock
                    {
                        Text = ouvert ? "▾" : "▸",
                        Foreground = Ui.Brosse("#93A3B6"),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    }
                };
                // Toggles the path in `_ouverts` and rebuilds the whole tree, since rows are
                // regenerated rather than shown or hidden.
                fl.Click += (s, ev) =>
                {
                    if (_ouverts.Contains(enf.Chemin)) _ouverts.Remove(enf.Chemin);
                    else _ouverts.Add(enf.Chemin);
                    RemplirArbre();
                };
                Grid.SetColumn(fl, 0);
                g.Children.Add(fl);
            }

            // The "d:" prefix marks a real folder path; `NoeudBouton` uses it both for
            // highlighting and for accepting drops.
            var nomBtn = NoeudBouton("d:" + enf.Chemin, enf.Nom, enf.N, 0, true);
            Grid.SetColumn(nomBtn, 1);
            g.Children.Add(nomBtn);

            // The path and name are copied into locals so the click handler and tooltip use the
            // values of this row.
            string chemin = enf.Chemin;
            string nom = enf.Nom;
            var plus = new Button
            {
                Style = (Style)Fen.FindResource("BtnPlat"),
                Width = 28, Height = 32,
                ToolTip = "Inviter un poste dans « " + nom + " »",
                Content = new TextBlock
                {
                    Text = "＋",
                    Foreground = Ui.Brosse("#9FD9B6"),
                    FontSize = 15,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            plus.Click += (s, ev) => InviterPoste(chemin);
            Grid.SetColumn(plus, 2);
            g.Children.Add(plus);
            return g;
        }

        // ========================== Arbre des postes ==========================

        private static bool EstDansBouton(DependencyObject element, DependencyObject stop)
        {
            // Walks up from `element` and returns true as soon as it meets any `ButtonBase`,
            // stopping without a match at `stop` or at the top of the tree; `stop` itself is never
            // tested. The visual parent is preferred, and the logical parent is the fallback for
            // content elements such as text runs that are not visuals, or when `GetParent` throws.
            while (element != null && !ReferenceEquals(element, stop))
            {
                if (element is System.Windows.Controls.Primitives.ButtonBase) return true;
                DependencyObject parent = null;
                if (element is System.Windows.Media.Visual || element is System.Windows.Media.Media3D.Visual3D)
                    try { parent = VisualTreeHelper.GetParent(element); } catch { }
                if (parent == null) parent = LogicalTreeHelper.GetParent(element);
                element = parent;
            }
            return false;
        }


        // cle: "tous", "favoris" ou "ecli:NOM"
        private Button NoeudBouton(string cle, string texte, int n, int profondeur, bool dossier)
        {
            // A button is highlighted when the current selection key equals its own key exactly.
            bool actif = _selDossier == cle;
            var grille = new Grid();
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var etiquette = new TextBlock
            {
                // pas de décalage manuel : le retrait est géré par les profondeurs fixes
                Text = texte,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Ui.Brosse(actif ? "#EAF1F8" : dossier ? "#CFD8E3" : "#EAF1F8"),
                FontWeight = actif ? FontWeights.SemiBold : FontWeights.Normal
            };
            Grid.SetColumn(etiquette, 0);
            grille.Children.Add(etiquette);

            var compteur = new TextBlock
            {
                Text = n.ToString(),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = Ui.Brosse("#8193A6"),
                FontSize = 12,
                Margin = new Thickness(8, 0, 2, 0)
            };
            Grid.SetColumn(compteur, 1);
            grille.Children.Add(compteur);

            var btn = new Button
            {
                Style = (Style)Fen.FindResource("BtnPlat"),
                Height = 32,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(10, 0, 8, 0),
                Content = grille
            };
            // The highlight is applied before `fondNormal` is captured below, so ending a drag
            // restores the highlight rather than clearing it.
            if (actif) btn.Background = Ui.Brosse("#1F11C562");
            // Clicking selects this key and rebuilds the directory list; the tree itself is not
            // rebuilt here.
            btn.Click += (s, ev) => { _selDossier = cle; RemplirRepertoire(); };

            // Déposer un poste sur ce dossier (réaffectation par glisser-déposer)
            bool cibleValide = cle == "sans" || cle == "favoris" || cle.StartsWith("d:");
            // Only "sans", "favoris" and "d:" keys accept drops. "tous" and "ecli:" entries are
            // never drop targets.
            if (cibleValide)
            {
                btn.AllowDrop = true;
                var fondNormal = btn.Background;
                btn.DragOver += (s, e) =>
                {
                    // The effect must be set on every drag-over; Move is offered only for data
                    // carrying a "PosteOpId" entry, and anything else shows the no-drop cursor.
                    e.Effects = e.Data.GetDataPresent("PosteOpId")
                        ? DragDropEffects.Move : DragDropEffects.None;
                    e.Handled = true;
                };
                btn.DragEnter += (s, e) =>
                {
                    if (e.Data.GetDataPresent("PosteOpId")) btn.Background = Ui.Brosse("#2A11C562");
                };
                btn.DragLeave += (s, e) => btn.Background = fondNormal;
                // On drop, the background is restored first, then the workstation is looked up by
                // id. Unknown and supervised workstations are ignored.
                btn.Drop += (s, e) =>
                {
                    btn.Background = fondNormal;
                    if (!e.Data.GetDataPresent("PosteOpId")) return;
                    string id = e.Data.GetData("PosteOpId") as string;
                    PosteOp p = _postes.Find(x => x.Id == id);
                    if (p == null || p.Supervise) return;
                    // Dropping on favourites only ever adds: a workstation that is already a
                    // favourite is left as it is.
                    if (cle == "favoris")
                    {
                        if (!p.Favori) BasculerFavori(p);
                    }
                    else
                    {
                        // The "d:" prefix is stripped, so "d:Clients/Acme" becomes "Clients/Acme";
                        // the "sans" key passes an empty string.
                        AffecterPosteDossier(p, cle.StartsWith("d:") ? cle.Substring(2) : "");
                    }
                    e.Handled = true;
                };
            }
            return btn;
        }

        // ============================ Dialogue ============================

        private string DemanderTexte(string titre, string invite, string boutonOk)
        {
            // Shows a modal one-line prompt. It returns the typed text on OK or Return, which may
            // be empty or untrimmed, and null on Annuler, Escape or any other close.
            var rd = Ui.Styles();
            var dlg = new Window
            {
                Width = 440,
                SizeToContent = SizeToContent.Height,
                Title = titre,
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
            dlg.Resources.MergedDictionaries.Add(rd);

            var pile = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            pile.Children.Add(new TextBlock { Text = titre, Style = (Style)rd["Titre2"], Margin = new Thickness(0, 0, 0, 6) });
            pile.Children.Add(new TextBlock { Text = invite, Style = (Style)rd["Petit"], Margin = new Thickness(0, 0, 0, 12) });

            // Input is capped at 120 characters.
            var champ = new TextBox { Style = (Style)rd["ChampTexte"], MaxLength = 120, Margin = new Thickness(0, 0, 0, 16) };
            pile.Children.Add(champ);

            var barre = new Grid();
            barre.ColumnDefinitions.Add(new ColumnDefinition());
            barre.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            barre.ColumnDefinitions.Add(new ColumnDefinition());
            var annuler = new Button { Content = "Annuler", Style = (Style)rd["BtnBase"] };
            var valider = new Button { Content = boutonOk, Style = (Style)rd["BtnPrimaire"] };
            Grid.SetColumn(annuler, 0);
            Grid.SetColumn(valider, 2);
            barre.Children.Add(annuler);
            barre.Children.Add(valider);
            pile.Children.Add(barre);

            // A one-element array serves as a mutable box the lambdas can write to. It is read
            // after `ShowDialog` returns, so it stays null unless validation ran.
            string[] res = { null };
            Action validerSaisie = () => { res[0] = champ.Text; dlg.Close(); };
            annuler.Click += (s, e) => dlg.Close();
            valider.Click += (s, e) => validerSaisie();
            // Return validates the same way as the OK button, and Escape closes without storing,
            // which leaves the result null.
            champ.KeyDown += (s, e) => { if (e.Key == Key.Return) validerSaisie(); else if (e.Key == Key.Escape) dlg.Close(); };
            // Focus is requested on `Loaded` because the box must be in a displayed window to take
            // keyboard focus.
            champ.Loaded += (s, e) => champ.Focus();

            dlg.Content = new Border
            {
                BorderBrush = Ui.Brosse("#24FFFFFF"),
                BorderThickness = new Thickness(1),
                Child = pile
            };
            dlg.ShowDialog();
            return res[0];
        }

        /// <summary>
        /// Asks for the folder type only when shared support folders are available, and otherwise
        /// always creates a personal folder. It then prompts for the name, creates the folder in
        /// the background, and expands the new path in the tree.
        /// </summary>
        private void NouveauDossier()
        {
            // Dossier SUPPORT (partagé avec tous les collaborateurs) ou PERSONNEL, au choix
            bool support = false;
            if (_c.Operateur.SupportDisponible)
            {
                var rep = MessageBox.Show(Fen,
                    "Quel type de dossier ?\n\n" +
                    "• SUPPORT : partagé — visible par tous les collaborateurs du parc supervisé.\n" +
                    "• PERSONNEL : privé à votre compte.\n\n" +
                    "Oui = Support (partagé)        Non = Personnel",
                    "Nouveau dossier", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                // Yes means a shared support folder, No means a personal one, and Cancel aborts
                // before any name is asked.
                if (rep == MessageBoxResult.Cancel) return;
                support = (rep == MessageBoxResult.Yes);
            }

            string nom = DemanderTexte(support ? "Nouveau dossier — Support partagé" : "Nouveau dossier",
                "Nom du dossier. Utilisez « / » pour un sous-dossier (ex. « Clients/Acme/Site 1 »).",
                "Créer");
            // A cancelled prompt returns null and a blank name trims to empty; both abort
            // silently. Only the ends are trimmed, so spaces around "/" inside the path are kept.
            if (nom == null) return;
            nom = nom.Trim();
            if (nom.Length == 0) return;
            // The creation call runs on a thread-pool thread, and all UI work and `_ouverts`
            // updates are posted back to the dispatcher.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                InfoDossiers res;
                // Any exception from the call is swallowed, and `default(InfoDossiers)` is used in
                // its place.
                try { res = _c.Operateur.CreerDossier(nom, support); } catch { res = default(InfoDossiers); }
                try
                {
                    Fen.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // A failed creation only shows an error toast; the tree is left untouched.
                        if (!res.Ok) { Toast("Dossier non créé.", true); return; }
                        AppliquerDossiers(res);
                        // déplier le chemin du nouveau dossier
                        string acc = "";
                        // Every ancestor prefix is marked as expanded so the new folder is
                        // visible. Example: "Clients/Acme/Site 1" adds "Clients", "Clients/Acme"
                        // and "Clients/Acme/Site 1". Empty segments such as the one in "a//b" are
                        // skipped, which gives "a" and "a/b".
                        foreach (string seg in nom.Split('/'))
                        {
                            if (seg.Length == 0) continue;
                            acc = acc.Length > 0 ? acc + "/" + seg : seg;
                            _ouverts.Add(acc);
                        }
                        // The tree is rebuilt after the expansion set is updated, so the new path
                        // shows as expanded immediately.
                        RemplirArbre();
                    }));
                }
                catch { }
            });
        }
    }
}
