/*
 * Runs one remote-control session window. It draws the remote machine's screen from frames
 * delivered by a LiaisonVisionneuse, and it turns local mouse, keyboard, clipboard, chat and file
 * actions into calls on that same link. Link events that touch controls are posted to the window's
 * dispatcher, while image frames go through a locked queue that one background task drains,
 * decodes, paints and then acknowledges by frame number. The connection state drives the veil over
 * the image, the status pill and which toolbar buttons stay enabled, and once the state reaches
 * "fini" later state and screen-state updates are ignored. A one-second clock refreshes duration,
 * throughput, the restart banner and tool availability, while other timers throttle mouse moves,
 * hide the bars in full screen and clear toasts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using TordaRa;

namespace TordaRa
{
    /// <summary>Fenêtre de prise en main : l'écran du poste s'affiche, souris et clavier le pilotent.</summary>
    internal sealed class Visionneuse
    {
        /// <summary>
        /// Window loaded from visionneuse.xaml; every control is reached by name through F, so
        /// renaming an element in the XAML silently breaks the matching lookup here.
        /// </summary>
        public readonly Window Fen;
        private readonly Controleur _c;
        private readonly LiaisonVisionneuse _l;
        private readonly string _id;
        /// <summary>
        /// Filled by the constructor, by ActiverFavori or by the background lookup in
        /// BasculerFavoriViewer; InverserFavori does nothing while it is still empty.
        /// </summary>
        private string _idCarnet;        // vide : poste non (encore) dans le parc du technicien
        private bool _favori;
        /// <summary>
        /// True once the favourite button's Click handler is attached, so Cabler and ActiverFavori
        /// never attach a second handler that would toggle twice per click.
        /// </summary>
        private bool _favoriCable;
        /// <summary>
        /// Low-level keyboard hook created on Loaded and disposed on Closed; it stays null if its
        /// constructor throws.
        /// </summary>
        private CrochetClavier _crochet;
        /// <summary>
        /// Zero-based index of the displayed remote screen as reported by EcransRecus; the label
        /// shows it plus one.
        /// </summary>
        private int _ecranActif;
        /// <summary>
        /// Once a second: session duration, per-second counters, restart banner and the AI button
        /// visibility (see Horloge).
        /// </summary>
        private readonly DispatcherTimer _horloge = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Flushes the last throttled mouse position held in _enVol; started in Cabler and stopped
        /// only on Closed.
        /// </summary>
        private readonly DispatcherTimer _vol = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        /// <summary>
        /// Used as a one-shot: its Tick stops it, and AfficherBarres restarts it so the bars hide
        /// 2.5 s after they were last shown in full screen.
        /// </summary>
        private readonly DispatcherTimer _masquage = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
        /// <summary>
        /// Also one-shot: Toast restarts it for every message, so the latest message always gets
        /// its full 3 s.
        /// </summary>
        private readonly DispatcherTimer _toast = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Virtual-key codes sent down to the remote as key events and not yet released; Touche
        /// uses it to decide whether a release must follow, and Relacher empties it.
        /// </summary>
        private readonly HashSet<int> _appuyees = new HashSet<int>();
        private WriteableBitmap _ecran;     // l'image, conservée pour la capture
        private bool _reference;            // un cliché est-il en mémoire pour les mises à jour par tuiles ?
        private bool _rafraichi;            // demande de cliché complet déjà envoyée ?
        /// <summary>
        /// Transfer rows keyed by "contact:id", so repeated change events for one transfer update
        /// the same row instead of adding a new one.
        /// </summary>
        private readonly Dictionary<string, LigneTransfert> _lignes = new Dictionary<string, LigneTransfert>();
        /// <summary>
        /// Set on the first "connecte" state and never reset, so the shown duration keeps counting
        /// across reconnections.
        /// </summary>
        private DateTime? _debut;
        /// <summary>
        /// While true, PeutPiloter is false and no mouse or keyboard input reaches the remote.
        /// </summary>
        private bool _vueSeule;
        private bool _plein;                // plein écran de la fenêtre
        /// <summary>
        /// Set once by the "fini" state; afterwards state and screen-state updates, piloting and
        /// clipboard timeouts are ignored.
        /// </summary>
        private bool _fini;
        /// <summary>
        /// True after the first painted frame; it decides whether a "connecte" or "ok" state lifts
        /// the veil and whether throughput is shown.
        /// </summary>
        private bool _imageVue;
        private bool _chatOuvert;
        private ChatIa _ia;                   // l'assistant, s'il est ouvert
        private FenetreTerminal _terminal;    // le terminal, s'il est ouvert
        private FenetreProcessus _processus;  // la liste des processus, si elle est ouverte
        private FenetreServices _services;    // la liste des services, si elle est ouverte
        private long _suiviTermineLe;         // depuis quand l'opération suivie s'est terminée (bandeau)
        /// <summary>
        /// Frames painted and bytes received since the last clock tick; Horloge shows them as
        /// per-second rates and then zeroes both.
        /// </summary>
        private int _images;
        private int _octets;
        /// <summary>
        /// Holds the Environment.TickCount value, in milliseconds, of the last move actually sent;
        /// SourisBouge requires a 33 ms gap since it.
        /// </summary>
        private long _dernierMouvement; // pour limiter le débit des déplacements de souris
        private Point? _enVol;          // dernier déplacement souris non envoyé (envoyé par la minuterie)
        private List<EcranDistant> _ecrans = new List<EcranDistant>();
        private bool _decodage;         // une tâche de décodage est-elle en cours ?
        /// <summary>
        /// True scales the image to fit the viewer (Stretch.Uniform); false shows it at 100 %
        /// inside scroll bars.
        /// </summary>
        private bool _ajuste = true;
        private Rect _avant;            // enveloppe normale (restaurée en quittant le plein écran)
        /// <summary>
        /// Window state saved on entering full screen and reapplied on leaving it, after the saved
        /// bounds.
        /// </summary>
        private WindowState _etatAvant;
        /// <summary>
        /// Cleared by PresseDuPoste; if it is still set 1.5 s after RecupererPresse, a toast says
        /// nothing new was copied.
        /// </summary>
        private bool _presseAttendue;   // un presse-papiers du poste a-t-il été demandé ?
        private readonly SuiviRedemarrage _suivi = new SuiviRedemarrage(); // redémarrage avec suivi (bandeau)

        /// <summary>Trame reçue en attente d'affichage (pour ne jamais afficher une image figée).</summary>
        private sealed class TrameRecue
        {
            /// <summary>
            /// True for a complete JPEG snapshot; false for a tile update described by Zones.
            /// </summary>
            public bool Cle;
            public byte[] Donnees;
            public TrameZones Zones;   // null : cliché complet
            /// <summary>
            /// Frame number sent back through _l.Accuser once the frame is painted or skipped.
            /// </summary>
            public uint Numero;
        }
        /// <summary>
        /// Guards _file and _decodage, which the link callbacks and the decode task both touch.
        /// </summary>
        private readonly object _verrouImage = new object();
        /// <summary>
        /// Frames in arrival order; a complete snapshot empties it first (see Ajouter).
        /// </summary>
        private readonly List<TrameRecue> _file = new List<TrameRecue>();

        /// <summary>
        /// Looks a named element up in the loaded window; it yields null when the name is missing
        /// or the type differs, and most callers use the result without checking.
        /// </summary>
        private T F<T>(string nom) where T : class { return Fen.FindName(nom) as T; }

        /// <summary>Prise en main depuis le numéro et le mot de passe saisis.</summary>
        public Visionneuse(Controleur c, string id, string mdp)
            : this(c, id, "Poste " + Ui.Formate(id),
                   new LiaisonVisionneuse(c.Serveur, id, mdp, NomTechnicien()))
        {
        }

        // App passe un jeton d'accès direct obtenu auprès du serveur.
        public Visionneuse(Controleur c, string id, string nomPoste, string ticket, string idCarnet, bool favori)
            : this(c, id, nomPoste, new LiaisonVisionneuse(c.Serveur, NomTechnicien(), ticket), idCarnet, favori)
        {
        }

        /// <summary>
        /// Technician label "user (machine)"; anything past 60 characters is cut, so a 75-character
        /// label keeps its first 60.
        /// </summary>
        private static string NomTechnicien()
        {
            string n = Environment.UserName + " (" + Environment.MachineName + ")";
            return n.Length > 60 ? n.Substring(0, 60) : n;
        }

        /// <summary>
        /// Shared constructor: loads the window, wires every link event, then calls Cabler.
        /// Handlers that touch controls are posted with BeginInvoke to the window's dispatcher, so
        /// none of them assumes it is raised on the UI thread.
        /// </summary>
        private Visionneuse(Controleur c, string id, string titre, LiaisonVisionneuse liaison,
                            string idCarnet = "", bool favori = false)
        {
            _c = c; _id = id;
            _idCarnet = idCarnet ?? ""; _favori = favori;
            Fen = Ui.ChargerFenetre("visionneuse.xaml");
            BitmapImage logo = Ui.Logo();
            Fen.Icon = Ui.Icone();
            F<System.Windows.Controls.Image>("Logo").Source = logo;
            F<TextBlock>("TitrePoste").Text = titre;
            Fen.Title = "Prise en main — " + titre + " - " + Marque.Nom;

            _l = liaison;
            _l.EtatChange += (e, d) => Fen.Dispatcher.BeginInvoke((Action)(() => MajEtat(e, d)));
            // Both frame events skip the dispatcher: Ajouter only locks and queues, and decoding
            // runs on a thread-pool task.
            _l.ImageRecue += (jpeg, n) => Ajouter(new TrameRecue { Cle = true, Donnees = jpeg, Numero = n });
            _l.ZonesRecues += (trame, z, n) => Ajouter(new TrameRecue { Zones = z, Donnees = trame, Numero = n });
            _l.PresseRecue += (t) => Fen.Dispatcher.BeginInvoke((Action)(() => PresseDuPoste(t)));
            _l.ChatRecu += (de, t) => Fen.Dispatcher.BeginInvoke((Action)(() => MessageRecu(de, t)));
            _l.EcransRecus += (l, actif) => Fen.Dispatcher.BeginInvoke((Action)(() => MajEcrans(l, actif)));
            _l.EcranEtat += (e) => Fen.Dispatcher.BeginInvoke((Action)(() => MajEcranEtat(e)));
            _l.Mesure += (d, detail) => Journal.Ecrire("prise en main : " + detail);
            // Feeds the restart message to _suivi with the current monotonic time and clears
            // _suiviTermineLe, so the banner's hide delay starts over.
            _l.RedemarrageRecu += (m) => Fen.Dispatcher.BeginInvoke((Action)(() => {
                long maintenant = UiOutils.Mono();
                _suivi.Message(m, maintenant);
                _suiviTermineLe = 0;
            MajSuivi();
            }));
            _l.RefusDroitRecu += (type, droit) => Fen.Dispatcher.BeginInvoke((Action)(() => RefusDroit(type, droit)));
            // Called directly on the thread that raised the event, with the token and the machine
            // number, without going through the dispatcher.
            _l.RdpRecu += (jeton) => {
                TunnelRdp.OuvrirViewer(_c.Serveur, jeton, _id);
            };
            // The refusal reasons "preuve", "autre" and "licence" each get their own message; any
            // other reason gives the generic one.
            _l.RattacheRecu += (ok, raison) => Fen.Dispatcher.BeginInvoke((Action)(() => {
                if (ok) Toast("Poste rattaché à votre parc : il apparaît dans « Vos postes » (rafraîchissez la liste).");
                else if (raison == "preuve") Toast("Rattachement refusé : reconnectez-vous au poste avec son mot de passe pour pouvoir le rattacher.");
                else if (raison == "autre") Toast("Ce poste est déjà rattaché à un autre compte : impossible de le reprendre.");
                else if (raison == "licence") Toast("Rattachement refusé : la licence de votre compte ne le permet pas (quota d'appareils).");
                else Toast("Rattachement refusé.");
            }));
            // An offer only opens the chat and plays a sound; the transfer row itself is built by
            // TransfertChange through Ligne.
            _l.Fichiers.Offre += (t) => Fen.Dispatcher.BeginInvoke((Action)(() => OffreFichier(t)));
            _l.Fichiers.Change += (t) => Fen.Dispatcher.BeginInvoke((Action)(() => TransfertChange(t)));

            Cabler();
        }

        /// <summary>
        /// Shows the window, starts the clock, starts the link, then focuses Zone, since keyboard
        /// input is forwarded only while focus is within Zone.
        /// </summary>
        public void Afficher()
        {
            Fen.Show();
            _horloge.Start();
            _l.Demarrer();
            F<Border>("Zone").Focus();
        }

        private void Cabler()
        {
            F<Button>("BtnReduire").Click += (s, e) => Fen.WindowState = WindowState.Minimized;
            F<Button>("BtnAgrandir").Click += (s, e) => Fen.WindowState = Fen.WindowState == WindowState.Maximized
                ? WindowState.Normal : WindowState.Maximized;
            F<Button>("BtnFermer").Click += (s, e) => Fen.Close();
            F<Button>("BtnTerminer").Click += (s, e) => Fen.Close();
            // The toolbar button and F11 (see Touche) both toggle full screen through PleinEcran,
            // which ignores a request matching the current state.
            F<Button>("BtnPleinEcran").Click += (s, e) => PleinEcran(!_plein);
            F<Button>("BtnTaille").Click += (s, e) => Ajuster(!_ajuste);
            F<Button>("BtnCapture").Click += (s, e) => Capturer();
            F<Button>("BtnVueSeule").Click += (s, e) => VueSeule(!_vueSeule);
            F<Button>("BtnChat").Click += (s, e) => BasculerChat(!_chatOuvert);
            F<Button>("BtnIa").Click += (s, e) => OuvrirIa();
            // Favori : prise en main ouverte depuis le carnet, ou opérateur connecté (le poste est alors cherché dans son parc).
            bool connecteDirect = false; try { connecteDirect = _c != null && _c.Operateur != null && _c.Operateur.Connecte; } catch { }
            // The favourite button appears only for a machine opened from the address book or
            // while the operator is connected; otherwise ActiverFavori can show it later.
            if (_idCarnet.Length > 0 || connecteDirect)
            {
                F<Button>("BtnFavori").Visibility = Visibility.Visible;
                F<Button>("BtnFavori").Click += (s, e) => BasculerFavoriViewer();
                _favoriCable = true;
                MajFavori();
            }
            F<Button>("BtnColler").Click += (s, e) => Coller();
            F<Button>("BtnFichier").Click += (s, e) => ProposerFichier();
            F<Button>("BtnClavier").Click += (s, e) => F<Popup>("PopupClavier").IsOpen = true;
            F<Button>("BtnOutils").Click += (s, e) => F<Popup>("PopupOutils").IsOpen = true;
            // Without RdpPayant the click only shows a toast; otherwise it asks the link for a
            // remote desktop token, which arrives later through RdpRecu.
            F<Button>("BtnRdp").Click += (s, e) => { if (!_l.RdpPayant) { Toast("Bureau à distance : fonctionnalité payante (offre active ou module support RALRENO)."); return; } _l.DemanderRdp(); Toast("Ouverture du Bureau à distance… (mstsc) ; saisissez vos identifiants Windows du poste."); };
            F<Button>("BtnEcrans").Click += (s, e) => F<Popup>("PopupEcrans").IsOpen = true;
            F<Button>("BtnEnvoyer").Click += (s, e) => EnvoyerMessage();
            F<TextBox>("ChampMessage").KeyDown += (s, e) =>
            {
                // Handling Return sends the message and stops the key from inserting anything into
                // the field.
                if (e.Key == Key.Return) { EnvoyerMessage(); e.Handled = true; }
            };

            ConstruireMenuClavier();

            Border zone = F<Border>("Zone");
            Image image = F<Image>("Ecran");
            // Clicking the margin around the image still gives focus to Zone, which
            // ClavierVersPoste requires.
            zone.MouseDown += (s, e) => zone.Focus();
            image.MouseMove += (s, e) => SourisBouge(e);
            image.MouseDown += (s, e) => SourisBouton(e, "d");
            image.MouseUp += (s, e) => SourisBouton(e, "u");
            image.MouseWheel += (s, e) =>
            {
                if (!PeutPiloter()) return;
                Point p = Fraction(e.GetPosition(image));
                // Scales the wheel to steps of 100 per standard notch and flips its sign: one
                // notch up (Delta 120) sends -100, one notch down sends 100.
                _l.Souris("w", p.X, p.Y, 0, 0, (int)Math.Round(-e.Delta * 100.0 / 120.0));
                e.Handled = true;
            };

            // Sends the newest held position at most every 100 ms; while piloting is not allowed
            // the held point is kept rather than dropped.
            _vol.Tick += (s, e) =>
            {
                if (_enVol.HasValue && PeutPiloter())
                {
                    Point p = _enVol.Value;
                    _enVol = null;
                    _l.Souris("mv", p.X, p.Y, 0, 0, 0);
                }
            };
            _vol.Start();

            // Preview events see keys before child controls do; Touche and Texte then decide, from
            // focus and open menus, whether the key goes to the remote.
            Fen.PreviewKeyDown += (s, e) => Touche(e, true);
            Fen.PreviewKeyUp += (s, e) => Touche(e, false);
            Fen.PreviewTextInput += (s, e) => Texte(e);
            // Once the window loses focus its key-up events no longer arrive, so every key held
            // down on the remote is released here.
            Fen.Deactivated += (s, e) => Relacher();
            // Adds a 7-pixel inner margin only when maximized outside full screen; PleinEcran sets
            // the margin to zero itself.
            Fen.StateChanged += (s, e) =>
            {
                if (!_plein) ((FrameworkElement)Fen.Content).Margin =
                    Fen.WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
            };
            Fen.SizeChanged += (s, e) => MajMarges();
            F<Border>("Barres").SizeChanged += (s, e) => MajMarges();
            Fen.MouseMove += (s, e) =>
            {
                // In full screen, touching the top 3 device-independent pixels reveals the bars
                // and starts the hide timer.
                if (_plein && e.GetPosition(Fen).Y <= 3) AfficherBarres(true);
            };
            _masquage.Tick += (s, e) =>
            {
                _masquage.Stop();
                // The bars stay visible while the pointer is over them or a popup menu is open;
                // they hide only after a later reveal restarts the timer.
                if (_plein && !F<Border>("Barres").IsMouseOver && !MenuOuvert()) AfficherBarres(false);
            };
            _horloge.Tick += (s, e) => Horloge();
            _toast.Tick += (s, e) => { _toast.Stop(); F<Border>("Toast").Visibility = Visibility.Collapsed; };

            // The hook is created once the window exists; PeutCapturerSysteme limits it to times
            // when the window is active and the keyboard goes to the remote. A failure is only
            // logged and the session goes on without it.
            Fen.Loaded += (s, e) =>
            {
                MajMarges();
                try
                {
                    _crochet = new CrochetClavier(PeutCapturerSysteme, ToucheSysteme);
                    if (!_crochet.Installe) Journal.Ecrire("crochet clavier indisponible");
                }
                catch (Exception ex) { Journal.Ecrire("crochet clavier : " + ex.Message); }
            };
            // Closing stops the link first; Closed then stops all four timers and disposes the
            // hook.
            Fen.Closing += (s, e) => _l.Arreter();
            Fen.Closed += (s, e) =>
            {
                _horloge.Stop(); _vol.Stop(); _masquage.Stop(); _toast.Stop();
                if (_crochet != null) { _crochet.Dispose(); _crochet = null; }
            };
        }

        /// <summary>
        /// While any of the three popup menus is open, the keyboard stays local and the bars are
        /// not hidden.
        /// </summary>
        private bool MenuOuvert()
        {
            return F<Popup>("PopupClavier").IsOpen || F<Popup>("PopupEcrans").IsOpen || F<Popup>("PopupOutils").IsOpen;
        }

        /// <summary>Marges intérieures sous les barres.</summary>
        private void MajMarges()
        {
            Grid contenu = F<Grid>("Contenu");
            // Outside full screen the content starts below the bars, for example 80 DIPs down if
            // the bars measure 80; in full screen the bars overlay the image.
            contenu.Margin = new Thickness(0, _plein ? 0 : F<Border>("Barres").ActualHeight, 0, 0);
        }

        /// <summary>
        /// Replaces any message already showing and restarts its timer.
        /// </summary>
        private void Toast(string texte)
        {
            F<TextBlock>("ToastTexte").Text = texte;
            F<Border>("Toast").Visibility = Visibility.Visible;
            _toast.Stop();
            _toast.Start();
        }

        /// <summary>App peut confirmer l'appartenance une fois la recherche en tâche de fond terminée.</summary>
        public void ActiverFavori(string idCarnet, bool favori)
        {
            // An empty id is ignored, so a lookup that found nothing never shows the button
            // without an id behind it.
            if (string.IsNullOrEmpty(idCarnet)) return;
            _idCarnet = idCarnet;
            _favori = favori;
            Button b = F<Button>("BtnFavori");
            if (b != null)
            {
                b.Visibility = Visibility.Visible;
                // The Click handler is attached only if Cabler did not already attach one.
                if (!_favoriCable) { b.Click += (s, e) => BasculerFavoriViewer(); _favoriCable = true; }
                MajFavori();
            }
        }

        /// <summary>
        /// Redraws the star, its colour and the tooltip from _favori; it returns early if the icon
        /// element is missing.
        /// </summary>
        private void MajFavori()
        {
            TextBlock ico = F<TextBlock>("IcoFavori");
            TextBlock txt = F<TextBlock>("TexteFavori");
            Button b = F<Button>("BtnFavori");
            if (ico == null) return;
            ico.Text = _favori ? "★" : "☆";
            ico.Foreground = Ui.Brosse(_favori ? "#F5C542" : "#93A3B6");
            if (txt != null) txt.Text = _favori ? "Favori" : "Favori";
            if (b != null) b.ToolTip = _favori ? "Retirer ce poste de mes favoris" : "Ajouter ce poste à mes favoris";
        }

        /// <summary>
        /// Keeps digits only, so "123 456 789" and "123456789" compare equal; null or empty gives
        /// "".
        /// </summary>
        private static string Chiffres(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder b = new StringBuilder(s.Length);
            foreach (char c in s) if (c >= '0' && c <= '9') b.Append(c);
            return b.ToString();
        }

        /// <summary>
        /// With a known id the favourite toggles at once; otherwise the operator's machine list is
        /// searched on a pool thread by digits of the machine number.
        /// </summary>
        private void BasculerFavoriViewer()
        {
            if (_idCarnet.Length > 0) { InverserFavori(); return; }
            Toast("Recherche du poste dans votre carnet…");
            ThreadPool.QueueUserWorkItem(delegate
            {
                PosteOp trouve = null;
                try
                {
                    string cible = Chiffres(_id);
                    // Any exception from the search leaves trouve null, which leads to
                    // ProposerRattachement.
                    trouve = _c.Operateur.Postes().Find(delegate(PosteOp x) { return Chiffres(x.Numero) == cible; });
                }
                catch { }
                try
                {
                    Fen.Dispatcher.BeginInvoke((Action)delegate
                    {
                        // A match both records the id and current favourite state and then inverts
                        // it, so a first click on a found machine flips its stored state.
                        if (trouve != null && !string.IsNullOrEmpty(trouve.Id))
                        {
                            _idCarnet = trouve.Id; _favori = trouve.Favori;
                            MajFavori();
                            InverserFavori();
                            return;
                        }
                        ProposerRattachement();
                    });
                }
                catch { }
            });
        }

        /// <summary>Poste pas (encore) dans mes postes : proposer de le rattacher.</summary>
        private void ProposerRattachement()
        {
            // Needs a connected operator; otherwise a toast explains and nothing is asked.
            bool connecte = false;
            try { connecte = _c != null && _c.Operateur != null && _c.Operateur.Connecte; } catch { }
            if (!connecte) { Toast("Connectez-vous à votre compte Bridge pour rattacher ce poste à votre parc."); return; }
            MessageBoxResult r = MessageBox.Show(Fen,
                "Ce poste n'est pas encore dans vos postes.\n\n" +
                "Le rattacher à votre parc perso ? Il sera enrôlé sous votre compte et apparaîtra dans " +
                "« Vos postes ». Un poste déjà rattaché à un autre compte ne peut pas être repris, et il faut être connecté au poste avec son mot de passe.",
                "Rattacher à mon parc", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK);
            // Only OK continues; the default answer in the dialog is OK.
            if (r != MessageBoxResult.OK) return;
            Toast("Rattachement en cours…");
            ThreadPool.QueueUserWorkItem(delegate
            {
                InfoEnrolement inf = new InfoEnrolement();
                // If Enrolement throws, the freshly constructed InfoEnrolement is checked instead.
                try { inf = _c.Operateur.Enrolement(); } catch { }
                try
                {
                    Fen.Dispatcher.BeginInvoke((Action)delegate
                    {
                        if (!inf.Ok)
                        {
                            Toast("Impossible d'obtenir un jeton d'enrôlement (licence de votre compte ?).");
                            return;
                        }
                        // The link's answer later comes back through RattacheRecu, which shows the
                        // outcome.
                        _l.DemanderRattachement(inf.Jeton, true);
                    });
                }
                catch { }
            });
        }

        /// <summary>Ajoute (ou retire) le poste à mes favoris : la coche suit le clic, sauvegarde derrière.</summary>
        private void InverserFavori()
        {
            // Optimistic toggle: the star and toast change at once, the account is updated on a
            // pool thread, and a failure reverts both.
            if (_idCarnet.Length == 0) return;
            bool voulu = !_favori;
            _favori = voulu;
            MajFavori();
            Toast(voulu ? "Ajouté à vos favoris." : "Retiré de vos favoris.");
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool ok;
                try { ok = _c.Operateur.Favori(_idCarnet, voulu); } catch { ok = false; }
                // voulu was captured before queuing, so the revert restores exactly the state
                // shown before this click.
                if (!ok) { try { Fen.Dispatcher.BeginInvoke((Action)delegate { _favori = !voulu; MajFavori(); Toast("Favori non enregistré."); }); } catch { } }
            });
        }

        /// <summary>
        /// Maps a link state to the pill text and colour and to the veil. _suivi sees every state
        /// first, so redemarre tells whether a disconnection belongs to a restart the technician
        /// asked for.
        /// </summary>
        private void MajEtat(string etat, string detail)
        {
            if (_fini) return;
            string libelle = "", couleur = "#F0A52A", explication = detail;
            // Unknown states fall through the switch and leave an empty label with the default
            // amber colour.
            _suivi.Liaison(etat, UiOutils.Mono());
            MajSuivi();
            bool redemarre = _suivi.Phase == PhaseRedemarrage.AttenteRetour;
            // Hors du « connecté » ou en reconnexion, l'affichage du poste ne fait pas foi.
            if (etat != "connecte") { _reference = false; _rafraichi = false; }
            switch (etat)
            {
                case "connexion":
                    libelle = "Connexion…";
                    Voile("Connexion au poste…", "");
                    break;
                case "attente":
                    libelle = "En attente d'accord";
                    Voile("En attente de l'autorisation de l'utilisateur du poste…",
                          "La demande s'affiche sur le poste ; elle expire au bout d'une minute.");
                    break;
                case "connecte":
                    libelle = "Connecté";
                    couleur = "#11C562";
                    // Only the first connection sets the start time; later reconnections keep it.
                    if (!_debut.HasValue) _debut = DateTime.UtcNow;
                    // Right after connecting, the veil stays until the first frame is painted (see
                    // Compter).
                    if (!_imageVue) Voile("En attente de l'image…", "");
                    else Voile("", "");
                    // The machine name sent by the link replaces the title when it is non-empty.
                    F<TextBlock>("TitrePoste").Text =
                        _l.NomPoste.Length > 0 ? _l.NomPoste : "Poste " + Ui.Formate(_id);
                    Fen.Title = "Prise en main de " + F<TextBlock>("TitrePoste").Text + " - " + Marque.Nom;
                    // Capabilities come from the link, so the tool buttons are refreshed on each
                    // connection.
                    AjusterOutils();
                    F<Border>("Zone").Focus();
                    break;
                case "hors_ligne":
                    couleur = "#F0605A";
                    // A machine that goes offline during a tracked restart gets a waiting message
                    // rather than an offline one.
                    if (redemarre)
                    {
                        libelle = "Redémarrage…";
                        Voile("En attente du retour du poste",
                              "Le poste redémarre : la prise en main reprendra toute seule dès qu'il sera revenu.");
                    }
                    else
                    {
                        libelle = "Poste hors ligne";
                        Voile("Le poste n'est pas connecté.", "Nouvel essai automatique…");
                    }
                    break;
                case "reconnexion":
                    libelle = redemarre ? "Redémarrage…" : "Reconnexion…";
                    if (redemarre)
                        Voile("En attente du retour du poste",
                              "Le poste redémarre : la prise en main reprendra toute seule dès qu'il sera revenu.");
                    else
                        Voile("Liaison interrompue, reconnexion automatique…", "");
                    break;
                case "fini":
                    // This is the only place _fini becomes true; the MajEtat guard then drops
                    // every later state.
                    _fini = true;
                    libelle = "Terminé"; couleur = "#93A3B6";
                    Voile(explication, "Vous pouvez fermer cette fenêtre.");
                    F<TextBlock>("TexteTerminer").Text = "Fermer";
                    foreach (string nom in new[] { "BtnEcrans", "BtnClavier", "BtnColler", "BtnFichier",
                                                   "BtnVueSeule", "BtnEnvoyer", "BtnOutils" })
                        F<Button>(nom).IsEnabled = false;
                    F<TextBox>("ChampMessage").IsEnabled = false;
                    // Releases held keys so nothing stays pressed on the remote after the end.
                    Relacher();
                    break;
            }
            F<TextBlock>("TexteEtat").Text = libelle;
            F<Ellipse>("PointEtat").Fill = Ui.Brosse(couleur);
            var pastille = F<Border>("PastilleEtat");
            // Builds ARGB colours from the six-digit colour: "#11C562" gives "#8011C562" for the
            // border and "#1A11C562" for the background, the same hue with less opacity.
            pastille.BorderBrush = Ui.Brosse("#80" + couleur.Substring(1));
            pastille.Background = Ui.Brosse("#1A" + couleur.Substring(1));
        }

        /// <summary>
        /// An empty text collapses the veil; the detail line is still written, so Voile("", "")
        /// also clears it.
        /// </summary>
        private void Voile(string texte, string detail)
        {
            F<Border>("Voile").Visibility = texte.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            F<TextBlock>("TexteVoile").Text = texte;
            F<TextBlock>("DetailVoile").Text = detail;
        }

        /// <summary>Écran du poste verrouillé, invite de mot de passe ou bureau absent : l'agent le dit.</summary>
        private void MajEcranEtat(string etat)
        {
            if (_fini) return;
            // "ok" lifts the veil only once an image has been seen; before that the waiting
            // message stays.
            if (etat == "ok")
            {
                if (_imageVue) Voile("", "");
                return;
            }
            // "verrouille" has its own wording; any other non-"ok" value gets the generic
            // unavailable message.
            if (etat == "verrouille")
                Voile("Le poste est verrouillé",
                      "Écran de verrouillage ou invite de sécurité : l'écran revient dès que la personne déverrouille le poste.");
            else
                Voile("L'écran du poste n'est pas disponible pour le moment",
                      "Session verrouillée, fenêtre « Bureau à distance » réduite ou session déconnectée sur le poste : l'écran revient dès que le poste est de nouveau affiché.");
        }

        /// <summary>
        /// Shows chat, file and text buttons only for capabilities the link reports, then rebuilds
        /// the tools menu and filters the clipboard entries of the keyboard menu.
        /// </summary>
        private void AjusterOutils()
        {
            F<Button>("BtnChat").Visibility = _l.ACapacite("chat") ? Visibility.Visible : Visibility.Collapsed;
            F<Button>("BtnFichier").Visibility = _l.ACapacite("fichiers") ? Visibility.Visible : Visibility.Collapsed;
            F<Button>("BtnColler").Visibility = _l.ACapacite("texte") ? Visibility.Visible : Visibility.Collapsed;
            AjusterMenuOutils();
            foreach (object o in F<StackPanel>("ListeClavier").Children)
            {
                Button b = o as Button;
                // Buttons are found by "presse-papiers" in their label. Both clipboard entries
                // built in ConstruireMenuClavier rely on that wording, so renaming either label
                // stops it from following _l.ACapacite("presse").
                if (b != null && b.Content is string && ((string)b.Content).Contains("presse-papiers"))
                    b.Visibility = _l.ACapacite("presse") ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The counters cover one second because this runs on the one-second timer and zeroes them
        /// at the end.
        /// </summary>
        private void Horloge()
        {
            if (_debut.HasValue && !_fini)
            {
                TimeSpan t = DateTime.UtcNow - _debut.Value;
                // Hours come from TotalHours, so 25 h 3 min 7 s shows "25:03:07" rather than
                // wrapping at a day.
                F<TextBlock>("TexteDuree").Text = string.Format("{0:00}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds);
            }
            // Example: 15 frames totalling 307200 bytes in the last second show "15 i/s · 300
            // Ko/s"; integer division drops the remainder.
            F<TextBlock>("TexteStats").Text = (_fini || !_imageVue) ? "" :
                _images + " i/s · " + (_octets / 1024) + " Ko/s";
            _images = 0;
            _octets = 0;
            MajSuivi();
            // Asks the operator account to refresh its status when needed, every second, before
            // the AI button visibility is read from it.
            _c.Operateur.VerifierSiBesoin();
            F<Button>("BtnIa").Visibility = _c.Operateur.IaDisponible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Entrée portée depuis l'écran du poste jusqu'au fil d'affichage.</summary>
        private void Ajouter(TrameRecue t)
        {
            // Queues a frame and starts the decode task only if none is running, so at most one
            // Decoder loop exists at a time.
            List<uint> jetees = null;
            bool lancer;
            lock (_verrouImage)
            {
                // A snapshot arriving behind pending frames makes them useless: they are removed,
                // their numbers are gathered, and only the snapshot stays queued.
                if (t.Cle && _file.Count > 0)
                {
                    // Un cliché complet remplace ce qui l'a précédé : les autres sont sans objet.
                    jetees = new List<uint>();
                    foreach (TrameRecue j in _file) jetees.Add(j.Numero);
                    _file.Clear();
                }
                _file.Add(t);
                // _decodage is set under the lock, so two callbacks arriving together cannot both
                // start a task.
                lancer = !_decodage;
                _decodage = true;
            }
            // Les trames jetées sont accusées hors verrou : l'agent peut ainsi en reprendre de nouvelles.
            if (jetees != null) foreach (uint n in jetees) _l.Accuser(n, true);
            // The returned task is not awaited; Decoder reports its own failures through Accuser.
            if (lancer) Task.Run(async () => await Decoder());
        }

        /// <summary>Une seule trame décodée à la fois : une trame qui arrive encore pendant le décodage attend dans
        /// la file jusqu'à ce que la précédente soit affichée, pour ne jamais manquer un cliché.</summary>
        private async Task Decoder()
        {
            // Takes frames one by one until the queue is empty; the empty check and the reset of
            // _decodage share one lock, so a frame added afterwards starts a new loop in Ajouter.
            while (true)
            {
                TrameRecue t;
                lock (_verrouImage)
                {
                    if (_file.Count == 0) { _decodage = false; return; }
                    t = _file[0];
                    _file.RemoveAt(0);
                }
                try
                {
                    if (t.Cle)
                    {
                        Pixels image = DecoderJpeg(t.Donnees, 0, t.Donnees.Length);
                        // Awaiting the dispatcher call means the frame is painted before it is
                        // acknowledged and before the next one is decoded.
                        await Fen.Dispatcher.InvokeAsync(() => MontrerCle(image, t.Donnees.Length));
                    }
                    else
                    {
                        List<Pixels> tuiles = DecoderTuiles(t.Donnees, t.Zones);
                        await Fen.Dispatcher.InvokeAsync(() => MontrerZones(t.Zones, tuiles, t.Donnees.Length));
                    }
                }
                // A frame that cannot be drawn is acknowledged as skipped, and the loop goes on.
                catch (Exception) { _l.Accuser(t.Numero, true); continue; }
                // A snapshot that fails to decode gives null rather than throwing, so it is still
                // acknowledged here; MontrerCle has then cleared _reference and the next tile
                // update asks for a refresh.
                _l.Accuser(t.Numero, false);
            }
        }

        /// <summary>
        /// Decoded image as raw Bgr32 bytes; Pas is the stride in bytes per row, four bytes per
        /// pixel.
        /// </summary>
        private sealed class Pixels { public int L, H, Pas; public double DpiX, DpiY; public byte[] Octets; }

        private static Pixels DecoderJpeg(byte[] d, int debut, int taille)
        {
            // Any decoding failure returns null instead of throwing. OnLoad caching reads the
            // whole stream before Create returns.
            try
            {
                var decodeur = BitmapDecoder.Create(new MemoryStream(d, debut, taille, false),
                    BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                BitmapSource img = decodeur.Frames[0];
                // Every image is converted to Bgr32 so its bytes match the WriteableBitmap format
                // used by MontrerCle.
                if (img.Format != PixelFormats.Bgr32) img = new FormatConvertedBitmap(img, PixelFormats.Bgr32, null, 0);
                var p = new Pixels { L = img.PixelWidth, H = img.PixelHeight, DpiX = img.DpiX, DpiY = img.DpiY };
                // Example: a 1920 × 1080 image has a stride of 7680 bytes and needs 8 294 400
                // bytes.
                p.Pas = p.L * 4;
                p.Octets = new byte[p.Pas * p.H];
                img.CopyPixels(p.Octets, p.Pas, 0);
                return p;
            }
            catch { return null; }
        }

        /// <summary>
        /// Decodes each tile from its slice of the frame buffer; a null zone description or any
        /// unreadable or wrongly sized tile makes the whole update null.
        /// </summary>
        private static List<Pixels> DecoderTuiles(byte[] trame, TrameZones z)
        {
            if (z == null) return null;
            var liste = new List<Pixels>(z.Tuiles.Count);
            foreach (TuileZone t in z.Tuiles)
            {
                Pixels p = DecoderJpeg(trame, t.Debut, t.Taille);
                if (p == null || p.L != t.L || p.H != t.H) return null; // tuile illisible : on ne montre rien
                liste.Add(p);
            }
            return liste;
        }

        /// <summary>Nouveau cliché complet (départ ou rafraîchissement demandé).</summary>
        private void MontrerCle(Pixels p, int octets)
        {
            // A null snapshot leaves the current image as it is but marks it unusable as a base
            // for tile updates.
            if (p == null) { _reference = false; return; }
            // The bitmap is recreated, and rebound to the Image control, only when size or DPI
            // change; otherwise its pixels are overwritten in place.
            if (_ecran == null || _ecran.PixelWidth != p.L || _ecran.PixelHeight != p.H ||
                _ecran.DpiX != p.DpiX || _ecran.DpiY != p.DpiY)
            {
                _ecran = new WriteableBitmap(p.L, p.H, p.DpiX, p.DpiY, PixelFormats.Bgr32, null);
                F<Image>("Ecran").Source = _ecran;
            }
            _ecran.WritePixels(new Int32Rect(0, 0, p.L, p.H), p.Octets, p.Pas, 0);
            _reference = true;
            // A fresh snapshot allows a later refresh request again if tiles stop fitting.
            _rafraichi = false;
            Compter(octets);
        }

        /// <summary>Mise à jour partielle : seules les tuiles envoyées sont repeintes.</summary>
        private void MontrerZones(TrameZones z, List<Pixels> tuiles, int octets)
        {
            // Tiles are drawn only over a valid snapshot of the same size; otherwise one refresh
            // request is sent and later tile frames wait for the next snapshot.
            if (z == null || tuiles == null || !_reference || _ecran == null ||
                z.Largeur != _ecran.PixelWidth || z.Hauteur != _ecran.PixelHeight)
            {
                _reference = false;
                if (!_rafraichi) { _rafraichi = true; _l.DemanderRafraichir(); }
                return;
            }
            // tuiles[i] pairs with z.Tuiles[i] because DecoderTuiles builds its list in the same
            // order.
            for (int i = 0; i < tuiles.Count; i++)
            {
                TuileZone t = z.Tuiles[i];
                _ecran.WritePixels(new Int32Rect(t.X, t.Y, t.L, t.H), tuiles[i].Octets, tuiles[i].Pas, 0);
            }
            Compter(octets);
        }

        /// <summary>
        /// Counts the painted frame and its bytes; the first painted frame also lifts the veil
        /// unless the session has ended.
        /// </summary>
        private void Compter(int octets)
        {
            _images++;
            _octets += octets;
            if (!_imageVue) { _imageVue = true; if (!_fini) Voile("", ""); }
        }

        /// <summary>Position de la souris en fraction de l'image affichée (même référentiel que l'envoi).</summary>
        private Point Fraction(Point p)
        {
            // Divides by at least 1 so an unmeasured image cannot cause a division by zero.
            Image img = F<Image>("Ecran");
            double l = Math.Max(1, img.ActualWidth), h = Math.Max(1, img.ActualHeight);
            // Example: a point at x = 400 on an image 800 wide gives 0.5; points outside the image
            // are clamped to 0 or 1.
            return new Point(Math.Min(1, Math.Max(0, p.X / l)), Math.Min(1, Math.Max(0, p.Y / h)));
        }

        /// <summary>Liste des écrans du poste et écran affiché.</summary>
        private void MajEcrans(List<EcranDistant> liste, int actif)
        {
            // Rebuilds the screen menu from scratch on each report, with a check mark on the
            // active screen.
            _ecrans = liste;
            _ecranActif = actif;
            // The screen button appears only when there is more than one screen and
            // _l.ACapacite("moniteurs") is true. Screen numbers are shown from 1.
            F<Button>("BtnEcrans").Visibility = liste.Count > 1 && _l.ACapacite("moniteurs") ? Visibility.Visible : Visibility.Collapsed;
            F<TextBlock>("TexteEcrans").Text = "Écran " + (actif + 1) + " / " + liste.Count;
            StackPanel pile = F<StackPanel>("ListeEcrans");
            pile.Children.Clear();
            foreach (EcranDistant e in liste)
            {
                // Copied into a local so each button's click handler keeps its own screen index.
                int indice = e.Indice;
                Button b = new Button
                {
                    Content = (e.Indice == actif ? "✓  " : "     ") + e.Nom + "   " + e.Largeur + " × " + e.Hauteur,
                    Style = (Style)Fen.Resources["ItemMenu"],
                };
                b.Click += (s, ev) => { F<Popup>("PopupEcrans").IsOpen = false; _l.ChoisirEcran(indice); F<Border>("Zone").Focus(); };
                pile.Children.Add(b);
            }
        }

        /// <summary>
        /// Piloting needs all three: not view-only, not ended, and the link in state "connecte".
        /// </summary>
        private bool PeutPiloter() { return !_vueSeule && !_fini && _l.Etat == "connecte"; }

        /// <summary>
        /// Sends a move at most once every 33 ms; moves inside that gap only replace the held
        /// point, which the 100 ms timer sends later.
        /// </summary>
        private void SourisBouge(MouseEventArgs e)
        {
            if (!PeutPiloter()) return;
            Point p = Fraction(e.GetPosition(F<Image>("Ecran")));
            long t = Environment.TickCount;
            // Example: moves at 0, 10 and 20 ms send the first one and hold the third, the second
            // having been overwritten; the timer then sends the third.
            if (t - _dernierMouvement < 33)
            {
                _enVol = p;
            }
            else
            {
                _dernierMouvement = t;
                _enVol = null;
                _l.Souris("mv", p.X, p.Y, 0, 0, 0);
            }
        }

        /// <summary>
        /// Only left, middle and right buttons are forwarded, as 0, 1 and 2; other buttons are
        /// ignored.
        /// </summary>
        private void SourisBouton(MouseButtonEventArgs e, string action)
        {
            if (!PeutPiloter()) return;
            int bouton = e.ChangedButton == MouseButton.Left ? 0 :
                         e.ChangedButton == MouseButton.Middle ? 1 :
                         e.ChangedButton == MouseButton.Right ? 2 : -1;
            if (bouton < 0) return;
            Image img = F<Image>("Ecran");
            // Capturing on press keeps the matching release coming to the image even if the
            // pointer leaves it.
            if (action == "d") { img.CaptureMouse(); F<Border>("Zone").Focus(); }
            else img.ReleaseMouseCapture();
            Point p = Fraction(e.GetPosition(img));
            _enVol = null; // la position du clic remplace le déplacement en attente
            _l.Souris(action, p.X, p.Y, bouton, 0, 0);
            e.Handled = true;
        }

        /// <summary>Touches modificatrices : envoyées seules, elles doivent arriver avant la touche associée.</summary>
        private static bool EstModificateur(int vk)
        {
            // Windows virtual-key codes for Shift, Ctrl and Alt, both generic and left/right, plus
            // the left and right Windows keys.
            return (vk >= 0xA0 && vk <= 0xA5) || vk == 0x5B || vk == 0x5C || vk == 0x10 || vk == 0x11 || vk == 0x12;
        }

        /// <summary>Touches dont le caractère passe par WM_CHAR : les envoyer aussi en scancode doublerait la saisie.</summary>
        private static bool EstImprimable(Key k)
        {
            // Lettres, chiffres principaux, pavé numérique, ponctuation, espace.
            if ((k >= Key.D0 && k <= Key.Z) || (k >= Key.NumPad0 && k <= Key.NumPad9)) return true;
            // WPF's Key enum runs D0 to D9 then A to Z in one block, so a single range test covers
            // digits and letters.
            switch (k)
            {
                case Key.Space: case Key.Multiply: case Key.Add: case Key.Subtract:
                case Key.Divide: case Key.Decimal:
                case Key.Oem1: case Key.Oem2: case Key.Oem3: case Key.Oem4: case Key.Oem5:
                case Key.Oem6: case Key.Oem7: case Key.Oem8: case Key.OemPlus: case Key.OemComma:
                case Key.OemMinus: case Key.OemPeriod:
                case Key.AbntC1: case Key.AbntC2: case Key.Oem102: return true;
                default: return false;
            }
        }

        /// <summary>Vrai si le clavier doit aller au poste : zone de l'écran au focus, aucun menu ouvert.</summary>
        private bool ClavierVersPoste()
        {
            // Keys go to the remote only while piloting is allowed, focus is within Zone and no
            // popup menu is open.
            return PeutPiloter() && F<Border>("Zone").IsKeyboardFocusWithin && !MenuOuvert();
        }

        /// <summary>Le crochet ne capte les touches système que si la fenêtre est active et que le clavier va au poste.</summary>
        private bool PeutCapturerSysteme()
        {
            // Adds the window-active test, since the hook sees keys even when the window is not in
            // front.
            return Fen.IsActive && ClavierVersPoste();
        }

        /// <summary>Touche système reçue par le crochet : suivi de l'état physique comme pour WPF.</summary>
        private void ToucheSysteme(int vk, bool bas)
        {
            // Hook keys are recorded in _appuyees like keys from Touche, so Relacher and the
            // release logic treat them alike.
            if (bas) _appuyees.Add(vk);
            else _appuyees.Remove(vk);
            _l.Touche(vk, bas);
        }

        /// <summary>
        /// F11 toggles full screen locally on the down event and is consumed both ways, except
        /// while a menu is open or the chat field has focus, where it goes on like any key.
        /// </summary>
        private void Touche(KeyEventArgs e, bool bas)
        {
            if (e.Key == Key.F11 && !MenuOuvert() && !F<TextBox>("ChampMessage").IsKeyboardFocused)
            {
                if (bas) PleinEcran(!_plein);
                e.Handled = true;
                return;
            }
            if (!ClavierVersPoste()) return;
            // Alt combinations, IME-processed keys and dead keys report a placeholder Key; the
            // real key is taken from the matching property.
            Key k = e.Key == Key.System ? e.SystemKey :
                    e.Key == Key.ImeProcessed ? e.ImeProcessedKey :
                    e.Key == Key.DeadCharProcessed ? e.DeadCharProcessedKey : e.Key;
            int vk = KeyInterop.VirtualKeyFromKey(k);
            // Virtual-key codes outside 1 to 254 are not sent.
            if (vk <= 0 || vk > 254) return;
            ModifierKeys mods = Keyboard.Modifiers;
            // AltGr = Ctrl+Alt sur les dispositions à couches de 3e niveau : les caractères de charte et accentués
            // passent par WM_CHAR, où AltGr est reconstitué. Seuls les Ctrl et Alt seuls, eux, doivent être forcés.
            bool altGr = (mods & ModifierKeys.Control) != 0 && (mods & ModifierKeys.Alt) != 0 && (mods & ModifierKeys.Windows) == 0;
            // Example: Ctrl+C sends C as a key; AltGr+E, seen as Ctrl+Alt without Windows, leaves
            // the character to Texte.
            bool envoyerParScancode = (mods & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) != 0 && !altGr;
            // Clipboard shortcuts are checked first without consuming the key, so the remote still
            // receives the shortcut itself.
            PressePapiers(k, mods, bas, e.IsRepeat);
            // Printable keys without Ctrl, Alt or Windows are left to Texte, which sends them as
            // characters, and their key event stays unhandled so WPF still produces the text.
            // Modifier keys always go as keys, and so does the release of a key sent down as a key.
            if (!EstModificateur(vk) && EstImprimable(k) && !envoyerParScancode && (bas || !_appuyees.Contains(vk))) return;
            // Example: with Ctrl held, C goes down as a key and is recorded; if Ctrl is released
            // first, C's release has no modifiers and is printable, but it is in _appuyees, so the
            // release is sent too.
            if (bas) _appuyees.Add(vk);
            else _appuyees.Remove(vk);
            _l.Touche(vk, bas);
            e.Handled = true;
        }

        /// <summary>Ctrl+V ou Maj+Inser envoient le presse-papiers au poste ; Ctrl+C, Ctrl+X ou Ctrl+Inser le rapatrient.</summary>
        private void PressePapiers(Key k, ModifierKeys mods, bool bas, bool repetition)
        {
            // Acts only on the first down event, not repeats, and only if the remote reports the
            // "presse" capability; any Alt combination is left alone.
            if (!bas || repetition || !_l.ACapacite("presse")) return;
            bool ctrl = (mods & ModifierKeys.Control) != 0;
            bool alt = (mods & ModifierKeys.Alt) != 0;
            bool maj = (mods & ModifierKeys.Shift) != 0;
            if (alt) return;
            // Ctrl+V or Shift+Insert (without Ctrl) sends the local clipboard before the keys
            // reach the remote, so its paste finds the text already there.
            if ((ctrl && k == Key.V) || (maj && !ctrl && k == Key.Insert))
            {
                PresseVersPoste();
                return;
            }
            // Ctrl+C, Ctrl+X or Ctrl+Insert without Shift ask the remote for its clipboard after
            // the remote application has had time to copy.
            if ((ctrl && (k == Key.C || k == Key.X)) || (ctrl && !maj && k == Key.Insert))
                PresseDepuisPoste();
        }

        /// <summary>
        /// Returns true only when non-empty text was sent.
        /// </summary>
        private bool PresseVersPoste()
        {
            string t = null;
            // Le presse-papiers peut être occupé par une autre application : quelques essais.
            for (int i = 0; i < 4 && t == null; i++)
            {
                // "" means no text and stops the retries; only a COMException leaves t null, waits
                // 30 ms and tries again, up to four tries.
                try { t = Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
                catch (COMException) { Thread.Sleep(30); }
            }
            if (string.IsNullOrEmpty(t)) return false;
            // Text longer than 16 000 characters is cut to its first 16 000 and a toast says so.
            if (t.Length > 16000)
            {
                t = t.Substring(0, 16000);
                Toast("Texte coupé à 16 000 caractères pour le collage.");
            }
            _l.EnvoyerPresse(t);
            return true;
        }

        /// <summary>
        /// Menu action: asks once and starts a 1.5 s timeout that, if no clipboard has arrived,
        /// tells the user nothing new was copied.
        /// </summary>
        private void RecupererPresse()
        {
            _presseAttendue = true;
            _l.DemanderPresse();
            // The timeout check runs on the dispatcher, where PresseDuPoste clears the same flag.
            Task.Delay(1500).ContinueWith(_ => Fen.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (_presseAttendue && !_fini)
                {
                    _presseAttendue = false;
                    Toast("Rien de nouveau n'a été copié sur le poste pendant cette session.");
                }
            })));
        }

        private void PresseDepuisPoste()
        {
            // Asks twice, at 350 ms and 1000 ms, without setting _presseAttendue, so a shortcut
            // never shows the "nothing copied" toast.
            foreach (int delai in new[] { 350, 1000 })
                Task.Delay(delai).ContinueWith(_ => { if (!_fini) _l.DemanderPresse(); });
        }

        /// <summary>
        /// Puts the remote text on the local clipboard and clears the pending flag, which silences
        /// the RecupererPresse timeout.
        /// </summary>
        private void PresseDuPoste(string texte)
        {
            _presseAttendue = false;
            Ui.Copier(texte);
            Toast("Texte copié depuis le poste : Ctrl+V le colle ici.");
        }

        /// <summary>
        /// Sends typed characters one by one; this is the path for printable keys that Touche
        /// leaves unhandled.
        /// </summary>
        private void Texte(TextCompositionEventArgs e)
        {
            if (!ClavierVersPoste()) return;
            string s = e.Text;
            if (string.IsNullOrEmpty(s)) return;
            char c;
            for (int i = 0; i < s.Length; i++)
            {
                c = s[i];
                // Control characters below 0x20 and surrogate halves are dropped, so characters
                // outside the Basic Multilingual Plane are not sent.
                if (c >= 0x20 && !char.IsSurrogate(c)) _l.Caractere(c);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Forgets the local record and asks the link to release every key on the remote.
        /// </summary>
        private void Relacher()
        {
            _appuyees.Clear();
            _l.RelacherTout();
        }

        /// <summary>
        /// Builds the keyboard menu: two clipboard entries, a separator, Ctrl+Alt+Suppr, a
        /// separator, a fixed list of shortcuts and a closing note.
        /// </summary>
        private void ConstruireMenuClavier()
        {
            StackPanel pile = F<StackPanel>("ListeClavier");
            Button colleLocal = new Button { Content = "Envoyer mon presse-papiers au poste", Style = (Style)Fen.Resources["ItemMenu"] };
            colleLocal.Click += (s, e) => { F<Popup>("PopupClavier").IsOpen = false;
                if (!PeutPiloter()) return;
                Toast(PresseVersPoste() ? "Votre presse-papiers est sur le poste : Ctrl+V l'y colle." : "Votre presse-papiers ne contient pas de texte.");
                F<Border>("Zone").Focus(); };
            Button recuperer = new Button { Content = "Récupérer le presse-papiers du poste", Style = (Style)Fen.Resources["ItemMenu"] };
            recuperer.Click += (s, e) => { F<Popup>("PopupClavier").IsOpen = false;
                if (PeutPiloter()) RecupererPresse();
                F<Border>("Zone").Focus(); };
            pile.Children.Add(colleLocal);
            pile.Children.Add(recuperer);
            // Thin separator line between menu groups.
            pile.Children.Add(new Border { Height = 1, Background = Ui.Brosse("#24FFFFFF"), Margin = new Thickness(8, 5, 8, 5) });
            Button cad = new Button { Content = "Ctrl + Alt + Suppr", Style = (Style)Fen.Resources["ItemMenu"] };
            // Expliqué par la note en bas du menu : ce qu'il fait dépend de ce qui est affiché sur le poste.
            cad.Click += (s, e) =>
            {
                F<Popup>("PopupClavier").IsOpen = false;
                if (!PeutPiloter()) return;
                _l.CtrlAltSuppr();
                F<Border>("Zone").Focus();
            };
            pile.Children.Add(cad);
            pile.Children.Add(new Border { Height = 1, Background = Ui.Brosse("#24FFFFFF"), Margin = new Thickness(8, 5, 8, 5) });
            // Each entry is a label and the virtual-key codes pressed in order; the labels name
            // the keys.
            var combinaisons = new List<KeyValuePair<string, int[]>>
            {
                new KeyValuePair<string, int[]>("Touche Windows", new[] { 0x5B }),
                new KeyValuePair<string, int[]>("Alt + Tab  (changer de fenêtre)", new[] { 0xA4, 0x09 }),
                new KeyValuePair<string, int[]>("Ctrl + Échap  (menu Démarrer)", new[] { 0xA2, 0x1B }),
                new KeyValuePair<string, int[]>("Ctrl + Maj + Échap  (gestionnaire des tâches)", new[] { 0xA2, 0xA0, 0x1B }),
                new KeyValuePair<string, int[]>("Alt + F4  (fermer la fenêtre)", new[] { 0xA4, 0x73 }),
                new KeyValuePair<string, int[]>("Windows + D  (afficher le bureau)", new[] { 0x5B, 0x44 }),
                new KeyValuePair<string, int[]>("Windows + E  (explorateur de fichiers)", new[] { 0x5B, 0x45 }),
                new KeyValuePair<string, int[]>("Windows + R  (exécuter)", new[] { 0x5B, 0x52 }),
                new KeyValuePair<string, int[]>("Windows + L  (verrouiller la session)", new[] { 0x5B, 0x4C }),
                new KeyValuePair<string, int[]>("Impr. écran", new[] { 0x2C }),
                new KeyValuePair<string, int[]>("F11  (plein écran sur le poste)", new[] { 0x7A }),
            };
            foreach (KeyValuePair<string, int[]> combinaison in combinaisons)
            {
                int[] touches = combinaison.Value;
                Button b = new Button { Content = combinaison.Key, Style = (Style)Fen.Resources["ItemMenu"] };
                b.Click += (s, e) =>
                {
                    F<Popup>("PopupClavier").IsOpen = false;
                    if (!PeutPiloter()) return;
                    // Example: Ctrl + Maj + Échap presses Ctrl, Shift, Esc, then releases Esc,
                    // Shift, Ctrl, as a person would.
                    foreach (int vk in touches) _l.Touche(vk, true);
                    for (int i = touches.Length - 1; i >= 0; i--) _l.Touche(touches[i], false);
                    F<Border>("Zone").Focus();
                };
                pile.Children.Add(b);
            }
            TextBlock note = new TextBlock
            {
                Text = "Ctrl + Alt + Suppr n'agit que si la prise en main sans surveillance (écran verrouillé) est activée sur le poste ; à l'écran de connexion Windows, il fait apparaître la saisie du mot de passe.",
                Foreground = Ui.Brosse("#93A3B6"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12, 8, 12, 6), MaxWidth = 300,
            };
            pile.Children.Add(note);
        }

        /// <summary>
        /// Switches between fitted and actual-size display; scroll bars are turned off while fitted
        /// so the image never overflows.
        /// </summary>
        private void Ajuster(bool ajuste)
        {
            _ajuste = ajuste;
            Image img = F<Image>("Ecran");
            ScrollViewer sv = F<ScrollViewer>("Defilement");
            img.Stretch = ajuste ? Stretch.Uniform : Stretch.None;
            sv.VerticalScrollBarVisibility = sv.HorizontalScrollBarVisibility =
                ajuste ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            F<TextBlock>("TexteTaille").Text = ajuste ? "Ajusté" : "100 %";
        }

        /// <summary>
        /// Turning view-only on releases held keys; turning it off gives focus back to Zone.
        /// </summary>
        private void VueSeule(bool actif)
        {
            _vueSeule = actif;
            F<TextBlock>("TexteVueSeule").Text = actif ? "Reprendre la main" : "Vue seule";
            F<Border>("BadgeVueSeule").Visibility = actif ? Visibility.Visible : Visibility.Collapsed;
            if (actif) Relacher(); else F<Border>("Zone").Focus();
        }

        /// <summary>
        /// Types the local text on the remote through SaisirTexte, up to 20 000 characters, rather
        /// than placing it on the remote clipboard as PresseVersPoste does.
        /// </summary>
        private void Coller()
        {
            if (!PeutPiloter()) return;
            string t = null;
            try { t = Clipboard.ContainsText() ? Clipboard.GetText() : null; } catch { }
            if (string.IsNullOrEmpty(t)) { Toast("Le presse-papiers ne contient pas de texte."); return; }
            if (t.Length > 20000) t = t.Substring(0, 20000);
            _l.SaisirTexte(t);
            Toast("Texte saisi sur le poste (" + t.Length + " caractères).");
            F<Border>("Zone").Focus();
        }

        /// <summary>
        /// Saves the current screen image as PNG in a subfolder of the user's Pictures folder,
        /// named after the machine and the local time.
        /// </summary>
        private void Capturer()
        {
            if (_ecran == null) { Toast("Aucune image à enregistrer pour l'instant."); return; }
            try
            {
                string dossier = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), Marque.NomFichier());
                Directory.CreateDirectory(dossier);
                string nom = F<TextBlock>("TitrePoste").Text;
                // Characters not allowed in file names become "_", so "PC: salle" becomes "PC_
                // salle".
                foreach (char c in System.IO.Path.GetInvalidFileNameChars()) nom = nom.Replace(c, '_');
                string fichier = System.IO.Path.Combine(dossier, nom + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".png");
                // The frozen copy is what gets encoded, leaving _ecran free for later frames.
                var copie = new WriteableBitmap(_ecran);
                copie.Freeze();
                var encodeur = new PngBitmapEncoder();
                encodeur.Frames.Add(BitmapFrame.Create(copie));
                using (FileStream fs = File.Create(fichier)) encodeur.Save(fs);
                Toast("Capture enregistrée : " + fichier);
            }
            catch (Exception ex) { Toast("Capture impossible : " + ex.Message); }
        }

        private void AjusterMenuOutils()
        {
            // Les boutons du bandeau dépendent en plus de l'état de la connexion (RDP payant).
            List<EntreeOutil> entrees = AnalyseOutils.Entrees(_l.Droits, _l.Capacites);
            F<Button>("BtnOutils").Visibility = entrees.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            Button boutonRdp = F<Button>("BtnRdp");
            // The remote desktop button follows the "rdp" right; without RdpPayant it stays
            // visible but dimmed to 0.45 opacity with an explanatory tooltip.
            boutonRdp.Visibility = Array.IndexOf(_l.Droits, "rdp") >= 0 ? Visibility.Visible : Visibility.Collapsed;
            boutonRdp.Opacity = _l.RdpPayant ? 1 : 0.45;
            boutonRdp.ToolTip = _l.RdpPayant ? null : "Fonctionnalité payante : offre active ou module support RALRENO.";
            StackPanel pile = F<StackPanel>("ListeOutils");
            pile.Children.Clear();
            foreach (EntreeOutil e in entrees)
            {
                string id = e.Id;
                Button b = new Button { Content = e.Libelle, Style = (Style)Fen.Resources["ItemMenu"] };
                AutomationProperties.SetAutomationId(b, "Outil_" + id);
                AutomationProperties.SetName(b, e.Libelle);
                b.Click += (s, ev) => { F<Popup>("PopupOutils").IsOpen = false; OuvrirOutil(id); };
                pile.Children.Add(b);
            }
        }

        /// <summary>
        /// Machine name from the link, or "Poste " and the formatted number when the link has none.
        /// </summary>
        private string NomPoste { get { return _l.NomPoste.Length > 0 ? _l.NomPoste : "Poste " + Ui.Formate(_id); } }

        /// <summary>
        /// Every tool needs a live connection; unknown ids do nothing.
        /// </summary>
        private void OuvrirOutil(string id)
        {
            if (_fini || _l.Etat != "connecte") { Toast("Pas de liaison avec le poste."); return; }
            switch (id)
            {
                case "redemarrer":
                    // The confirmation defaults to No; only Yes sends the restart.
                    MessageBoxResult r = MessageBox.Show(Fen,
                        "Redémarrer le poste « " + NomPoste + " » ?\n\n" +
                        "L'utilisateur du poste devra donner son accord (30 secondes pour répondre), puis un compte " +
                        "à rebours de 15 secondes s'affichera sur son écran. La prise en main reprendra toute seule " +
                        "quand le poste sera revenu.",
                        "Redémarrer le poste", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                    if (r != MessageBoxResult.Yes) return;
                    // The tracker is marked as sent and the banner's hide delay reset before the
                    // request goes out.
                    _suivi.Envoye();
                    _suiviTermineLe = 0;
                    _l.Redemarrer();
                    MajSuivi();
                    break;

                case "terminal":
                    // At most one terminal window; its Closed handler clears the field so the next
                    // request builds a new one.
                    if (_terminal == null)
                    {
                        _terminal = new FenetreTerminal(_l, Fen, NomPoste);
                        _terminal.Fen.Closed += (s, ev) => _terminal = null;
                    }
                    _terminal.Afficher();
                    break;

                case "processus":
                    if (_processus == null)
                    {
                        _processus = new FenetreProcessus(_l, Fen, NomPoste);
                        _processus.Fen.Closed += (s, ev) => _processus = null;
                    }
                    _processus.Ouvrir();
                    break;

                case "services":
                    if (_services == null)
                    {
                        _services = new FenetreServices(_l, Fen, NomPoste);
                        _services.Fen.Closed += (s, ev) => _services = null;
                    }
                    _services.Ouvrir();
                    break;
            }
        }

        /// <summary>Bandeau de suivi de l'opération en cours (redémarrage…) — rafraîchi à chaque seconde.</summary>
        private void MajSuivi()
        {
            // Shows the tracker's text while it is active; a finished operation stays visible
            // until more than 7000 units of UiOutils.Mono have passed, then the tracker is reset
            // and the banner hidden.
            Border bande = F<Border>("BandeOutil");
            if (!_suivi.Actif) { bande.Visibility = Visibility.Collapsed; return; }
            long maintenant = UiOutils.Mono();
            if (_suivi.Terminee)
            {
                if (_suiviTermineLe == 0) _suiviTermineLe = maintenant;
                else if (maintenant - _suiviTermineLe > 7000) { _suivi.Reinitialiser(); _suiviTermineLe = 0;
                    bande.Visibility = Visibility.Collapsed; return; }
            }
            else _suiviTermineLe = 0;
            F<TextBlock>("BandeOutilTexte").Text = _suivi.Texte(maintenant);
            bande.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A refused restart also clears the banner; refusals of type "m" or "k" show no toast.
        /// </summary>
        private void RefusDroit(string type, string droit)
        {
            if (type == "redemarrer") { _suivi.Reinitialiser(); MajSuivi(); }
            if (type == "m" || type == "k") return;
            Toast(AnalyseOutils.RefusDroit(type, droit));
        }

        /// <summary>
        /// Full screen is done by hand: the window is restored to normal, stripped of caption and
        /// resize border, made topmost and sized to its monitor.
        /// </summary>
        private void PleinEcran(bool actif)
        {
            if (actif == _plein) return;
            WindowChrome chrome = WindowChrome.GetWindowChrome(Fen);
            if (actif)
            {
                _etatAvant = Fen.WindowState;
                _avant = new Rect(Fen.Left, Fen.Top, Fen.Width, Fen.Height);
                // Left, Top, Width and Height set while maximized would not move the window, so it
                // is made normal first.
                Fen.WindowState = WindowState.Normal;
                // Bounds of the monitor holding the window, in device pixels.
                var zoneEcran = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(Fen).Handle).Bounds;
                var source = PresentationSource.FromVisual(Fen);
                Point min = source.CompositionTarget.TransformFromDevice.Transform(new Point(zoneEcran.Left, zoneEcran.Top));
                // Converts to device-independent units: at 150 % scaling a 2560 × 1440 monitor
                // becomes about 1707 × 960.
                Point max = source.CompositionTarget.TransformFromDevice.Transform(new Point(zoneEcran.Width, zoneEcran.Height));
                ((FrameworkElement)Fen.Content).Margin = new Thickness(0);
                chrome.CaptionHeight = 0;
                chrome.ResizeBorderThickness = new Thickness(0);
                Fen.ResizeMode = ResizeMode.NoResize;
                _plein = true;
                Fen.Left = min.X;
                Fen.Top = min.Y;
                Fen.Width = max.X;
                Fen.Height = max.Y;
                Fen.Topmost = true;
                F<TextBlock>("TextePleinEcran").Text = "Quitter le plein écran";
                F<System.Windows.Shapes.Path>("IcoPleinEcran").Data = (System.Windows.Media.Geometry)Fen.Resources["IcoQuitterPleinEcran"];
                AfficherBarres(false);
                Toast("Plein écran : amenez la souris en haut de l'écran pour afficher les outils.");
            }
            else
            {
                _plein = false;
                Fen.Topmost = false;
                Fen.ResizeMode = ResizeMode.CanResize;
                // Caption height 44 and resize border 6 are restored as fixed values.
                chrome.CaptionHeight = 44;
                chrome.ResizeBorderThickness = new Thickness(6);
                // Saved bounds are restored before the saved window state, so a maximized window
                // returns maximized over its normal bounds.
                Fen.Left = _avant.Left; Fen.Top = _avant.Top;
                Fen.Width = _avant.Width; Fen.Height = _avant.Height;
                Fen.WindowState = _etatAvant;
                F<TextBlock>("TextePleinEcran").Text = "Plein écran";
                F<System.Windows.Shapes.Path>("IcoPleinEcran").Data = (System.Windows.Media.Geometry)Fen.Resources["IcoPleinEcran"];
                AfficherBarres(true);
            }
            MajMarges();
        }

        /// <summary>En plein écran, les barres restent masquées ; elles apparaissent quand la souris va en haut.</summary>
        private void AfficherBarres(bool afficher)
        {
            // Hidden bars keep their layout but ignore the mouse; showing them in full screen
            // restarts the hide timer.
            Border barres = F<Border>("Barres");
            barres.Opacity = afficher ? 1 : 0;
            barres.IsHitTestVisible = afficher;
            if (afficher && _plein) { _masquage.Stop(); _masquage.Start(); }
        }

        /// <summary>Assistant IA dans sa propre fenêtre, rattachée à la Visionneuse.</summary>
        private void OuvrirIa()
        {
            // Nothing opens while the operator account reports no AI; one window is reused until
            // it closes.
            if (!_c.Operateur.IaDisponible) return;
            if (_ia == null)
            {
                string nom = !string.IsNullOrEmpty(_l.NomPoste) ? _l.NomPoste : "Poste " + Ui.Formate(_id);
                _ia = new ChatIa(_c, Ia.Contexte(nom, "Windows"), Fen);
                _ia.Fen.Closed += (s, e) => _ia = null;
            }
            _ia.Afficher();
        }

        /// <summary>
        /// The chat column is 340 wide when open and 0 when closed; opening hides the unread dot
        /// and focuses the message field.
        /// </summary>
        private void BasculerChat(bool ouvrir)
        {
            _chatOuvert = ouvrir;
            F<ColumnDefinition>("ColonneChat").Width = new GridLength(ouvrir ? 340 : 0);
            if (ouvrir)
            {
                F<Ellipse>("PastilleChat").Visibility = Visibility.Collapsed;
                F<ScrollViewer>("DefilementMessages").ScrollToEnd();
                F<TextBox>("ChampMessage").Focus();
            }
            else F<Border>("Zone").Focus();
        }

        /// <summary>
        /// Own messages sit on the right in green with a wide left margin; others on the left.
        /// </summary>
        private void AjouterBulle(string de, string texte, bool moi)
        {
            var bulle = new Border
            {
                Background = Ui.Brosse(moi ? "#1F11C562" : "#1AFFFFFF"),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 6, 10, 7),
                Margin = new Thickness(moi ? 50 : 0, 0, moi ? 0 : 50, 6),
                HorizontalAlignment = moi ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            };
            var pile = new StackPanel();
            pile.Children.Add(new TextBlock { Text = de, FontSize = 11.5, Foreground = Ui.Brosse(moi ? "#11C562" : "#93A3B6"), FontWeight = FontWeights.SemiBold });
            pile.Children.Add(new TextBlock { Text = texte, TextWrapping = TextWrapping.Wrap });
            bulle.Child = pile;
            F<StackPanel>("Messages").Children.Add(bulle);
            F<ScrollViewer>("DefilementMessages").ScrollToEnd();
        }

        /// <summary>
        /// Sender "poste" is shown as the machine's user and an empty sender as "Poste"; an
        /// incoming message opens the chat and plays a sound.
        /// </summary>
        private void MessageRecu(string de, string texte)
        {
            AjouterBulle(de.Length > 0 ?
                             (de == "poste" ? "Utilisateur du poste" : de)
                             : "Poste", texte, false);
            if (!_chatOuvert) BasculerChat(true);
            System.Media.SystemSounds.Asterisk.Play();
        }

        /// <summary>
        /// Blank text is ignored; a refused send keeps the text in the field.
        /// </summary>
        private void EnvoyerMessage()
        {
            TextBox champ = F<TextBox>("ChampMessage");
            string t = champ.Text.Trim();
            if (t.Length == 0) return;
            // Un agent sans discussion ignorerait le message : on le dit plutôt,
            // et le texte reste dans le champ pour une nouvelle tentative.
            if (!_l.ACapacite("chat")) { Toast("Ce poste n'a pas la discussion : mettez son agent à jour."); return; }
            // L'envoi n'a de sens que connecté : en annoncer un reçu puis le perdre trompe l'utilisateur.
            if (_l.Etat != "connecte") { Toast("Pas de liaison avec le poste : le message n'est pas parti."); return; }
            _l.Discuter(t);
            AjouterBulle("Vous", t, true);
            champ.Text = "";
        }

        /// <summary>Envoi au poste d'un fichier choisi ; la discussion s'ouvre pour suivre le transfert.</summary>
        private void ProposerFichier()
        {
            // The file dialog opens only while piloting is allowed; exceptions from Proposer end
            // in a toast.
            if (!PeutPiloter()) return;
            var d = new Microsoft.Win32.OpenFileDialog { Title = "Fichier à envoyer au poste", CheckFileExists = true };
            if (d.ShowDialog(Fen) != true) return;
            try
            {
                if (!_chatOuvert) BasculerChat(true);
                _l.Fichiers.Proposer(d.FileName);
            }
            catch (Exception ex) { Toast("Envoi impossible : " + ex.Message); }
        }

        /// <summary>
        /// Returns the cached row for this transfer or builds one, wires its buttons to the link by
        /// transfer id and adds it to the chat panel.
        /// </summary>
        private LigneTransfert Ligne(Transfert t)
        {
            string cle = t.Contact + ":" + t.Id;
            LigneTransfert l;
            if (_lignes.TryGetValue(cle, out l)) return l;
            l = new LigneTransfert(t, Fen.Resources);
            int id = t.Id;
            l.Accepter += () => {
                var d = new Microsoft.Win32.SaveFileDialog { Title = "Enregistrer le fichier reçu du poste", FileName = t.Nom };
                if (d.ShowDialog(Fen) != true) { _l.Fichiers.Refuser(id); return; }
                // An existing file at the chosen path is deleted before accepting; a failed delete
                // is ignored.
                try { if (System.IO.File.Exists(d.FileName)) System.IO.File.Delete(d.FileName); } catch { }
                _l.Fichiers.Accepter(id, d.FileName);
            };
            l.Refuser += () => _l.Fichiers.Refuser(id);
            l.Annuler += () => _l.Fichiers.Annuler(id);
            l.Afficher += () => {
                // Opens Explorer with the received file selected; any failure is ignored.
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + t.Chemin + "\""); } catch { }
            };
            _lignes[cle] = l;
            F<StackPanel>("Fichiers").Children.Add(l.Racine);
            return l;
        }

        /// <summary>
        /// Only draws attention; the row appears through TransfertChange.
        /// </summary>
        private void OffreFichier(Transfert t)
        {
            if (!_chatOuvert) BasculerChat(true);
            System.Media.SystemSounds.Asterisk.Play();
        }

        /// <summary>
        /// Each change updates the same row, found by contact and id.
        /// </summary>
        private void TransfertChange(Transfert t)
        {
            Ligne(t).Mettre(t);
        }
    }
}
