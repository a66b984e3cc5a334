/*
 * Drives the agent's main WPF window, loaded from XAML, by finding its named controls through the
 * small typed FindName helpers and switching the home, settings, directory and RDP views through
 * visibility and the view flags. The « Mes postes » directory is loaded on a thread-pool worker
 * that queries the operator account, then hands the results to the dispatcher. The dispatcher
 * stores them in the list fields and calls RemplirRepertoire. That method rebuilds the folder tree
 * and renders the list for the node key held in _selDossier. A one-second timer calls Rafraichir
 * once the window is loaded, and a three-second timer hides normal toasts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace TordaRa
{
    /// <summary>Fenêtre principale de l'agent.</summary>
    internal sealed partial class FenetrePrincipale
    {
        /// <summary>
        /// Window built from the XAML; every control lookup below goes through its FindName.
        /// </summary>
        public readonly Window Fen;
        private readonly Controleur _c;
        private bool _masque;

        /// <summary>
        /// Uses an "as" cast, so a missing name or a wrong control type yields null; callers
        /// dereference the result directly, so each name they use must exist in the XAML with that
        /// type.
        /// </summary>
        private T F<T>(string nom) where T : class { return Fen.FindName(nom) as T; }
        private TextBlock T(string nom) { return F<TextBlock>(nom); }
        private Button B(string nom) { return F<Button>(nom); }
        private CheckBox C(string nom) { return F<CheckBox>(nom); }
        private FrameworkElement E(string nom) { return F<FrameworkElement>(nom); }
        /// <summary>
        /// Refresh timer: started in Loaded and stopped in Closed.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _minuterie = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Toast timer: its Tick handler stops it, so it fires once per Start.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _minuterieToast = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

        private bool _surParametres;
        private bool _connexionEnCours;
        private bool _rattachementFait;
        private bool _rattachementVerifie;
        private System.Windows.Point _dragDebut;
        private PosteOp _dragPoste;
        private bool _dragPret;
        private bool _surRdp;
        private bool _chargeRdp;
        private int _rdpEditId;
        private ChatIa _ia;
        private bool _modeBridgeDispo;
        private bool _modeRalreno;
        private List<ConnexionRdp> _rdp = new List<ConnexionRdp>();
        private string _challenge = "";
        private string _rubrique = "poste";

        public FenetrePrincipale(Controleur c)
        {
            this._c = c;
            // The window must be loaded before anything below, since every helper looks up
            // controls in it.
            Fen = Ui.ChargerFenetre("fenetre.xaml");
            // Ne déborde jamais du champ (barre des tâches / bords d'écran).
            try { Fen.MaxHeight = SystemParameters.WorkArea.Height - 40; } catch { }
            var logo = Ui.Logo();
            Fen.Icon = Ui.Icone();
            F<System.Windows.Controls.Image>("Logo").Source = logo;
            AppliquerMarque();
            Cabler();
            // The startup option is only shown when the controller reports Hote.
            E("OptDemarrage").Visibility = _c.Hote ? Visibility.Visible : Visibility.Collapsed;
            AfficherRubrique("poste");
            BornerDefilements();
            // A failing refresh is logged with its message instead of escaping the dispatcher, and
            // the next tick tries again.
            _minuterie.Tick += delegate { try { Rafraichir(); } catch (Exception ex) { Journal.Ecrire("rafraîchissement : " + ex.Message); } };
            _minuterieToast.Tick += delegate { _minuterieToast.Stop(); E("Notif").Visibility = Visibility.Collapsed; };
            Fen.Closed += delegate { _minuterie.Stop(); };
            // Refreshes once right away on Loaded so the first display does not wait a full second
            // for the timer.
            Fen.Loaded += delegate { Rafraichir(); _minuterie.Start(); };
            RafraichirReglages();
        }

        /// <summary>Détails d'intégration : seul le nom est mis en avant.</summary>
        private void AppliquerMarque()
        {
            // With branding inactive, the title and help texts keep their XAML defaults.
            if (!Marque.Active) return;
            var titre = T("NomMarque");
            titre.Inlines.Clear();
            titre.Inlines.Add(new System.Windows.Documents.Run(Marque.Nom));
            titre.TextTrimming = TextTrimming.CharacterEllipsis;   // jamais de débordement
            titre.MaxWidth = 320;
            // Joins whichever contact parts exist: mail "a@b" and phone "01" give "a@b  ·  01";
            // only one gives that part alone; neither gives an empty string.
            var contact = (Marque.Mail.Length > 0 ? Marque.Mail : "")
                        + (Marque.Mail.Length > 0 && Marque.Tel.Length > 0 ? "  ·  " : "")
                        + (Marque.Tel.Length > 0 ? Marque.Tel : "");
            // The help block appears only when there is help text or a contact, and each of its
            // two lines is hidden on its own when empty.
            if (Marque.Aide.Length > 0 || contact.Length > 0)
            {
                T("AideMarqueTexte").Text = Marque.Aide;
                T("AideMarqueTexte").Visibility = Marque.Aide.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                T("AideMarqueContact").Text = contact;
                T("AideMarqueContact").Visibility = contact.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                E("AideMarque").Visibility = Visibility.Visible;
            }
            if (Marque.Signature)
            {
                T("Signature").Text = "Propulsé par RALRENO Bridge";
                T("Signature").Visibility = System.Windows.Visibility.Visible;
            }
        }

        public void Montrer(string vue)
        {
            // A minimized window is restored before Show and Activate, otherwise it would stay
            // minimized.
            if (Fen.WindowState == WindowState.Minimized) Fen.WindowState = WindowState.Normal;
            Fen.Show();
            Fen.Activate();
            // Setting Topmost to true and then back to false pulls the window in front without
            // keeping it above other windows.
            Fen.Topmost = true; Fen.Topmost = false;   // passe au premier plan sans rester bloquée
            // Any view other than "parametres" shows the home view; "connecter" also puts focus in
            // the remote ID field.
            AfficherVue(vue == "parametres");
            if (vue == "connecter") F<TextBox>("ChampIdDistant").Focus();
        }

        /// <summary>
        /// Error toasts use red colours and start no timer, so this timer never hides them; Stop
        /// first cancels a pending hide from an earlier toast so a new message gets its full three
        /// seconds.
        /// </summary>
        private void Toast(string texte, bool erreur = false)
        {
            T("NotifTexte").Text = texte;
            T("NotifTexte").Foreground = Ui.Brosse(erreur ? "#FF8E88" : "#EAF1F8");
            ((Border)E("Notif")).Background = Ui.Brosse(erreur ? "#2E1C22" : "#15283D");
            ((Border)E("Notif")).BorderBrush = Ui.Brosse(erreur ? "#80F0605A" : "#4011C562");
            E("Notif").Visibility = Visibility.Visible;
            _minuterieToast.Stop();
            if (!erreur) _minuterieToast.Start();
        }

        // ---------- Navigation ----------
        private void AfficherVue(bool parametres)
        {
            // Clearing the directory and RDP flags makes RemplirRepertoire ignore results that
            // arrive after leaving that view.
            _surParametres = parametres;
            _surRepertoire = false;
            _surRdp = false;
            E("VueRepertoire").Visibility = Visibility.Collapsed;
            E("VueCarnetRdp").Visibility = Visibility.Collapsed;
            E("VueAccueil").Visibility = parametres ? Visibility.Collapsed : Visibility.Visible;
            E("VueParametres").Visibility = parametres ? Visibility.Visible : Visibility.Collapsed;
            if (parametres) RafraichirReglages();
        }

        /// <summary>« Mes postes » : répertoire Bridge si connecté, sinon on invite à se connecter.</summary>
        private void OuvrirEspacePostes()
        {
            // Without a signed-in account, the settings view is shown with a hint instead of the
            // directory.
            if (_c.Operateur.Connecte) { AfficherRepertoire(); return; }
            AfficherVue(true);
            Toast("Connectez-vous à votre compte Bridge ci-dessous.");
        }

        // ---------- Répertoire des postes (onglet « Mes postes ») ----------
        private bool _surRepertoire, _chargeRepertoire;
        private List<PosteOp> _postes = new List<PosteOp>();
        private List<string> _dossiers = new List<string>();
        private List<string> _dossiersPerso = new List<string>();
        private List<string> _dossiersSupport = new List<string>();
        private List<PosteEset> _postesEset = new List<PosteEset>();
        private List<ClientSupport> _clientsSupport = new List<ClientSupport>();
        private List<TacheSupport> _tachesSupport = new List<TacheSupport>();
        /// <summary>
        /// Selected tree node key: "tous", "favoris", "sans", "d:&lt;path&gt;", "eset",
        /// "clients-support", "taches-support", "sup-bridge", "cli:&lt;client&gt;" or
        /// "ecli:&lt;client&gt;".
        /// </summary>
        private string _selDossier = "tous";
        private readonly HashSet<string> _ouverts = new HashSet<string>();
        /// <summary>
        /// Keys of collapsed groups, such as "supcli:&lt;client&gt;" for a supervised client
        /// header.
        /// </summary>
        private readonly HashSet<string> _esetReplie = new HashSet<string>();

        private void AfficherRepertoire()
        {
            _surParametres = false;
            _surRepertoire = true;
            _surRdp = false;
            // Sans profil Bridge, on commence sur le parc supervisé.
            _selDossier = _c.Operateur.ProfilBridge ? "tous" : "eset";
            E("VueAccueil").Visibility = Visibility.Collapsed;
            E("VueParametres").Visibility = Visibility.Collapsed;
            E("VueCarnetRdp").Visibility = Visibility.Collapsed;
            E("VueRepertoire").Visibility = Visibility.Visible;
            T("RepEmail").Text = _c.Operateur.Email;
            bool plein = _c.Operateur.ProfilBridge;
            E("RepCarteId").Visibility = plein ? Visibility.Visible : Visibility.Collapsed;
            E("BtnNouveauDossier").Visibility = plein ? Visibility.Visible : Visibility.Collapsed;
            // The invite button is shown with a full profile, or when support is available even
            // without one.
            E("BtnInviterPoste").Visibility = plein || _c.Operateur.SupportDisponible ? Visibility.Visible : Visibility.Collapsed;
            ChargerRepertoire();
        }

        private void ChargerRepertoire()
        {
            // Returns at once while a load is running or when the account is not connected.
            if (_chargeRepertoire || !_c.Operateur.Connecte) return;
            _chargeRepertoire = true;
            T("RepVide").Visibility = Visibility.Visible;
            T("RepVide").Text = "Chargement…";
            E("RepListe").Visibility = Visibility.Collapsed;
            // The worker only calls the account; all UI changes are posted back to the dispatcher
            // below.
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Each section starts empty, so when the profile lacks it or its calls fail, an
                // empty list replaces the previous data.
                var postes = new List<PosteOp>();
                var dossiers = new InfoDossiers { Perso = new List<string>(), Support = new List<string>() };
                var ep = new List<PosteEset>();
                var cs = new List<ClientSupport>();
                var ts = new List<TacheSupport>();
                // Only the exception type name is logged; the two sections fail independently of
                // each other.
                try { if (_c.Operateur.ProfilBridge) { postes = _c.Operateur.Postes(); dossiers = _c.Operateur.Dossiers(); } }
                catch (Exception ex) { Journal.Ecrire("répertoire : " + ex.GetType().Name); }
                try { if (_c.Operateur.SupportDisponible) { ep = _c.Operateur.PostesSupport(); cs = _c.Operateur.ClientsSupport(); ts = _c.Operateur.TachesSupport(); } }
                catch (Exception ex) { Journal.Ecrire("parc supervisé : " + ex.GetType().Name); }
                // Failures of ChargerMoi are ignored without logging.
                try { _c.Operateur.ChargerMoi(); } catch { }
                try
                {
                    // Results are applied on the UI thread, where the in-flight flag is cleared
                    // before the fields are replaced and the view is rendered.
                    Fen.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        _chargeRepertoire = false;
                        _postes = postes;
                        AppliquerDossiers(dossiers);
                        _postesEset = ep;
                        _clientsSupport = cs;
                        _tachesSupport = ts;
                        RemplirRepertoire();
                    }));
                }
                catch { _chargeRepertoire = false; }
            });
        }

        private void RemplirRepertoire()
        {
            // Does nothing when the directory view is not showing, for example when a load
            // finishes after switching to settings.
            if (!_surRepertoire) return;
            RemplirArbre();
            MajLicence();

            // Search text is trimmed and lowercased, then matched as a substring.
            string q = F<TextBox>("RepRecherche").Text.Trim().ToLowerInvariant();
            // Special node keys go to their own renderers and return; only "tous", "favoris",
            // "sans" and "d:" keys use the list below.
            if (_selDossier == "eset") { RemplirParcEset(q); return; }
            if (_selDossier == "clients-support") { RemplirClientsSupport(q); return; }
            if (_selDossier == "taches-support") { RemplirTachesSupport(q); return; }
            if (_selDossier == "sup-bridge") { RemplirPostesSupervises(q); return; }
            // The prefix is stripped: "cli:Acme" passes "Acme", and "ecli:Acme" also passes
            // "Acme".
            if (_selDossier.StartsWith("cli:")) { RemplirClientUnifie(_selDossier.Substring(4), q); return; }
            if (_selDossier.StartsWith("ecli:")) { RemplirPostesClientEset(_selDossier.Substring(5), q); return; }

            var liste = new List<PosteOp>();
            foreach (var p in _postes)
            {
                if (p.Supervise) continue; // parc supervisé : autre espace (ESET)
                if (_selDossier == "favoris" && !p.Favori) continue;
                if (_selDossier == "sans" && (p.Client ?? "").Trim().Length > 0) continue;
                // For a folder key such as "d:Clients", the station's client path must be that
                // folder or lie below it.
                if (_selDossier.StartsWith("d:") && !DansDossier(p, _selDossier.Substring(2))) continue;
                // Fields are joined with spaces, so a query can span two of them: "pc1 acme"
                // matches name "PC1" followed by client "Acme".
                if (q.Length > 0 && !(p.Nom + " " + p.Client + " " + p.Numero + " " + p.Os + " " + p.Utilisateur + " " + p.Machine).ToLowerInvariant().Contains(q)) continue;
                liste.Add(p);
            }
            // Favoris d'abord, puis les connectés, puis par nom.
            liste.Sort(delegate(PosteOp a, PosteOp b)
            {
                if (a.Favori != b.Favori) return a.Favori ? -1 : 1;
                if (a.EnLigne != b.EnLigne) return a.EnLigne ? -1 : 1;
                return string.Compare(a.Nom, b.Nom, StringComparison.CurrentCultureIgnoreCase);
            });

            // The title shows the node name and count, e.g. "Favoris  (3)".
            T("RepTitreDossier").Text = TitreDossier() + "  (" + liste.Count + ")";
            var pile = E("RepListe") as System.Windows.Controls.StackPanel;
            pile.Children.Clear();
            foreach (var p in liste) pile.Children.Add(LignePoste(p));
            bool vide = liste.Count == 0;
            T("RepVide").Visibility = vide ? Visibility.Visible : Visibility.Collapsed;
            // The empty message depends on the case: no stations at all, an empty folder with no
            // search, or a search with no match.
            T("RepVide").Text = _postes.Count == 0 ? "Aucun poste dans votre carnet."
                : (q.Length == 0 && _selDossier.StartsWith("d:") ? "Ce dossier est vide. Glissez-y un poste, ou faites un clic droit sur un poste → « Déplacer vers un dossier… »."
                : "Aucun poste ne correspond.");
            E("RepListe").Visibility = vide ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Postes dont le parc est supervisé : groupés par client.</summary>
        private void RemplirPostesSupervises(string q)
        {
            var filtres = new List<PosteOp>();
            foreach (var p in _postes)
            {
                // Only supervised stations are listed here; the other renderer skips exactly
                // these.
                if (!p.Supervise) continue;
                if (q.Length > 0 && !(p.Nom + " " + p.Client + " " + p.Numero + " " + p.Os + " " + p.Utilisateur + " " + p.Machine).ToLowerInvariant().Contains(q)) continue;
                filtres.Add(p);
            }
            var groupes = new Dictionary<string, List<PosteOp>>();
            foreach (var p in filtres)
            {
                // Groups by trimmed client name; a blank or null client goes to "(sans client)".
                string cle = (p.Client ?? "").Trim().Length > 0 ? p.Client.Trim() : "(sans client)";
                List<PosteOp> lst;
                if (!groupes.TryGetValue(cle, out lst)) { lst = new List<PosteOp>(); groupes[cle] = lst; }
                lst.Add(p);
            }
            var noms = new List<string>(groupes.Keys);
            noms.Sort((a, b) => string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase));
            T("RepTitreDossier").Text = "Postes supervisés  (" + filtres.Count + ")";
            var pile = E("RepListe") as System.Windows.Controls.StackPanel;
            pile.Children.Clear();
            // Headers are only drawn with several groups or with a single real client; a lone
            // "(sans client)" group is listed flat.
            bool plusieurs = noms.Count > 1 || (noms.Count == 1 && noms[0] != "(sans client)");
            foreach (var nom in noms)
            {
                var lst = groupes[nom];
                // Inside a group, online stations come first, then name order.
                lst.Sort(delegate(PosteOp a, PosteOp b)
                {
                    if (a.EnLigne != b.EnLigne) return a.EnLigne ? -1 : 1;
                    return string.Compare(a.Nom, b.Nom, StringComparison.CurrentCultureIgnoreCase);
                });
                bool replie = false;
                if (plusieurs)
                {
                    // Collapsed state is ignored while searching, so every match stays visible.
                    replie = _esetReplie.Contains("supcli:" + nom) && q.Length == 0;
                    pile.Children.Add(EnteteGroupeSupervise(nom, lst.Count, replie));
                }
                // A collapsed group keeps its header but adds none of its stations.
                if (replie) continue;
                foreach (var p in lst) pile.Children.Add(LignePoste(p));
            }
            bool vide = filtres.Count == 0;
            T("RepVide").Visibility = vide ? Visibility.Visible : Visibility.Collapsed;
            T("RepVide").Text = q.Length == 0 ? "Aucun poste supervisé pour ce compte." : "Aucun poste ne correspond.";
            E("RepListe").Visibility = vide ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Builds a flat button whose content is a three-column grid of chevron, client name and
        /// count; clicking toggles the group's collapse key and re-renders the whole directory.
        /// </summary>
        private FrameworkElement EnteteGroupeSupervise(string client, int nb, bool replie)
        {
            var ligne = new Grid { Margin = new Thickness(0, 8, 0, 2) };
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var chev = new TextBlock { Text = replie ? "▸" : "▾", Foreground = Ui.Brosse("#93A3B6"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            Grid.SetColumn(chev, 0);
            ligne.Children.Add(chev);
            var nom = new TextBlock { Text = client, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Ui.Brosse("#EAF1F8"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(nom, 1);
            ligne.Children.Add(nom);
            var cpt = new TextBlock { Text = nb.ToString(), Foreground = Ui.Brosse("#8193A6"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(cpt, 2);
            ligne.Children.Add(cpt);
            var bouton = new Button { Style = (Style)Fen.FindResource("BtnPlat"), Height = 36, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, Padding = new Thickness(8, 0, 10, 0), Content = ligne, Margin = new Thickness(0, 0, 0, 2) };
            bouton.Click += delegate
            {
                string cle = "supcli:" + client;
                if (_esetReplie.Contains(cle)) _esetReplie.Remove(cle); else _esetReplie.Add(cle);
                RemplirRepertoire();
            };
            return bouton;
        }

        /// <summary>
        /// Exact match or descendant: client "Clients/Acme" is in folder "Clients", but "ClientsX"
        /// is not, because the test requires the "/" separator.
        /// </summary>
        private bool DansDossier(PosteOp p, string chemin)
        {
            string c = (p.Client ?? "").Trim();
            return c == chemin || c.StartsWith(chemin + "/");
        }

        /// <summary>
        /// Returns the last path segment: "d:Clients/Acme" gives "Acme"; a key with no "/" is
        /// returned as it is after the "d:" strip.
        /// </summary>
        private string TitreDossier()
        {
            if (_selDossier == "tous") return "Tous les postes";
            if (_selDossier == "favoris") return "Favoris";
            if (_selDossier == "sans") return "Sans dossier";
            var d = _selDossier.StartsWith("d:") ? _selDossier.Substring(2) : _selDossier;
            int i = d.LastIndexOf('/');
            return i < 0 ? d : d.Substring(i + 1);
        }

        // ---------- Arbre de dossiers ----------
        private void AppliquerDossiers(InfoDossiers d)
        {
            // Null lists from the server become empty lists.
            _dossiersSupport = d.Support ?? new List<string>();
            _dossiersPerso = d.Perso ?? new List<string>();
            // Personal folders come first, then support folders not already present, without
            // duplicates.
            var tous = new List<string>(_dossiersPerso);
            foreach (var c in _dossiersSupport) if (!tous.Contains(c)) tous.Add(c);
            _dossiers = tous;
        }

        /// <summary>Chemins (dossiers créés + clients des postes) → arbre.</summary>
        private NoeudDossier ConstruireArbre()
        {
            var racine = new NoeudDossier();
            // Walks a path segment by segment, creating missing nodes; empty segments are skipped,
            // so "A//B/" yields nodes A and A/B.
            Action<string, bool> ajouter = delegate(string chemin, bool compte)
            {
                var n = racine;
                string courant = "";
                foreach (var part in chemin.Split('/'))
                {
                    if (part.Length == 0) continue;
                    courant = courant.Length > 0 ? courant + "/" + part : part;
                    NoeudDossier enfant;
                    if (!n.Enfants.TryGetValue(part, out enfant))
                    {
                        enfant = new NoeudDossier { Nom = part, Chemin = courant };
                        n.Enfants[part] = enfant;
                    }
                    n = enfant;
                    // When counting, every node along the path is incremented, so a station in
                    // "A/B" counts toward both A and A/B.
                    if (compte) n.N++;
                }
            };
            // Created folders add nodes with no count so empty folders still appear in the tree.
            foreach (var c in _dossiers) ajouter(c, false);
            foreach (var p in _postes)
            {
                if (p.Supervise) continue;
                var c = (p.Client ?? "").Trim();
                // Non-supervised stations add their client path as a counted folder, even when no
                // such folder was created.
                if (c.Length > 0) ajouter(c, true);
            }
            return racine;
        }

        /// <summary>Remplit l'arbre des dossiers et du parc supervisé.</summary>
        private void RemplirArbre()
        {
            var pile = E("RepArbre") as System.Windows.Controls.StackPanel;
            // The whole tree is rebuilt from scratch on each render.
            pile.Children.Clear();
            // Le parc supervisé est un autre monde : son rendu (et l'ajout de client)
            // se fait plus bas dans tous les cas, quel que soit le profil.
            if (_c.Operateur.ProfilBridge)
            {
            // Counts exclude supervised stations, matching the filter used by RemplirRepertoire.
            int nbFav = 0, nbSans = 0, nbTous = 0;
            foreach (var p in _postes)
            {
                if (p.Supervise) continue;
                nbTous++;
                if (p.Favori) nbFav++;
                if ((p.Client ?? "").Trim().Length == 0) nbSans++;
            }
            pile.Children.Add(NoeudBouton("tous", "Tous les postes", nbTous, 0, false));
            pile.Children.Add(NoeudBouton("favoris", "Favoris", nbFav, 0, false));
            AjouterNoeuds(ConstruireArbre(), 0, pile);
            // "Sans dossier" only appears when at least one station has no client.
            if (nbSans > 0) pile.Children.Add(NoeudBouton("sans", "Sans dossier", nbSans, 0, true));
            }
            bool supportDispo = _c.Operateur.SupportDisponible;
            // Le parc supervisé (monter en support) est un autre monde : il reste
            // accessible même sans abonnement Bridge.
            var clientsSup = ClientsSupervises();
            if (clientsSup.Count > 0 || supportDispo)
            {
                // The section header is only added when personal nodes are already above it.
                if (pile.Children.Count > 0) pile.Children.Add(EnteteArbre("Parc supervisé"));
                foreach (var cs in clientsSup)
                    pile.Children.Add(NoeudBouton("cli:" + cs.Nom, (cs.Alerte ? "⚠ " : "") + cs.Nom, cs.Nb, 0, true));
                if (supportDispo) pile.Children.Add(NoeudBouton("taches-support", "Tous les tickets", _tachesSupport.Count, 0, false));
                pile.Children.Add(ActionArbre("＋  Ajouter un client", delegate { AjouterClientSupervise(); }));
                pile.Children.Add(ActionArbre("＋  Inviter un poste", delegate { InviterPoste(null); }));
            }
        }

        /// <summary>Clients supervisés : parc ESET + postes supervisés + dossiers de support.</summary>
        private List<ClientSup> ClientsSupervises()
        {
            // The map ignores case, so "Acme" and "ACME" merge and the first spelling seen is
            // kept.
            var map = new Dictionary<string, ClientSup>(StringComparer.CurrentCultureIgnoreCase);
            Func<string, ClientSup> clientDe = delegate(string nom)
            {
                string k = (nom ?? "").Trim().Length > 0 ? nom.Trim() : "(sans client)";
                ClientSup cs;
                if (!map.TryGetValue(k, out cs)) { cs = new ClientSup { Nom = k }; map[k] = cs; }
                return cs;
            };
            var lies = new HashSet<string>();
            // Collects the station numbers of ESET entries marked as linked.
            foreach (var e in _postesEset) if (e.Lie) lies.Add(e.BridgeNumero);
            // Every ESET entry counts toward its client, and one alert flags the whole client.
            foreach (var e in _postesEset) { var cs = clientDe(e.Client); cs.Nb++; if (e.Alerte) cs.Alerte = true; }
            foreach (var p in _postes)
            {
                if (!p.Supervise) continue;
                // A supervised station whose 9-character number matches a linked ESET entry is
                // skipped, so the same machine is counted once.
                if (p.Numero.Length == 9 && lies.Contains(p.Numero)) continue;
                clientDe(p.Client).Nb++;
            }
            // Support folders make sure their client exists, even with a count of zero.
            foreach (var d in _dossiersSupport) clientDe(d);
            var res = new List<ClientSup>(map.Values);
            // Clients with alerts come first, then the rest by name.
            res.Sort(delegate(ClientSup a, ClientSup b)
            {
                if (a.Alerte != b.Alerte) return a.Alerte ? -1 : 1;
                return string.Compare(a.Nom, b.Nom, StringComparison.CurrentCultureIgnoreCase);
            });
            return res;
        }

        /// <summary>
        /// Builds a flat, left-aligned action link for the tree that runs the given action on
        /// click.
        /// </summary>
        private System.Windows.Controls.Button ActionArbre(string texte, Action action)
        {
            var b = new System.Windows.Controls.Button { Style = (Style)Fen.FindResource("BtnPlat"), Height = 32, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, Padding = new Thickness(10, 0, 8, 0), Margin = new Thickness(0, 2, 0, 0), Content = new TextBlock { Text = texte, Foreground = Ui.Brosse("#9FD9C3"), VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 } };
            b.Click += delegate { action(); };
            return b;
        }
    }
}
