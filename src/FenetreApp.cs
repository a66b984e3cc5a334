/*
 * Hosts every native WPF window of the agent on one background STA thread, which starts only when
 * a window is first needed. Public calls may come from any thread: each goes through Assurer,
 * which creates the Application once and waits until it exists, then queues its work on that
 * Application's Dispatcher with BeginInvoke so the caller returns at once. The constructor links
 * relay events (state change, chat, transfer) to the banner and plugs restart and recording UI
 * helpers into the relays. Window and viewer counts are kept with volatile and Interlocked so
 * Fermee can be read off the UI thread. Ui supplies shared pieces: brand logo with embedded
 * fallback, accessibility text scale, styles from embedded XAML, brushes, size and code
 * formatting, clipboard retries and a password dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace TordaRa {

    // Hôte des fenêtres natives, sur un fil WPF dédié (STA).
    internal sealed class FenetreApp {
        private readonly Controleur _c;
        private Thread _fil;
        private Application _app;
        private FenetrePrincipale _fenetre;
        /// <summary>
        /// True from the main window's Show until its Closed; _ouverteUneFois is never cleared once
        /// Ouvrir or a viewer opening sets it.
        /// </summary>
        private volatile bool _ouverte;
        private volatile bool _ouverteUneFois;
        /// <summary>
        /// Viewers opened or being opened: incremented before dispatching, decremented on Closed or
        /// when construction fails, and read with VolatileRead.
        /// </summary>
        private int _visionneuses;
        /// <summary>
        /// Created and used only on the UI thread, lazily, once spectators exist; other threads
        /// only test it for null.
        /// </summary>
        private Bandeau _bandeau;
        /// <summary>
        /// Guards only the one-time creation of _fil in Assurer.
        /// </summary>
        private readonly object _verrou = new object();
        /// <summary>
        /// Set once, when the Application exists or its creation has failed, and never reset, so
        /// later waits return immediately.
        /// </summary>
        private readonly ManualResetEvent _pret = new ManualResetEvent(false);
        /// <summary>
        /// Open access dialogs keyed by Sp; read and changed only inside dispatched delegates,
        /// hence only on the UI thread.
        /// </summary>
        private readonly Dictionary<string, DialogueDemande> _demandes = new Dictionary<string, DialogueDemande>();

        /// <summary>
        /// No thread starts here: the handlers only reach Assurer when there is a banner or
        /// spectators to show one for.
        /// </summary>
        public FenetreApp(Controleur c) {
            _c = c;
            c.Fenetres = this;
            var r = c.Relais;
            r.Changement += SynchroniserBandeau;
            r.ChatRecu += (de, texte) => SurBandeau(b => b.MessageRecu(de, texte));
            r.TransfertChange += t => SurBandeau(b => b.TransfertChange(t));
            r.Outils.BrancherRedemarrage(new RedemarrageUi(this, r.Outils));
            r.BrancherEnregistrement(new EnregistrementUi(this, r));
        }

        // Exécute une action sur le fil des fenêtres.
        public bool Executer(Action action) {
            // False means the thread was not ready within the wait, and the action is dropped;
            // exceptions from the action are logged instead of escaping the dispatcher loop.
            if (!Assurer()) return false;
            _app.Dispatcher.BeginInvoke(new Action(delegate {
                try { action(); } catch (Exception ex) { Journal.Ecrire("fenêtre native : " + ex.Message); }
            }));
            return true;
        }

        // Ouvre la fenêtre de demande d'accès (consentement local).
        public void OuvrirDemande(Demande d) {
            // Copied into locals so the delegate, run later on the UI thread, uses the values read
            // at call time.
            string sp = d.Sp; string qui = d.Qui; bool fiable = d.Fiable;
            bool ok = Executer(delegate {
                // A second request for the same Sp is ignored while its dialog is still
                // registered.
                if (_demandes.ContainsKey(sp)) return;
                var dlg = new DialogueDemande(qui, fiable, 60,
                    oui => { _demandes.Remove(sp); _c.Relais.Repondre(sp, oui); });
                // Closing without answering also frees Sp for a new request; Remove on an absent
                // key does nothing.
                dlg.Fen.Closed += delegate { _demandes.Remove(sp); };
                _demandes[sp] = dlg;
                dlg.Montrer();
            });
            // When no window can be shown, the request is refused rather than left pending; errors
            // from that reply are swallowed.
            if (!ok) { try { _c.Relais.Repondre(sp, false); } catch { } }
        }

        public void FermerDemande(string sp) {
            Executer(delegate {
                DialogueDemande d;
                // Removed before Fermer, so the Closed handler's own Remove finds nothing left.
                if (_demandes.TryGetValue(sp, out d)) { _demandes.Remove(sp); d.Fermer(); }
            });
        }

        // Le bandeau suit l'état réel des relais : montré pendant une prise de
        // main, caché à sa fin. Il n'existe qu'après la première prise de main.
        private void SynchroniserBandeau() {
            // With no spectators and no banner there is nothing to hide, so the UI thread is not
            // started for nothing.
            if (_c.Relais.Spectateurs == 0 && _bandeau == null) return;
            if (!Assurer()) return;
            _app.Dispatcher.BeginInvoke(new Action(delegate {
                try {
                    // Spectators is read again here because the count may have changed between the
                    // event and this delegate running.
                    if (_c.Relais.Spectateurs > 0) { if (_bandeau == null) _bandeau = new Bandeau(_c); _bandeau.Montrer(); }
                    else if (_bandeau != null) _bandeau.Cacher();
                } catch (Exception ex) { Journal.Ecrire("bandeau : " + ex); }
            }));
        }

        private void SurBandeau(Action<Bandeau> action) {
            // Chat or transfer events arriving before the banner has been created are dropped by
            // the null check inside the delegate.
            if (_bandeau == null && _c.Relais.Spectateurs == 0) return;
            if (!Assurer()) return;
            _app.Dispatcher.BeginInvoke(new Action(delegate {
                try { if (_bandeau != null) action(_bandeau); }
                catch (Exception ex) { Journal.Ecrire("bandeau : " + ex.Message); }
            }));
        }

        // Le fil des fenêtres natives, démarré à la demande, à la
        // première fenêtre.
        private bool Assurer() {
            // The lock stops concurrent first callers from creating two threads; the wait on _pret
            // happens outside it.
            lock (_verrou) {
                if (_fil == null) {
                    _fil = new Thread(() => {
                        try {
                            // OnExplicitShutdown keeps the dispatcher alive when every window is
                            // closed; only Arreter ends it.
                            _app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                            // Signalled before Run: the Dispatcher exists once the Application is
                            // built, and BeginInvoke calls queued before Run starts are processed
                            // when the loop begins.
                            _pret.Set();
                            _app.Run();
                        } catch (Exception ex) {
                            // Setting _pret here releases waiters at once; if the Application was
                            // never built, _app stays null and Assurer returns false.
                            Journal.Ecrire("fenêtres natives impossibles : " + ex);
                            _pret.Set();
                        }
                    }) { IsBackground = true, Name = "fenetres-wpf" };
                    // WPF requires STA, and the apartment must be set before Start.
                    _fil.SetApartmentState(ApartmentState.STA);
                    _fil.Start();
                }
            }
            // Waits at most 15000 ms on the first call; once set, the event returns immediately.
            return _pret.WaitOne(15000) && _app != null;
        }

        // Vrai quand la fenêtre principale, ouverte au moins une fois, est
        // fermée, sans visionneuse ouverte ni spectateur.
        public bool Fermee { get { return _ouverteUneFois && !_ouverte && Thread.VolatileRead(ref _visionneuses) == 0 && _c.Relais.Spectateurs == 0; } }
        public bool VisionneuseOuverte { get { return Thread.VolatileRead(ref _visionneuses) > 0; } }

        // Montre la fenêtre principale demandée, depuis n'importe
        // quel fil ; la crée la première fois.
        public bool Ouvrir(string vue) {
            // Only one main window exists at a time; after it closes, Closed resets _fenetre, so
            // the next call creates a new one.
            if (!Assurer()) return false;
            _app.Dispatcher.BeginInvoke(new Action(delegate {
                try {
                    if (_fenetre == null) {
                        _fenetre = new FenetrePrincipale(_c);
                        _fenetre.Fen.Closed += delegate { _fenetre = null; _ouverte = false; };
                        _ouverte = true; _ouverteUneFois = true;
                        _fenetre.Fen.Show();
                    }
                    // Runs both right after creation and on an existing window, so the requested
                    // view is always shown.
                    _fenetre.Montrer(vue);
                } catch (Exception ex) { Journal.Ecrire("fenêtre principale : " + ex); }
            }));
            return true;
        }

        /// <summary>
        /// Keeps every digit without limit, so separators are ignored when comparing numbers:
        /// "567-890-123" gives "567890123".
        /// </summary>
        private static string Chiffres(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char ch in s) if (ch >= '0' && ch <= '9') sb.Append(ch);
            return sb.ToString();
        }

        // Ouvre une visionneuse de poste, depuis n'importe quel fil ;
        // plusieurs peuvent coexister, une par poste.
        public bool OuvrirVisionneuse(string id, string mdp) {
            if (!Assurer()) return false;
            // Counted before the window exists, so VisionneuseOuverte and Fermee see the viewer at
            // once; the catch below undoes it on failure.
            Interlocked.Increment(ref _visionneuses);
            _ouverteUneFois = true;
            _app.Dispatcher.BeginInvoke(new Action(delegate {
                try {
                    var v = new Visionneuse(_c, id, mdp);
                    v.Fen.Closed += delegate { Interlocked.Decrement(ref _visionneuses); };
                    v.Afficher();
                    // Le favori du poste s'affiche sans attendre l'inventaire.
                    string num = FenetreApp.Chiffres(id);
                    // The station list is fetched on the thread pool so the UI thread is not
                    // blocked, and the result is sent back through the viewer's own dispatcher.
                    // Any failure is ignored and the viewer simply shows no favourite.
                    System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                        try {
                            var postes = _c.Operateur.Postes();
                            // First station whose digits match: an id "123 456 789" finds Numero
                            // "123456789"; no match leaves p null.
                            PosteOp p = postes.Find(x => Chiffres(x.Numero) == num);
                            if (p != null && !string.IsNullOrEmpty(p.Id))
                                v.Fen.Dispatcher.BeginInvoke(new Action(delegate { v.ActiverFavori(p.Id, p.Favori); }));
                        } catch { }
                    });
                } catch (Exception ex) { Interlocked.Decrement(ref _visionneuses); Journal.Ecrire("visionneuse : " + ex); }
            }));
            return true;
        }

        // Ouvre une visionneuse par ticket.
        public bool OuvrirVisionneuseParTicket(string id, string nom,
                                                string ticket, string idCarnet, bool favori) {
            if (!Assurer()) return false;
            Interlocked.Increment(ref _visionneuses);
            _ouverteUneFois = true;
            _app.Dispatcher.BeginInvoke(new Action(delegate {
                try {
                    // The ticket form already carries the favourite flag, so no station lookup
                    // follows.
                    var v = new Visionneuse(_c, id, nom, ticket, idCarnet, favori);
                    v.Fen.Closed += delegate { Interlocked.Decrement(ref _visionneuses); };
                    v.Afficher();
                } catch (Exception ex) { Interlocked.Decrement(ref _visionneuses); Journal.Ecrire("visionneuse (ticket) : " + ex); }
            }));
            return true;
        }

        public void Arreter() {
            // Nothing to stop when the Application was never built; Shutdown is queued because it
            // must run on the Application's own thread, after which Run returns and the thread
            // ends.
            if (_app == null) return;
            try { _app.Dispatcher.BeginInvoke(new Action(() => _app.Shutdown())); } catch { }
        }
    }

    // Ressources communes : logo de la marque, charte cliente, styles.
    internal static class Ui {
        private static ResourceDictionary _styles;

        /// <summary>
        /// Zero means not yet computed; the factor is read from the registry once and then cached.
        /// </summary>
        private static double _agrandi;

        /// <summary>
        /// The "make text bigger" factor of Windows' accessibility settings (TextScaleFactor, 100
        /// to 225 %), read once: 1 without the setting. WPF does not apply it by itself.
        /// </summary>
        public static double Agrandi {
            get {
                if (_agrandi == 0) {
                    double f = 1;
                    try {
                        object v = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Accessibility", "TextScaleFactor", null);
                        // A value of 150 gives 1.5; 100, 250, a missing value or a non-integer
                        // keeps 1.
                        if (v is int && (int)v > 100 && (int)v <= 225) f = (int)v / 100.0;
                    } catch { }
                    _agrandi = f;
                }
                return _agrandi;
            }
        }

        // Taille de police agrandie comme le texte de Windows.
        public static double P(double taille) { return taille * Agrandi; }

        // Police des fenêtres construites dans le code, comme celle de DemanderMotDePasse.
        public static System.Windows.Media.FontFamily Police { get { return new System.Windows.Media.FontFamily("Segoe UI"); } }

        public static BitmapImage Logo() {
            // Logo de la marque s'il est fourni, sinon le logo embarqué.
            if (Marque.LogoPng != null) {
                try {
                    // OnLoad decodes the whole stream during EndInit, so disposing the stream
                    // afterwards is harmless; Freeze lets other threads use the bitmap.
                    using (var ms = new System.IO.MemoryStream(Marque.LogoPng)) {
                        var bi = new BitmapImage();
                        bi.BeginInit(); bi.StreamSource = ms;
                        bi.CacheOption = BitmapCacheOption.OnLoad; bi.EndInit(); bi.Freeze();
                        return bi;
                    }
                } catch (Exception ex) {
                    Journal.Ecrire("logo de la marque illisible : " + ex.Message);
                    // Clearing the bytes makes later calls, Icone included, go straight to the
                    // embedded logo without decoding and logging again.
                    Marque.LogoPng = null;
                }
            }
            return LogoParDefaut();
        }

        /// <summary>
        /// With a brand logo, that logo also serves as the icon; otherwise the embedded icon
        /// resource is used.
        /// </summary>
        public static BitmapImage Icone() { return Marque.LogoPng == null ? LogoParDefaut("TordaRa.icone.png") : Logo(); }

        private static BitmapImage LogoParDefaut(string ressource = "TordaRa.logo.png") {
            using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ressource)) {
                var bi = new BitmapImage();
                bi.BeginInit(); bi.StreamSource = s; bi.CacheOption = BitmapCacheOption.OnLoad; bi.EndInit();
                bi.Freeze(); return bi;
            }
        }

        // Texte embarqué (interface fenêtre, sources .xaml ou .txt).
        private static string LireTexte(string ressource) {
            // Resource names get the "TordaRa." prefix and are read as UTF-8.
            using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("TordaRa." + ressource))
            using (var r = new System.IO.StreamReader(s, System.Text.Encoding.UTF8)) return r.ReadToEnd();
        }

        public static Window ChargerFenetre(string ressource) {
            // The styles fragment replaces the marker before branding is applied, so brand
            // substitutions also reach the styles; each call parses a new Window.
            return (Window)System.Windows.Markup.XamlReader.Parse(Marque.AppliquerXaml(
                LireTexte(ressource).Replace("<!--STYLES-->", LireTexte("styles.xamlf"))));
        }

        public static ResourceDictionary Styles() {
            if (_styles == null) {
                // The fragment has no root, so it is wrapped in a ResourceDictionary with the WPF
                // namespaces; it is built on the first call and reused afterwards.
                string xaml = "<ResourceDictionary xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" + LireTexte("styles.xamlf") + "</ResourceDictionary>";
                _styles = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(Marque.AppliquerXaml(xaml));
            }
            return _styles;
        }

        public static System.Windows.Media.SolidColorBrush Brosse(string hex) {
            // The colour first goes through AppliquerAccent, so the brand can replace it; the
            // brush is frozen for use on any thread.
            var b = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(Marque.AppliquerAccent(hex)); b.Freeze(); return b;
        }

        public static string Taille(long octets) {
            // Steps of 1024: 1536 gives "1.5 Ko" and 5368709120 gives "5 Go", with the decimal
            // separator of the current culture.
            if (octets < 1024) return octets + " o";
            double k = octets / 1024.0;
            if (k < 1024) return k.ToString("0.#") + " Ko";
            double m = k / 1024.0;
            if (m < 1024) return m.ToString("0.#") + " Mo";
            return (m / 1024.0).ToString("0.##") + " Go";
        }

        // Le presse-papier est un point partagé du poste, et
        // Clipboard.SetText lève une erreur quand il est momentanément
        // verrouillé par une autre application : cinq tentatives
        // espacées l'avalent, sans quoi l'erreur sortait par le fil de
        // l'interface et fermait l'agent entier.
        public static void Copier(string texte) {
            // Only COMException is retried; after five failures, about 300 ms in all, nothing is
            // copied and no error is raised.
            for (int essai = 0; essai < 5; essai++) {
                try { System.Windows.Clipboard.SetText(texte); return; }
                catch (System.Runtime.InteropServices.COMException) { System.Threading.Thread.Sleep(60); }
            }
        }

        // Chiffres saisis d'un code de poste, bornés à 9.
        public static string Chiffres(string s) {
            var sb = new System.Text.StringBuilder();
            // Null gives ""; only the first nine digits are kept, so "12a34567890" gives
            // "123456789".
            foreach (char ch in s ?? "") if (ch >= '0' && ch <= '9' && sb.Length < 9) sb.Append(ch);
            return sb.ToString();
        }

        // « 567 890 123 » : le numéro du poste, lisible d'un coup d'œil
        // sans peser sur la largeur de la fenêtre.
        public static string Formate(string code) {
            // Null or empty gives the placeholder; any length other than nine is returned
            // unchanged; "567890123" becomes "567 890 123".
            if (code == null || code.Length != 9) return string.IsNullOrEmpty(code) ? "· · ·" : code;
            return code.Substring(0, 3) + " " + code.Substring(3, 3) + " " + code.Substring(6, 3);
        }

        // Champ de mot de passe aux couleurs de l'agent (charte cliente :
        // sombre sobre, contours hairline, accent du client). Renvoie null
        // en cas d'annulation.
        public static string DemanderMotDePasse(Window proprietaire, ResourceDictionary ressources, string titre, string texte) {
            // Shown with ShowDialog, so the caller's thread blocks until the window closes; it
            // must be a UI thread.
            var fen = new Window {
                Title = titre, Width = 460, SizeToContent = System.Windows.SizeToContent.Height,
                ResizeMode = System.Windows.ResizeMode.NoResize, WindowStyle = System.Windows.WindowStyle.None,
                ShowInTaskbar = false, Background = Brosse("#0E1B27"),
                WindowStartupLocation = proprietaire != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Foreground = Brosse("#EAF1F8"), FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 14,
                Owner = proprietaire
            };
            // Merged before the FindResource calls below, which need ChampMdp, BtnBase and
            // BtnPrimaire in these resources.
            fen.Resources.MergedDictionaries.Add(ressources);
            var bord = new System.Windows.Controls.Border { BorderBrush = Brosse("#33FFFFFF"), BorderThickness = new System.Windows.Thickness(1), Padding = new System.Windows.Thickness(24, 20, 24, 20) };
            var st = new System.Windows.Controls.StackPanel();
            st.Children.Add(new System.Windows.Controls.TextBlock { Text = titre, FontSize = 19, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap });
            st.Children.Add(new System.Windows.Controls.TextBlock { Text = texte, Foreground = Brosse("#93A3B6"), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 4, 0, 14) });
            var pwd = new System.Windows.Controls.PasswordBox { Style = (System.Windows.Style)fen.FindResource("ChampMdp"), MaxLength = 64, FontSize = 17, Height = 46 };
            System.Windows.Automation.AutomationProperties.SetAutomationId(pwd, "SaisieMdp");
            st.Children.Add(pwd);
            var pied = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 16, 0, 0) };
            pied.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            pied.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(12) });
            pied.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            var ann = new System.Windows.Controls.Button { Content = "Annuler", Style = (System.Windows.Style)fen.FindResource("BtnBase"), IsCancel = true };
            var ok = new System.Windows.Controls.Button { Content = "Se connecter", Style = (System.Windows.Style)fen.FindResource("BtnPrimaire"), IsDefault = true };
            System.Windows.Automation.AutomationProperties.SetAutomationId(ok, "BtnOkMdp");
            // Cancel stays in column 0, the middle column is a fixed 12-pixel gap, and OK sits in
            // column 2.
            System.Windows.Controls.Grid.SetColumn(ok, 2);
            pied.Children.Add(ann); pied.Children.Add(ok);
            st.Children.Add(pied);
            bord.Child = st;
            fen.Content = bord;
            string res = null;
            // With an empty password the click does nothing and the dialog stays open; res is only
            // set on a non-empty entry.
            ok.Click += delegate { if (pwd.Password.Length > 0) { res = pwd.Password; fen.DialogResult = true; } };
            // Cancel, or Escape through IsCancel, closes the dialog with res still null.
            ann.Click += delegate { fen.DialogResult = false; };
            // Without a title bar, pressing on the border or the text moves the window; an
            // exception from DragMove is swallowed.
            fen.MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) { if (e.OriginalSource is System.Windows.Controls.Border || e.OriginalSource is System.Windows.Controls.TextBlock) { try { fen.DragMove(); } catch { } } };
            // Focus is given on Loaded so typing can start at once.
            fen.Loaded += delegate { pwd.Focus(); };
            fen.ShowDialog();
            // Null after cancelling or closing the window; otherwise the password entered.
            return res;
        }
    }
}
