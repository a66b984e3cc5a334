using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace TordaRa {
/// <summary>Petite fenêtre ouverte pendant une prise en main : qui est là et comment l'arrêter.</summary>
internal sealed class Bandeau {
    public readonly Window Fen;
    private readonly Controleur _c;

    public Bandeau(Controleur c) {
        _c = c;
        Fen = Ui.ChargerFenetre("bandeau.xaml");
        Fen.Icon = Ui.Icone();
        // Affiché AUSSI côté technicien : il ne doit pas se capturer dans sa propre vidéo.
        Fen.SourceInitialized += delegate {
            IntPtr h = new WindowInteropHelper(Fen).Handle;
            // Capture exclusion is applied only while TORDARA_RUN is unset or empty. Failures of
            // either native call are swallowed, so the banner still opens with default behaviour.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORDARA_RUN"))) {
                try { Native.SetWindowDisplayAffinity(h, Native.WDA_EXCLUDEFROMCAPTURE); } catch { }
            }
            // The int is passed by reference together with its size of 4 bytes.
            try { int coins = 2; Native.DwmSetWindowAttribute(h, 33, ref coins, 4); } catch { }
        };
        ProtectionInjection.Proteger(Fen);
        // DragMove throws when the left button is no longer pressed, and that case is ignored.
        F<Border>("Entete").MouseLeftButtonDown += delegate { try { Fen.DragMove(); } catch { } };
        F<Button>("BtnChat").Click += delegate { BasculerPanneau(); };
        F<Button>("BtnArreter").Click += delegate {
            // Stops a double click from ending the session twice. Montrer clears the flag only on
            // a hidden-to-shown transition.
            if (_arretDemande) return;
            _arretDemande = true;
            F<Button>("BtnArreter").IsEnabled = false;
            F<TextBlock>("TexteArreter").Text = "Arrêt…";
            R.TerminerSession();
        };
        F<Button>("BtnFichier").Click += delegate { ProposerFichier(); };
        F<Button>("BtnEnvoyer").Click += delegate { EnvoyerMessage(); };
        F<TextBox>("ChampMessage").KeyDown += delegate(object s, KeyEventArgs e) {
            if (e.Key == Key.Return) { EnvoyerMessage(); e.Handled = true; }
        };
        _horloge.Tick += delegate { Rafraichir(); };
    }

    private Relais R { get { return _c.Relais; } }
    private readonly DispatcherTimer _horloge = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    private readonly Dictionary<string, LigneTransfert> _lignes = new Dictionary<string, LigneTransfert>();
    private int _nonLus;
    private bool _arretDemande;
    /// <summary>
    /// The window is placed once per Bandeau, so later showings keep wherever the user dragged it.
    /// </summary>
    private bool _place;

    /// <summary>
    /// Returns null if the name is missing or has another type. Callers dereference it directly, so
    /// the XAML must define every name used here with the matching type.
    /// </summary>
    private T F<T>(string nom) where T : class { return Fen.FindName(nom) as T; }

    public void Montrer() {
        // Calling this while the window is visible only refreshes it, so a pending stop is not
        // undone.
        if (!Fen.IsVisible) {
            _arretDemande = false;
            F<Button>("BtnArreter").IsEnabled = true;
            F<TextBlock>("TexteArreter").Text = "Arrêter";
            if (!_place) {
                // Une seule fois, en haut du bureau principal, jamais sur son bord.
                // The work area in WPF units, the same as Left, Top and Width at any display scaling.
                Rect zone = SystemParameters.WorkArea;
                Fen.WindowStartupLocation = WindowStartupLocation.Manual;
                // Example: a work area 1920 wide at Left 0 and a window 400 wide give Left = 760,
                // and Top sits 10 px below the work area.
                Fen.Left = zone.Left + (zone.Width - Fen.Width) / 2.0;
                Fen.Top = zone.Top + 10;
                _place = true;
            }
            Fen.Show();
            _horloge.Start();
        }
        Rafraichir();
    }

    public void Cacher() {
        // The timer stops first so no tick refreshes a hidden window. Chat, transfer rows and the
        // unread count are then dropped so the next session starts empty.
        _horloge.Stop();
        Fen.Hide();
        F<StackPanel>("Messages").Children.Clear();
        F<StackPanel>("Fichiers").Children.Clear();
        // Cleared together with the Fichiers children, so the dictionary never holds rows that are
        // no longer shown.
        _lignes.Clear();
        F<StackPanel>("Panneau").Visibility = Visibility.Collapsed;
        _nonLus = 0;
        F<System.Windows.Shapes.Ellipse>("PastilleChat").Visibility = Visibility.Collapsed;
    }

    public void Rafraichir() {
        List<Relais.Operateur> ops = R.Operateurs;
        string qui;
        string fiable = "";
        // The unverified-name notice appears only when exactly one operator is connected.
        if (ops.Count == 0) qui = "Prise en main en cours";
        else if (ops.Count == 1) {
            qui = ops[0].Qui;
            if (!ops[0].Fiable) fiable = "  ·  nom non vérifié";
        } else qui = ops.Count + " techniciens ont la main";
        int s = R.SessionSecondes;
        // Example: 3725 s gives "01:02:05". Hours are not wrapped, so 360000 s gives "100:00:00".
        string duree = string.Format("{0:00}:{1:00}:{2:00}", s / 3600, (s / 60) % 60, s % 60);
        F<TextBlock>("TexteQui").Text = qui;
        F<TextBlock>("TexteDuree").Text = "Prise en main  ·  " + duree + "  ·  " +
            (R.ControleAutorise ? "contrôle actif" : "vue seule") + fiable;
        F<TextBlock>("TexteEnr").Visibility = R.EnregistrementActif ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------- Discussion ----------

    private void BasculerPanneau() {
        StackPanel panneau = F<StackPanel>("Panneau");
        bool ouvrir = panneau.Visibility != Visibility.Visible;
        panneau.Visibility = ouvrir ? Visibility.Visible : Visibility.Collapsed;
        if (ouvrir) {
            _nonLus = 0;
            F<System.Windows.Shapes.Ellipse>("PastilleChat").Visibility = Visibility.Collapsed;
            F<ScrollViewer>("DefilementMessages").ScrollToEnd();
            F<TextBox>("ChampMessage").Focus();
            Fen.Activate();
        }
    }

    private void AjouterBulle(string de, string texte, bool moi) {
        // Own messages sit on the right with a 60 px left margin, and received ones sit on the
        // left.
        Border bulle = new Border {
            Background = Ui.Brosse(moi ? "#1F11C562" : "#1AFFFFFF"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 6, 10, 7),
            Margin = new Thickness(moi ? 60 : 0, 0, moi ? 0 : 60, 6),
            HorizontalAlignment = moi ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        };
        StackPanel t = new StackPanel();
        t.Children.Add(new TextBlock { Text = de, FontSize = 11.5,
            Foreground = Ui.Brosse(moi ? "#11C562" : "#93A3B6"), FontWeight = FontWeights.SemiBold });
        t.Children.Add(new TextBlock { Text = texte, TextWrapping = TextWrapping.Wrap });
        bulle.Child = t;
        F<StackPanel>("Messages").Children.Add(bulle);
        F<ScrollViewer>("DefilementMessages").ScrollToEnd();
    }

    public void MessageRecu(string de, string texte) {
        // An empty sender becomes "Technicien". A null sender would throw here.
        AjouterBulle(de.Length > 0 ? de : "Technicien", texte, false);
        StackPanel panneau = F<StackPanel>("Panneau");
        if (panneau.Visibility != Visibility.Visible) panneau.Visibility = Visibility.Visible;
        // The badge is shown only when the window is inactive, but the sound always plays.
        if (!Fen.IsActive) {
            _nonLus++;
            F<System.Windows.Shapes.Ellipse>("PastilleChat").Visibility = Visibility.Visible;
        }
        SystemSounds.Asterisk.Play();
    }

    private void EnvoyerMessage() {
        TextBox champ = F<TextBox>("ChampMessage");
        string texte = champ.Text.Trim();
        // Whitespace-only text is not sent. If EnvoyerChat throws, no bubble is added and the
        // typed text stays.
        if (texte.Length == 0) return;
        R.EnvoyerChat(texte);
        AjouterBulle("Vous", texte, true);
        champ.Text = "";
    }

    // ---------- Fichiers ----------

    private void ProposerFichier() {
        // Nothing can be offered while no operator is connected.
        if (R.Operateurs.Count == 0) return;
        OpenFileDialog dlg = new OpenFileDialog { Title = "Fichier à envoyer au technicien", CheckFileExists = true };
        bool? ok = dlg.ShowDialog(Fen);
        if (ok != true) return;
        try {
            // The panel opens before the call so the error bubble or the transfer row is visible.
            F<StackPanel>("Panneau").Visibility = Visibility.Visible;
            R.ProposerFichier(dlg.FileName, null);
        } catch (Exception ex) {
            AjouterBulle(Marque.Ou("RALRENO"), "Envoi impossible : " + ex.Message, false);
        }
    }

    private LigneTransfert Ligne(Transfert t) {
        // Contact and Id together form the key, so equal ids from different contacts get separate
        // rows, e.g. "abc:3".
        string cle = t.Contact + ":" + t.Id;
        LigneTransfert ligne;
        if (_lignes.TryGetValue(cle, out ligne)) return ligne;
        ligne = new LigneTransfert(t, Fen.Resources);
        string sp = t.Contact;
        int id = t.Id;
        ligne.Accepter += delegate {
            string dossier = Environment.GetEnvironmentVariable("TORDARA_RECUS");
            // A non-empty TORDARA_RECUS overrides the destination folder.
            if (string.IsNullOrEmpty(dossier))
                dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", Marque.NomFichier());
            try { R.AccepterFichier(sp, id, Transferts.CheminLibre(dossier, t.Nom)); }
            catch (Exception ex) { AjouterBulle(Marque.Ou("RALRENO"), "Enregistrement impossible : " + ex.Message, false); }
        };
        ligne.Refuser += delegate { R.RefuserFichier(sp, id); };
        ligne.Annuler += delegate { R.AnnulerFichier(sp, id); };
        // The path is quoted so spaces survive, and launch failures are ignored.
        ligne.Afficher += delegate { try { Process.Start("explorer.exe", "/select,\"" + t.Chemin + "\""); } catch { } };
        _lignes[cle] = ligne;
        F<StackPanel>("Fichiers").Children.Add(ligne.Racine);
        return ligne;
    }

    public void TransfertChange(Transfert t) {
        LigneTransfert ligne = Ligne(t);
        ligne.Mettre(t);
        // Only an incoming transfer request reopens the panel, and it plays a sound only when the
        // window is inactive.
        if (t.Sens == SensTransfert.Reception && t.Etat == EtatTransfert.Attente) {
            F<StackPanel>("Panneau").Visibility = Visibility.Visible;
            if (!Fen.IsActive) {
                F<System.Windows.Shapes.Ellipse>("PastilleChat").Visibility = Visibility.Visible;
                SystemSounds.Asterisk.Play();
            }
        }
    }
}
}
