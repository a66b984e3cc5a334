/*
 * Two viewer-side tool windows, a remote command prompt and a list of the post's processes, each
 * built from a XAML window and driven through one LiaisonVisionneuse. Each constructor hooks
 * handlers onto the link's events and unhooks the same handlers when its window closes. Every
 * handler hands its work to the window's dispatcher before touching any control. The terminal uses
 * _actif to track whether a prompt is requested or open on the post, and closes that prompt when
 * the window goes away. The process window keeps the last raw list and filters and sorts it
 * locally on each search change, then asks the post again shortly after a kill.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TordaRa
{
    /// <summary>
    /// L'invite de commandes du poste côté visionneuse : la sortie s'affiche, chaque ligne saisie part
    /// au poste. Fermer la fenêtre ferme l'invite distante.
    /// </summary>
    internal sealed class FenetreTerminal
    {
        /// <summary>Caractères de sortie gardés à l'écran (les plus anciens s'en vont).</summary>
        private const int SortieMax = 200000;

        public readonly Window Fen;
        private readonly LiaisonVisionneuse _l;
        private bool _actif;    // une invite est demandée ou ouverte sur le poste
        /// <summary>
        /// The handlers are kept in fields because unsubscribing needs the same delegate instances
        /// that were added; a new anonymous method would not match, and the handlers would outlive
        /// the window.
        /// </summary>
        private readonly Action<MsgTermEtat> _surEtat;
        private readonly Action<string, string> _surSortie;
        private readonly Action<MsgOutilResultat> _surResultat;
        private readonly Action<string, string> _surRefus;

        /// <summary>Trouve un contrôle par son nom.</summary>
        private T F<T>(string nom) where T : class
            { return Fen.FindName(nom) as T; }

        /// <summary>
        /// The constructor only builds and wires the window; nothing is shown and no prompt is
        /// requested until Afficher runs.
        /// </summary>
        public FenetreTerminal(LiaisonVisionneuse l, Window proprietaire, string nomPoste)
        {
            _l = l;
            Fen = Ui.ChargerFenetre("terminal.xaml");
            Fen.Owner = proprietaire;
            UiOutils.Barre(Fen, "Invite de commandes — " + nomPoste);

            F<Button>("BtnEnvoyer").Click += delegate { Envoyer(); };
            F<Button>("BtnRelancer").Click += delegate { Ouvrir(); };
            F<TextBox>("Saisie").KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Only Enter sends the line. Marking the key handled stops it from being routed
                // any further.
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                Envoyer();
            };

            // Les messages du poste arrivent hors du fil de la fenêtre : tout passe par son répartiteur.
            _surEtat = delegate(MsgTermEtat m)
            {
                Fen.Dispatcher.BeginInvoke(new Action(delegate { EtatRecu(m); }));
            };
            _surSortie = delegate(string flux, string texte)
            {
                Fen.Dispatcher.BeginInvoke(new Action(delegate { Ajouter(texte); }));
            };
            _surResultat = delegate(MsgOutilResultat r)
            {
                // The link is shared with other tool windows, so only results whose tool name
                // starts with "term" are handled here.
                if (!r.Outil.StartsWith("term")) return;
                Fen.Dispatcher.BeginInvoke(new Action(delegate
                {
                    // A success with an empty message shows nothing; a failure with an empty
                    // message shows "Échec." in the error colour.
                    if (r.Message.Length > 0 || !r.Ok) Etat(r.Message.Length > 0 ? r.Message : "Échec.", !r.Ok);
                }));
            };
            _surRefus = delegate(string type, string droit)
            {
                if (type == null || !type.StartsWith("term")) return;
                Fen.Dispatcher.BeginInvoke(new Action(delegate
                {
                    // A refused "term_ouvre" means no prompt will open, so the window drops back
                    // to the closed state with the relaunch button visible. A refusal of any other
                    // term message only updates the status line.
                    if (type == "term_ouvre") Fermee();
                    Etat(AnalyseOutils.RefusDroit(type, droit), true);
                }));
            };
            _l.TermEtatRecu += _surEtat;
            _l.TermSortieRecue += _surSortie;
            _l.OutilResultatRecu += _surResultat;
            _l.RefusDroitRecu += _surRefus;
            Fen.Closed += delegate
            {
                _l.TermEtatRecu -= _surEtat;
                _l.TermSortieRecue -= _surSortie;
                _l.OutilResultatRecu -= _surResultat;
                _l.RefusDroitRecu -= _surRefus;
                // L'invite distante ne survit pas à sa fenêtre.
                if (_actif) _l.TermFerme();
            };
        }

        public void Afficher()
        {
            // Comme FenetreServices.Ouvrir : la première fois, on montre et on ouvre l'invite ;
            // ensuite on ramène seulement la fenêtre au premier plan.
            if (!Fen.IsVisible)
            {
                Fen.Show();
                Ouvrir();
            }
            if (Fen.WindowState == WindowState.Minimized)
                Fen.WindowState = WindowState.Normal;
            Fen.Activate();
            F<TextBox>("Saisie").Focus();
        }

        /// <summary>
        /// _actif is set before the post answers, so closing the window while the prompt is still
        /// being opened still sends TermFerme. Input stays disabled until an "ouvert" state
        /// arrives. The relaunch button also calls this.
        /// </summary>
        private void Ouvrir()
        {
            _actif = true;
            F<Button>("BtnRelancer").Visibility = Visibility.Collapsed;
            F<TextBox>("Saisie").IsEnabled = false;
            Etat("Ouverture de l'invite de commandes sur le poste…", false);
            _l.TermOuvre();
        }

        private void EtatRecu(MsgTermEtat m)
        {
            // Any state other than these three is ignored. In each handled case the post's message
            // wins and the built-in text is only a fallback.
            switch (m.Etat)
            {
                case "ouvert":
                    _actif = true;
                    F<TextBox>("Saisie").IsEnabled = true;
                    F<TextBox>("Saisie").Focus();
                    Etat(m.Message.Length > 0 ? m.Message : "Invite de commandes ouverte sur le poste.", false);
                    break;
                case "ferme":
                    Fermee();
                    Etat(m.Message.Length > 0 ? m.Message : "Invite de commandes fermée (code " + m.Code + ").", false);
                    break;
                case "erreur":
                    Fermee();
                    Etat(m.Message.Length > 0 ? m.Message : "L'invite de commandes n'a pas pu être ouverte sur le poste.", true);
                    break;
            }
        }

        /// <summary>Plus d'invite sur le poste : la saisie s'arrête, on peut en rouvrir une.</summary>
        private void Fermee()
        {
            _actif = false;
            F<TextBox>("Saisie").IsEnabled = false;
            F<Button>("BtnRelancer").Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The output is capped at SortieMax characters by keeping only the tail. For example, at
        /// 200,010 characters the first 10 are dropped, and the whole Text is replaced.
        /// </summary>
        private void Ajouter(string texte)
        {
            TextBox sortie = F<TextBox>("Sortie");
            sortie.AppendText(texte);
            if (sortie.Text.Length > SortieMax)
                sortie.Text = sortie.Text.Substring(sortie.Text.Length - SortieMax);
            sortie.ScrollToEnd();
        }

        private void Envoyer()
        {
            TextBox saisie = F<TextBox>("Saisie");
            // Le poste ne prend pas de ligne blanche (OrdreOutil.LigneTerminal).
            string ligne = saisie.Text;
            // Nothing is sent unless a prompt is active and input is enabled, and whitespace-only
            // lines are dropped. A line that is sent goes exactly as typed, without trimming.
            if (!_actif || !saisie.IsEnabled || ligne.Trim().Length == 0) return;
            // The field is cleared before the send, so each line goes out once.
            saisie.Clear();
            _l.TermEntree(ligne);
        }

        /// <summary>
        /// The status line shows one message at a time. The error flag only picks the colour.
        /// </summary>
        private void Etat(string texte, bool erreur)
        {
            TextBlock t = F<TextBlock>("TexteEtat");
            t.Text = texte;
            t.Foreground = Ui.Brosse(erreur ? "#F0605A" : "#93A3B6");
        }
    }

    /// <summary>
    /// Les processus du poste côté visionneuse : liste (les plus gourmands en tête), recherche, arrêt
    /// d'un processus après confirmation.
    /// </summary>
    internal sealed class FenetreProcessus
    {
        /// <summary>Ligne exposée à la vue (ItemsSource de la liste).</summary>
        private sealed class LigneProc
        {
            /// <summary>
            /// Row shown by the list, with memory and CPU already turned into display text by
            /// Rendre.
            /// </summary>
            public int Pid { get; set; }
            public string Nom { get; set; }
            public string MemTexte { get; set; }
            public string CpuTexte { get; set; }
        }

        public readonly Window Fen;
        private readonly LiaisonVisionneuse _l;
        /// <summary>
        /// Last full list received from the post. Rendre always works from this list, so filtering
        /// never needs a new request.
        /// </summary>
        private List<ProcDistant> _brut = new List<ProcDistant>();
        /// <summary>
        /// Outcome text of the last kill, shown after the process count when the next list arrives.
        /// Actualiser clears it.
        /// </summary>
        private string _resultat = "";
        /// <summary>
        /// Set on close so that a pending delayed refresh does not ask the post for a list after
        /// the window is gone.
        /// </summary>
        private bool _ferme;
        private readonly Action<List<ProcDistant>> _surListe;
        private readonly Action<MsgOutilResultat> _surResultat;
        private readonly Action<string, string> _surRefus;

        /// <summary>Trouve un contrôle par son nom.</summary>
        private T F<T>(string nom) where T : class
            { return Fen.FindName(nom) as T; }

        public FenetreProcessus(LiaisonVisionneuse l, Window proprietaire, string nomPoste)
        {
            _l = l;
            Fen = Ui.ChargerFenetre("processus.xaml");
            Fen.Owner = proprietaire;
            UiOutils.Barre(Fen, "Processus — " + nomPoste);

            F<Button>("BtnActualiser").Click += delegate { Actualiser(); };
            F<TextBox>("Recherche").TextChanged += delegate { Rendre(); };
            F<Button>("BtnTerminer").Click += delegate { Terminer(); };

            _surListe = delegate(List<ProcDistant> liste)
            {
                Fen.Dispatcher.BeginInvoke(new Action(delegate
                {
                    _brut = liste;
                    Rendre();
                    string libelle = liste.Count + " processus.";
                    // Comme pour les services : l'issue de la dernière action reste à côté du compte.
                    Etat(_resultat.Length > 0 ? libelle + "   " + _resultat : libelle, false);
                }));
            };
            _surResultat = delegate(MsgOutilResultat r)
            {
                // Only the kill result and the list-request result concern this window. Other tool
                // results on the shared link are ignored.
                if (r.Outil != "proc_tue" && r.Outil != "proc_demande") return;
                Fen.Dispatcher.BeginInvoke(new Action(delegate
                {
                    string texte = r.Message.Length > 0 ? r.Message : (r.Ok ? "Fait." : "Échec.");
                    // Only a kill outcome is kept for the next count line; a list-request outcome
                    // is shown once.
                    if (r.Outil == "proc_tue") _resultat = texte;
                    Etat(texte, !r.Ok);
                    // Le processus met un instant à disparaître : la liste est redemandée peu après.
                    if (r.Outil == "proc_tue") ActualiserBientot(500);
                }));
            };
            _surRefus = delegate(string type, string droit)
            {
                // Refusals whose type starts with "proc" are shown in the error colour.
                if (type == null || !type.StartsWith("proc")) return;
                Fen.Dispatcher.BeginInvoke(new Action(delegate
                {
                    Etat(AnalyseOutils.RefusDroit(type, droit), true);
                }));
            };
            _l.ProcessusRecus += _surListe;
            _l.OutilResultatRecu += _surResultat;
            _l.RefusDroitRecu += _surRefus;
            Fen.Closed += delegate
            {
                _ferme = true;
                _l.ProcessusRecus -= _surListe;
                _l.OutilResultatRecu -= _surResultat;
                _l.RefusDroitRecu -= _surRefus;
            };
        }

        /// <summary>
        /// Only the first show triggers a refresh. Later calls just bring the window back to the
        /// front.
        /// </summary>
        public void Ouvrir()
        {
            if (!Fen.IsVisible)
            {
                Fen.Show();
                Actualiser();
            }
            if (Fen.WindowState == WindowState.Minimized)
                Fen.WindowState = WindowState.Normal;
            Fen.Activate();
        }

        /// <summary>Bref délai avant de redemander la liste.</summary>
        private void ActualiserBientot(int ms)
        {
            // A one-shot timer: the tick stops it before doing anything. DispatcherTimer ticks on
            // the window's thread.
            DispatcherTimer t = new DispatcherTimer();
            t.Interval = TimeSpan.FromMilliseconds(ms);
            t.Tick += delegate
            {
                t.Stop();
                if (!_ferme) _l.ProcDemande();
            };
            t.Start();
        }

        /// <summary>
        /// Clearing _resultat first means a manual refresh no longer repeats an old kill outcome.
        /// </summary>
        private void Actualiser()
        {
            _resultat = "";
            Etat("Relevé des processus du poste…", false);
            _l.ProcDemande();
        }

        /// <summary>
        /// Rebuilding ItemsSource clears the selection, so the selected PID is read first and
        /// selected again afterwards.
        /// </summary>
        private void Rendre()
        {
            ListBox liste = F<ListBox>("Liste");
            LigneProc prec = liste.SelectedItem as LigneProc;
            int aGarder = prec != null ? prec.Pid : -1;
            string filtre = F<TextBox>("Recherche").Text.Trim();
            List<ProcDistant> garde = _brut.FindAll(delegate(ProcDistant p)
            {
                // A row is kept when its name contains the filter (case ignored) or its PID equals
                // the filter exactly. With filter "12", PID 12 matches, but PID 123 matches only
                // if its name contains "12".
                return filtre.Length == 0 || p.Nom.IndexOf(filtre, StringComparison.OrdinalIgnoreCase) >= 0
                    || p.Pid.ToString() == filtre;
            });
            // Processeur puis mémoire, du plus gourmand au moins gourmand.
            garde.Sort(delegate(ProcDistant a, ProcDistant b)
            {
                // CPU descending, then memory descending, then PID ascending, so rows with equal
                // figures keep a fixed order between refreshes.
                int r = b.Cpu.CompareTo(a.Cpu);
                if (r == 0) r = b.Mem.CompareTo(a.Mem);
                return r != 0 ? r : a.Pid.CompareTo(b.Pid);
            });
            List<LigneProc> rendues = new List<LigneProc>();
            foreach (ProcDistant p in garde)
                rendues.Add(new LigneProc
                {
                    Pid = p.Pid,
                    Nom = p.Nom,
                    MemTexte = Ui.Taille(p.Mem),
                    CpuTexte = (p.Cpu / 100.0).ToString("0.0") + " %",
                });
            liste.ItemsSource = rendues;
            if (aGarder >= 0)
                liste.SelectedItem = rendues.Find(delegate(LigneProc x) { return x.Pid == aGarder; });
        }

        private void Etat(string texte, bool erreur)
        {
            TextBlock t = F<TextBlock>("TexteEtat");
            t.Text = texte;
            t.Foreground = Ui.Brosse(erreur ? "#F0605A" : "#93A3B6");
        }

        private void Terminer()
        {
            LigneProc p = F<ListBox>("Liste").SelectedItem as LigneProc;
            if (p == null)
            {
                Etat("Sélectionnez d'abord un processus dans la liste.", true);
                return;
            }
            // The confirmation defaults to No, so pressing Enter does not kill the process.
            if (MessageBox.Show(Fen, "Arrêter le processus « " + p.Nom + " » (PID " + p.Pid + ") sur ce poste ?"
                    + "\n\nLe travail non enregistré dans ce programme sera perdu.",
                    "Arrêter le processus",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                != MessageBoxResult.Yes)
                return;
            Etat("Arrêt de « " + p.Nom + " »…", false);
            // The outcome comes back through _surResultat, which shows it and requests the list
            // again 500 ms later.
            _l.ProcTue(p.Pid);
        }
    }
}
