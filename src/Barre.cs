using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace TordaRa {

/// <summary>
/// Icône dans la zone de notification.
/// L'application doit rester disponible et réouvrable depuis l'horloge,
/// mais cette icône n'est PAS un gardien permanent – elle meurt quand l'utilisateur la quitte.
/// </summary>
internal sealed class Barre : ApplicationContext {
    private readonly NotifyIcon _icone = new NotifyIcon();
    private readonly Icon _iconeNormale;
    private readonly Icon _iconeActive;
    private readonly ToolStripMenuItem _statut = new ToolStripMenuItem { Enabled = false };
    /// <summary>
    /// Polls every 2 s to see whether the application window has been closed.
    /// </summary>
    private readonly Timer _garde = new Timer { Interval = 2000 };
    private readonly Relais _relais;
    private readonly Controleur _c;
    private readonly FenetreApp _fenetres;
    private readonly bool _conserver;
    private readonly bool _hote;
    private int _vus;
    /// <summary>
    /// Remembers the closed state so the balloon or the quit fires once per closing, not on every
    /// tick.
    /// </summary>
    private bool _fermee;
    /// <summary>
    /// Set by Quitter, so refreshes already queued no longer touch the disposed icon.
    /// </summary>
    private bool _fini;

    public Barre(Relais relais, Controleur controleur, FenetreApp fenetres, bool conserver, bool hote) {
        _relais = relais; _c = controleur; _fenetres = fenetres; _conserver = conserver; _hote = hote;
        _iconeNormale = CreerIcone(false); _iconeActive = CreerIcone(true);

        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Font = new Font("Segoe UI", 9f);
        menu.RenderMode = ToolStripRenderMode.Professional;
        menu.Renderer = new MenuSombre();
        menu.ShowImageMargin = false;
        menu.BackColor = FondMenu; menu.ForeColor = TexteMenu;
        menu.Padding = new Padding(0, 6, 0, 6);

        ToolStripMenuItem ouvrir = new ToolStripMenuItem("Ouvrir " + Marque.Nom, null, delegate { Ouvrir(""); });
        ouvrir.Font = new Font(menu.Font, FontStyle.Bold);
        menu.Items.Add(ouvrir);
        menu.Items.Add("Se connecter à un poste…", null, delegate { Ouvrir("connecter"); });
        menu.Items.Add("Console opérateur", null, delegate { _c.OuvrirConsole(); });
        menu.Items.Add("Paramètres", null, delegate { Ouvrir("parametres"); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_statut);
        menu.Items.Add("Ouvrir le journal", null, delegate { _c.OuvrirJournal(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quitter " + Marque.Nom, null, delegate { Quitter(false); });

        // Only menu items get padding, and separators keep their default.
        foreach (ToolStripItem it in menu.Items)
            if (it is ToolStripMenuItem) it.Padding = new Padding(8, 3, 16, 3);

        _icone.ContextMenuStrip = menu;
        _icone.Icon = _iconeNormale;
        _icone.Visible = true;
        _icone.DoubleClick += delegate { Ouvrir(""); };

        // Les changements du relais arrivent sur ses threads : on repasse par l'interface.
        Control synchro = new Control();
        // Forces a window handle on the UI thread. Control.BeginInvoke throws without one, so
        // relay-thread events would otherwise have no target.
        synchro.CreateControl();
        // BeginInvoke can throw once the handle is gone, and such events are dropped.
        _relais.Changement += delegate { try { synchro.BeginInvoke((Action)Rafraichir); } catch { } };
        _relais.NouvelleDemande += delegate(Demande d) { try { synchro.BeginInvoke((Action)delegate { Afficher(d); }); } catch { } };
        _relais.DemandeAnnulee += delegate(string sp) { try { synchro.BeginInvoke((Action)delegate { Fermer(sp); }); } catch { } };

        _garde.Tick += delegate {
            bool ferme = _fenetres.Fermee;
            if (ferme && !_fermee) {
                _fermee = true;
                // With _conserver the icon stays and a balloon explains this. Otherwise, closing
                // the window quits without the confirmation prompt.
                if (_conserver) {
                    _icone.ShowBalloonTip(5000, Marque.Nom,
                        "L'application reste active près de l'horloge. Clic droit sur l'icône pour la rouvrir ou la quitter.",
                        ToolTipIcon.Info);
                } else {
                    Quitter(true);
                }
            } else if (!ferme) {
                // Reopening the window rearms the one-shot closing handling.
                _fermee = false;
            }
        };
        _garde.Start();
        Rafraichir();
    }

    /// <summary>
    /// Le logo de la marque, sinon l'icône intégrée.
    /// Le point rouge apparaît quand quelqu'un a la main sur le poste.
    /// </summary>
    private static Icon CreerIcone(bool actif) {
        // Tries the brand logo first, then the embedded PNG, then a system icon. A missing
        // resource yields a null stream, the Bitmap constructor throws, and the catch takes over.
        if (Marque.LogoPng != null) {
            try { using (MemoryStream ms = new MemoryStream(Marque.LogoPng)) return CreerIconeDe(ms, actif); }
            catch (Exception ex) { Journal.Ecrire("logo de la marque inutilisable pour l'icône : " + ex.Message); }
        }
        try {
            using (System.IO.Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("TordaRa.icone.png"))
                return CreerIconeDe(s, actif);
        } catch {
            // Ultime recours : en couleur, pas en monochrome sombre.
            return actif ? SystemIcons.Warning : SystemIcons.Shield;
        }
    }

    private static Icon CreerIconeDe(System.IO.Stream s, bool actif) {
        // The source image is scaled to 32x32.
        using (Bitmap source = new Bitmap(s))
        using (Bitmap dest = new Bitmap(32, 32)) {
            using (Graphics g = Graphics.FromImage(dest)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(source, 0, 0, 32, 32);
                if (actif) {
                    // A 15 px white disc ending at the corner (17 + 15 = 32), with an 11 px red
                    // disc inset by 2 px, gives the red dot a white ring.
                    g.FillEllipse(Brushes.White, 17, 17, 15, 15);
                    g.FillEllipse(Brushes.Crimson, 19, 19, 11, 11);
                }
            }
            return Icon.FromHandle(dest.GetHicon());
        }
    }

    private static readonly Color FondMenu = Hex("#08121B");
    private static readonly Color BordMenu = Hex("#20394C");
    private static readonly Color TexteMenu = Hex("#EAF1F6");
    private static readonly Color TexteGrise = Hex("#7D93A3");

    /// <summary>Le menu clair de Windows ne va pas avec une interface sombre.</summary>
    private sealed class MenuSombre : ToolStripProfessionalRenderer {
        public MenuSombre() : base(new TableSombre()) { RoundedEdges = true; }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
            // Disabled items, such as the status line, are drawn grey.
            e.TextColor = !e.Item.Enabled ? TexteGrise : (e.Item.Selected ? Color.White : TexteMenu);
            base.OnRenderItemText(e);
        }
    }
    private sealed class TableSombre : ProfessionalColorTable {
        public TableSombre() { UseSystemColors = false; }
        public override Color ToolStripDropDownBackground { get { return FondMenu; } }
        public override Color ImageMarginGradientBegin { get { return FondMenu; } }
        public override Color ImageMarginGradientMiddle { get { return FondMenu; } }
        public override Color ImageMarginGradientEnd { get { return FondMenu; } }
        public override Color MenuBorder { get { return BordMenu; } }
        public override Color MenuItemBorder { get { return SurvolBord; } }
        public override Color MenuItemSelected { get { return Survol; } }
        public override Color MenuItemSelectedGradientBegin { get { return Survol; } }
        public override Color MenuItemSelectedGradientEnd { get { return Survol; } }
        public override Color MenuItemPressedGradientBegin { get { return Survol; } }
        public override Color MenuItemPressedGradientEnd { get { return Survol; } }
        public override Color SeparatorDark { get { return BordMenu; } }
        public override Color SeparatorLight { get { return FondMenu; } }
    }

    private static Color Accent { get { return Hex(Marque.Accent); } }
    /// <summary>
    /// Example: t = 0.22 is 22 % accent. An accent red of 255 over the background red of 8 gives
    /// 255×0.22 + 8×0.78 = 62.34, truncated to 62.
    /// </summary>
    private static Color Survol { get { return Melange(Accent, FondMenu, 0.22); } }
    private static Color SurvolBord { get { return Melange(Accent, FondMenu, 0.55); } }
    /// <summary>
    /// Any unparsable colour string falls back to gray.
    /// </summary>
    private static Color Hex(string s) { try { return ColorTranslator.FromHtml(s); } catch { return Color.Gray; } }
    private static Color Melange(Color a, Color b, double t) {
        // The three-argument FromArgb yields an opaque colour.
        return Color.FromArgb((int)(a.R * t + b.R * (1 - t)), (int)(a.G * t + b.G * (1 - t)), (int)(a.B * t + b.B * (1 - t)));
    }

    private void Afficher(Demande d) {
        _fenetres.OuvrirDemande(d);
        _icone.ShowBalloonTip(5000, Marque.Ou("RALRENO"), "Demande de connexion : répondez dans la fenêtre qui vient de s'ouvrir.", ToolTipIcon.Warning);
    }

    private void Fermer(string sp) { _fenetres.FermerDemande(sp); }

    private void Rafraichir() {
        if (_fini) return;
        string etat = _relais.Connexion == Relais.Etat.Connecte ? "connecté"
                    : _relais.Connexion == Relais.Etat.Connexion ? "connexion…" : "hors ligne";
        _statut.Text = (_hote ? "Poste en service : " : "Mode invité : ") + etat +
                       (_relais.Spectateurs > 0 ? " – session en cours" : "");
        string tip = Marque.Nom + " – " + etat;
        // NotifyIcon.Text throws beyond 63 characters on .NET Framework.
        _icone.Text = tip.Substring(0, Math.Min(63, tip.Length));   // limite Windows

        _icone.Icon = _relais.Spectateurs > 0 ? _iconeActive : _iconeNormale;
        // Le voyant ne suffit pas, on prévient par bulle quand quelqu'un arrive.
        if (_relais.Spectateurs > 0 && _vus == 0)
            _icone.ShowBalloonTip(4000, Marque.Nom, "Quelqu'un prend la main sur ce poste.", ToolTipIcon.Info);
        _vus = _relais.Spectateurs;
    }

    /// <summary>Ouvre l'application ; à défaut, montre l'état du poste et la version.</summary>
    private void Ouvrir(string vue = "") {
        // When the application cannot open, the status line is shown in a message box instead.
        if (!_fenetres.Ouvrir(vue))
            MessageBox.Show(_statut.Text + "\nVersion " + Build.Version, Marque.Nom, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void Quitter(bool force) {
        // Confirmation is asked only for a user-initiated quit while someone has control. The
        // forced path from a closed window skips it.
        if (!force && _relais.Spectateurs > 0) {
            DialogResult r = MessageBox.Show(
                "Quelqu'un a la main sur ce poste. Quitter " + Marque.Nom + " ?",
                Marque.Nom, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
        }
        // The order matters. _fini first turns queued refreshes into no-ops, and stopping the
        // timer prevents a second Quitter. The relay then stops, and the icon is hidden before
        // disposal so it does not linger in the tray. ExitThread ends the message loop.
        _fini = true;
        _garde.Stop();
        _relais.Arreter();
        _icone.Visible = false;
        _icone.Dispose();
        ExitThread();
    }
}
}
