/*
 * Shows a window listing a remote post's services, which the user can sort by column, filter with
 * a search box, and start, stop or restart after confirming. The constructor wires the buttons and
 * subscribes three handlers to events on the LiaisonVisionneuse. Each handler moves its work onto
 * the window's Dispatcher with BeginInvoke before it touches any control. A received list replaces
 * _brut and goes through Rendre, which rebuilds the rows from the current sort column, direction
 * and search text. After a service action, a delayed request fetches the list again unless the
 * window has closed, and closing unsubscribes all three handlers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TordaRa
{
    /// <summary>
    /// Le gestionnaire de services côté visionneuse : liste les services du poste, les trie d'un clic
    /// sur l'en-tête, les cherche, démarre / arrête / redémarre.
    /// </summary>
    internal sealed class FenetreServices
    {
        /// <summary>Ligne exposée à la vue (ItemsSource de la liste).</summary>
        private sealed class LigneSvc
        {
            public string Nom { get; set; }
            public string Libelle { get; set; }
            public string EtatTexte { get; set; }
            public string DemarrageTexte { get; set; }
            public Brush CouleurEtat { get; set; }
        }

        public readonly Window Fen;
        private readonly LiaisonVisionneuse _l;
        private List<SvcDistant> _brut = new List<SvcDistant>();
        /// <summary>
        /// The sort key starts as "libelle", ascending; it is always one of the four keys that
        /// trier passes, and Fleche compares it with each column to place the arrow.
        /// </summary>
        private string _colonne = "libelle";
        private bool _decroissant;
        /// <summary>
        /// Holds the last svc_action message so the next list arrival can show it after the count;
        /// Actualiser clears it so a manual refresh shows only the count.
        /// </summary>
        private string _resultat = "";
        /// <summary>
        /// Set when the window closes, so a pending ActualiserBientot timer sends no request for a
        /// window that is gone.
        /// </summary>
        private bool _ferme;
        private readonly Action<List<SvcDistant>> _surListe;
        private readonly Action<MsgOutilResultat> _surResultat;
        private readonly Action<string, string> _surRefus;

        /// <summary>Trouve un contrôle par son nom.</summary>
        private T F<T>(string nom) where T : class
            { return Fen.FindName(nom) as T; }

        public FenetreServices(LiaisonVisionneuse l, Window proprietaire, string nomPoste)
        {
            _l = l;
            // Controls come from this loaded window; F looks them up by name and returns null when
            // the name is missing or the type does not match.
            Fen = Ui.ChargerFenetre("services.xaml");
            Fen.Owner = proprietaire;
            UiOutils.Barre(Fen, "Services — " + nomPoste);

            F<Button>("BtnActualiser").Click += delegate { Actualiser(); };
            F<TextBox>("Recherche").TextChanged += delegate { Rendre(); };
            F<Button>("BtnDemarrer").Click += delegate { Agir("start", "Démarrer"); };
            F<Button>("BtnArreter").Click += delegate { Agir("stop", "Arrêter"); };
            F<Button>("BtnRedemarrer").Click += delegate { Agir("restart", "Redémarrer"); };

            // Tri d'un clic sur l'en-tête, un clic sur la colonne active inverse.
            Action<string> trier = delegate(string c)
            {
                // For example, if the list is sorted by libelle and the user clicks ColEtat, the
                // sort becomes etat ascending; a second click on ColEtat makes it descending.
                if (_colonne == c) _decroissant = !_decroissant;
                else { _colonne = c; _decroissant = false; }
                Rendre();
            };
            F<Button>("ColLibelle").Click += delegate { trier("libelle"); };
            F<Button>("ColNom").Click += delegate { trier("nom"); };
            F<Button>("ColEtat").Click += delegate { trier("etat"); };
            F<Button>("ColDemarrage").Click += delegate { trier("demarrage"); };

            // Le poste répond : on stocke et on rend selon le tri et le filtre en cours — sur son thread.
            _surListe = delegate(List<SvcDistant> liste)
            {
                Fen.Dispatcher.BeginInvoke(new Action(delegate
                {
                    _brut = liste;
                    Rendre();
                    string libelle = liste.Count + " services.";
                    // For example, with 120 services and a previous action message "OK", the
                    // status reads "120 services.   OK".
                    Etat(_resultat.Length > 0 ? libelle + "   " + _resultat : libelle, false);
                }));
            };
            _surResultat = delegate(MsgOutilResultat r)
            {
                // Results from other tools are dropped before anything is dispatched; a svc_liste
                // result updates only the status line.
                if (r.Outil != "svc_action" && r.Outil != "svc_liste") return;
                Fen.Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (r.Outil == "svc_action")
                        _resultat = r.Message.Length > 0 ? r.Message : (r.Ok ? "Fait." : "Échec.");
                    Etat(r.Message.Length > 0 ? r.Message : (r.Ok ? "Fait." : "Échec."), !r.Ok);
                    if (r.Outil == "svc_action")
                        ActualiserBientot(500);
                }));
            };
            _surRefus = delegate(string type, string droit)
            {
                // Only refusals whose type starts with "svc" concern this window; a null type is
                // ignored.
                if (type == null || !type.StartsWith("svc")) return;
                Fen.Dispatcher.BeginInvoke(new Action(delegate
                {
                    Etat(AnalyseOutils.RefusDroit(type, droit), true);
                }));
            };
            _l.ServicesRecus += _surListe;
            _l.OutilResultatRecu += _surResultat;
            _l.RefusDroitRecu += _surRefus;
            // Unsubscribing here stops the connection's events from calling into a closed window.
            Fen.Closed += delegate
            {
                _ferme = true;
                _l.ServicesRecus -= _surListe;
                _l.OutilResultatRecu -= _surResultat;
                _l.RefusDroitRecu -= _surRefus;
            };
        }

        public void Ouvrir()
        {
            // Only a hidden window is shown and refreshed; a window that is already visible is
            // restored if minimized and brought to the front, with no new request.
            if (!Fen.IsVisible)
            {
                Fen.Show();
                Actualiser();
            }
            if (Fen.WindowState == WindowState.Minimized)
                Fen.WindowState = WindowState.Normal;
            Fen.Activate();
        }

        /// <summary>Bref délai avant de redemander la liste (temps pour que le changement s'applique).</summary>
        private void ActualiserBientot(int ms)
        {
            // Each call makes its own timer, which stops itself on its first tick, so each call
            // sends at most one request.
            DispatcherTimer t = new DispatcherTimer();
            t.Interval = TimeSpan.FromMilliseconds(ms);
            t.Tick += delegate
            {
                t.Stop();
                if (!_ferme) _l.SvcDemande();
            };
            t.Start();
        }

        private void Actualiser()
        {
            _resultat = "";
            Etat("Relevé des services du poste…", false);
            _l.SvcDemande();
        }

        /// <summary>
        /// Returns an arrow only for the active column: ▲ for ascending, ▼ for descending, and an
        /// empty string for the other columns.
        /// </summary>
        private static string Fleche(string colonne, string courante, bool decroissant)
            { return colonne != courante ? "" : (decroissant ? "  ▼" : "  ▲"); }

        private void Rendre()
        {
            ListBox liste = F<ListBox>("Liste");
            // Rows are new objects on every render, so the selection is carried over by service
            // Nom rather than by object; if that service has been filtered out, Find returns null
            // and the selection is cleared.
            LigneSvc prec = liste.SelectedItem as LigneSvc;
            string aGarder = prec != null ? prec.Nom : null;
            List<LigneSvc> rendues = new List<LigneSvc>();
            foreach (SvcDistant s in AnalyseOutils.TrierServices(_brut, _colonne, _decroissant,
                F<TextBox>("Recherche").Text))
            {
                rendues.Add(new LigneSvc
                {
                    Nom = s.Nom,
                    Libelle = s.Libelle.Length > 0 ? s.Libelle : s.Nom,
                    EtatTexte = AnalyseOutils.EtatService(s.Etat),
                    DemarrageTexte = AnalyseOutils.DemarrageService(s.Demarrage),
                    CouleurEtat = Ui.Brosse(s.Etat == "running" ? "#11C562"
                        : s.Etat == "stopped" ? "#93A3B6" : "#F0A52A"),
                });
            }
            liste.ItemsSource = rendues;
            if (aGarder != null)  // garder la sélection entre deux rafraîchissements
                liste.SelectedItem = rendues.Find(delegate(LigneSvc x) { return x.Nom == aGarder; });
            // Indicateur de tri dans l'en-tête.
            F<Button>("ColLibelle").Content = "Libellé" + Fleche("libelle", _colonne, _decroissant);
            F<Button>("ColNom").Content = "Nom" + Fleche("nom", _colonne, _decroissant);
            F<Button>("ColEtat").Content = "État" + Fleche("etat", _colonne, _decroissant);
            F<Button>("ColDemarrage").Content = "Démarrage" + Fleche("demarrage", _colonne, _decroissant);
        }

        private void Etat(string texte, bool erreur)
        {
            TextBlock t = F<TextBlock>("TexteEtat");
            t.Text = texte;
            // Errors are shown in red; other messages use the same grey as stopped services.
            t.Foreground = Ui.Brosse(erreur ? "#F0605A" : "#93A3B6");
        }

        private void Agir(string action, string verbe)
        {
            // Without a selected row, nothing is sent and the user is asked to pick a service.
            LigneSvc s = F<ListBox>("Liste").SelectedItem as LigneSvc;
            if (s == null)
            {
                Etat("Sélectionnez d'abord un service dans la liste.", true);
                return;
            }
            // Confirmation : un service arrêté peut casser une application du poste.
            if (MessageBox.Show(Fen, verbe + " le service « " + s.Libelle + " » (" + s.Nom
                    + ") sur ce poste ?" + (action == "start" ? ""
                    : "\n\nLes programmes qui l'utilisent peuvent cesser de fonctionner."),
                    verbe + " le service",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                != MessageBoxResult.Yes)
                return;
            Etat(verbe + " « " + s.Nom + " »… (30 s au plus)", false);
            // The reply comes back through _surResultat, which stores its message and asks for the
            // list again 500 ms later.
            _l.SvcAction(s.Nom, action);
        }
    }
}
