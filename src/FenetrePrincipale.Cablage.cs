/*
 * Connects every named control of the main window to its action, in one pass made by Cabler.
 * Buttons, links and check boxes get handlers that switch views, call into _c, and then redraw
 * through Rafraichir or RafraichirReglages, so the screen shows what was actually applied. Work
 * that can block, such as probing the sign-in mode, switching locked-screen access or repairing
 * the service, runs on a worker thread and comes back through Fen.Dispatcher.BeginInvoke before it
 * touches a control. Appliquer is the common tail for settings boxes whose call returns an error
 * text, and SeConnecter checks a typed 9-digit ID before it asks for the remote password.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace TordaRa
{
    internal sealed partial class FenetrePrincipale
    {
        /// <summary>Branche les actions de la fenetre.</summary>
        private void Cabler()
        {
            // Passing !_surParametres makes this a toggle: the first click opens the settings view
            // and a second click returns to the home view.
            B("BtnParametres").Click += (_, __) => AfficherVue(!_surParametres);
            B("BtnRetour").Click += (_, __) => AfficherVue(false);
            // The tip link always opens the settings view, whatever view is showing.
            B("LienAstuce").Click += (_, __) => AfficherVue(true);
            // Une case desactivee ne recoit plus de clic : la rangee relaie
            // le clic sur une case desactivee vers la vue des reglages.
            E("RangeeOptions").PreviewMouseLeftButtonUp += (s, e) =>
            {
                // Only these two home-row boxes are tested. A disabled box raises no mouse events
                // of its own, so the row's Preview event does the hit test on its behalf.
                foreach (string n in new[] { "OptDemarrageBas", "OptSansSurveillance" })
                {
                    // A box that is enabled handles its own clicks, so it is skipped here.
                    CheckBox c = C(n);
                    if (!c.IsEnabled)
                    {
                        // The position is taken relative to the box, so the click is inside when X
                        // lies between 0 and ActualWidth and Y between 0 and ActualHeight. For
                        // example, a click 5 px left of the box gives X = -5 and is ignored.
                        Point p = e.GetPosition(c);
                        if (p.X >= 0 && p.Y >= 0 && p.X <= c.ActualWidth && p.Y <= c.ActualHeight)
                        {
                            AfficherVue(true);
                            // Handled stops the event from going further. The break makes sure the
                            // view is switched once even if both boxes were hit.
                            e.Handled = true;
                            break;
                        }
                    }
                }
            };

            B("BtnReduire").Click += (_, __) => Fen.WindowState = WindowState.Minimized;
            B("BtnFermer").Click  += (_, __) => Fen.Close();

            B("NotifFermer").Click += (_, __) => E("Notif").Visibility = Visibility.Collapsed;
            // Each click flips the details panel between Visible and Collapsed.
            B("LienSavoir").Click  += (_, __) => E("Details").Visibility = E("Details").Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;

            // Acces a l'espace des postes, deux emplacements : la banniere du
            // haut (qui est un bouton a part entiere) et le lien du pied.
            // Meme action.
            B("BtnConnexionHaut").Click += (_, __) => OuvrirEspacePostes();
            B("BtnConnexionBas").Click  += (_, __) => OuvrirEspacePostes();
            // Invitation d'un poste depuis l'accueil.
            B("BtnInviterAccueil").Click += (_, __) => InviterPoste(null);

            // Retour depuis le repertoire.
            B("BtnRepRetour").Click += (_, __) => AfficherVue(false);
            // Reloads the directory contents. Leaving it goes back to the home view, the same as
            // the other back buttons.
            B("BtnRepRafraichir").Click += (_, __) => ChargerRepertoire();

            // Banniere Pack gestion a distance : le lien mene a l'offre.
            Action ouvrirFormules = () =>
            {
                // UseShellExecute = true hands the address to the shell so the default browser
                // opens it. Any failure is swallowed, so the click then does nothing.
                try
                {
                    Process.Start(new ProcessStartInfo("https://portail-postes.example") { UseShellExecute = true });
                }
                catch { }
            };
            // The banner button and the badge share one action.
            B("BtnRepBanniereLic").Click += (_, __) => ouvrirFormules();
            E("RepPackBadge").MouseLeftButtonUp += (_, __) => ouvrirFormules();

            // Actions du repertoire.
            B("BtnNouveauDossier").Click += (_, __) => NouveauDossier();
            B("BtnInviterPoste").Click   += (_, __) => InviterPoste();
            B("BtnRepConnecterId").Click += (_, __) => ConnecterParId();
            // Return in the ID field does the same as the connect-by-ID button.
            F<TextBox>("RepChampId").KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) ConnecterParId(); };
            // Recherche a la frappe.
            F<TextBox>("RepRecherche").TextChanged += (_, __) => { if (_surRepertoire) RemplirRepertoire(); };

            // Carnet des bureaux distants (RDP).
            B("BtnBureauxRdp").Click += (_, __) => OuvrirCarnetRdp();
            B("BtnRdpRetour").Click  += (_, __) => AfficherVue(false);
            B("BtnRdpRafraichir").Click += (_, __) => ChargerCarnetRdp();
            B("BtnRdpEnregistrer").Click += (_, __) => EnregistrerRdpUi();
            B("BtnRdpReinit").Click += (_, __) => ReinitFormRdp();
            // Return in the host field saves the entry, like the save button.
            F<TextBox>("RdpHote").KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) EnregistrerRdpUi(); };

            // Assistance IA.
            B("BtnIaBanniere").Click += (_, __) => OuvrirIa();

            // Compte technicien : connexion, renvoi de code, deconnexion.
            B("BtnCompteConnexion").Click += (_, __) => Connexion();
            B("BtnCompteRenvoi").Click    += (_, __) => RenvoyerCode();

            // Le lien Ralreno bascule l'ecran connexion entre ses deux etats.
            E("LienCompteRalreno").MouseLeftButtonUp += (_, __) => BasculerModeCompte();

            // Les onglets de la navigation verticale.
            E("NavPoste").MouseLeftButtonUp  += (_, __) => AfficherRubrique("poste");
            E("NavAcces").MouseLeftButtonUp  += (_, __) => AfficherRubrique("acces");
            E("NavCompte").MouseLeftButtonUp += (_, __) => AfficherRubrique("compte");
            E("NavApp").MouseLeftButtonUp    += (_, __) => AfficherRubrique("app");

            // Choix du formulaire à la connexion : sondage hors fil d'UI,
            // pour ne pas figer la fenêtre si le bridge est injoignable.
            // Bridge joignable -> identifiant + mot de passe ;
            // non -> clé Ralreno + code.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // ok starts false, so a probe that throws counts as "bridge unreachable" and the
                // form falls back to the other sign-in mode.
                bool ok = false;
                try { ok = _c.Operateur.ModeBridgeDisponible(); } catch { }
                try
                {
                    // The result is applied on the UI thread. Any exception while queueing is
                    // ignored.
                    Fen.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The two flags are set together and are always opposites here: a
                        // reachable bridge starts on the bridge form, and an unreachable one
                        // forces _modeRalreno.
                        _modeBridgeDispo = ok;
                        _modeRalreno = !ok;
                        MajModeCompte();
                    }));
                }
                catch { }
            });
            // Sign-out runs on a worker thread, and its button stays disabled until the worker
            // reports back.
            B("BtnCompteDeconnexion").Click += (_, __) => Deconnexion();
            // Entree dans chaque champ = action principale du panneau.
            F<TextBox>("CompteLogin").KeyDown += (s, e) =>
            { if (e.Key == System.Windows.Input.Key.Return) F<System.Windows.Controls.PasswordBox>("ComptePasse").Focus(); };
            // Return in the login field moves focus to the password. Return in the password or
            // code field submits, so the keyboard alone can finish either step.
            F<System.Windows.Controls.PasswordBox>("ComptePasse").KeyDown += (s, e) =>
            { if (e.Key == System.Windows.Input.Key.Return) Connexion(); };
            F<TextBox>("CompteCode").KeyDown += (s, e) =>
            { if (e.Key == System.Windows.Input.Key.Return) Connexion(); };

            // The handler never touches controls itself. It posts MajCompte to the window's
            // dispatcher, so it works whichever thread raises Changement.
            Action surCompte = () => { try { Fen.Dispatcher.BeginInvoke(new Action(MajCompte)); } catch { } };
            _c.Operateur.Changement += surCompte;
            // The handler is removed when the window closes. After that, Operateur no longer holds
            // this window or posts updates to it.
            Fen.Closed += (_, __) => _c.Operateur.Changement -= surCompte;

            B("BtnCopierId").Click += (_, __) =>
            {
                // Identifiant returns "" when there is no ID yet. The copied value goes through
                // Ui.Chiffres, the same routine the ID field uses for its raw value.
                string id = Identifiant();
                // Nothing is copied and no toast appears when the value is empty.
                if (id.Length > 0) { Ui.Copier(Ui.Chiffres(id)); Toast("ID copié", false); }
            };
            B("BtnCopierMdp").Click += (_, __) =>
            {
                string m = MotDePasse();
                if (m.Length > 0) { Ui.Copier(m); Toast("Mot de passe copié", false); }
            };
            B("BtnVoir").Click += (_, __) =>
            {
                // _masque drives both the eye icon and the way Rafraichir draws the password, so
                // the two are switched together and then redrawn.
                _masque = !_masque;
                F<System.Windows.Shapes.Path>("IcoVoir").Data = (System.Windows.Media.Geometry)Fen.FindResource(
                    _masque ? "IcoOeilBarre" : "IcoOeil");
                Rafraichir();
            };
            B("BtnRenouveler").Click += (_, __) =>
            {
                // Poste hote : renouvelle le mot de passe ; sinon le code
                // d'assistance.
                if (_c.Hote) _c.Relais.RenouvelerMdp();
                else _c.Relais.RenouvelerCode();
                Rafraichir();
            };
            B("BtnCreerCode").Click += (_, __) =>
            {
                // Poste hote : "Créer un code" publie un code d'assistance
                // distinct ; sinon c'est le meme acte que "Renouveler".
                if (_c.Hote) _c.Relais.CreerCodeAssistance();
                else _c.Relais.RenouvelerCode();
                Rafraichir();
            };
            B("BtnRattacher").Click += (_, __) => RattacherSupervisionUi();
            B("BtnSeConnecter").Click += (_, __) => SeConnecter();

            // The field is fetched once and captured by the handlers below.
            TextBox champ = F<TextBox>("ChampIdDistant");
            // ID : chiffres regroupes par blocs de 3 ("123 456 789").
            champ.TextChanged += (_, __) =>
            {
                // Digits are grouped 3 by 3 and any extra digits stay in the last group. Tracing
                // the branches: 12345 gives "123 45", 1234567 gives "123 456 7", and 1234567890
                // gives "123 456 7890".
                string brut = Ui.Chiffres(champ.Text);
                string joli = brut.Length > 6
                    ? brut.Substring(0, 3) + " " + brut.Substring(3, 3) + " " + brut.Substring(6)
                    : brut.Length > 3 ? brut.Substring(0, 3) + " " + brut.Substring(3) : brut;
                // Setting Text raises TextChanged again. On that second pass the text already
                // matches, so nothing changes and the handler does not recurse.
                if (joli != champ.Text)
                {
                    champ.Text = joli;
                    // The caret is put at the end so typing goes on after the reformatted text. An
                    // edit in the middle therefore jumps the caret to the end.
                    champ.CaretIndex = joli.Length;
                }
                // The placeholder shows only while the field is empty. Any edit clears the last
                // connection error.
                E("ModeleIdDistant").Visibility =
                    joli.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                T("ErreurConnexion").Text = "";
            };
            champ.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) SeConnecter(); };

            // IsChecked == true treats an indeterminate (null) box as unchecked. A non-empty
            // result from _c.Demarrage makes Appliquer revert the box.
            C("OptDemarrageBas").Click += (s, e) =>
                Appliquer(C("OptDemarrageBas"), _c.Demarrage(C("OptDemarrageBas").IsChecked == true));
            C("OptSansSurveillance").Click += (s, e) =>
            {
                // Both boxes write the same consent setting with opposite meanings. Checking this
                // one stores "mdp", while checking OptConsentement stores "toujours".
                // RafraichirReglages then redraws each box from the stored value.
                _c.Consentement(C("OptSansSurveillance").IsChecked == true ? "mdp" : "toujours");
                RafraichirReglages();
            };
            C("OptConsentement").Click += (s, e) =>
            {
                _c.Consentement(C("OptConsentement").IsChecked == true ? "toujours" : "mdp");
                RafraichirReglages();
            };
            C("OptControle").Click   += (s, e) => Appliquer(C("OptControle"), _c.Controle(C("OptControle").IsChecked == true));
            C("OptRedemarrage").Click += (s, e) => { _c.Redemarrage(C("OptRedemarrage").IsChecked == true); RafraichirReglages(); };
            C("OptOutilsAdmin").Click += (s, e) => { _c.OutilsAdmin(C("OptOutilsAdmin").IsChecked == true); RafraichirReglages(); };
            C("OptEnregistrement").Click += (s, e) => { _c.Enregistrement(C("OptEnregistrement").IsChecked == true); RafraichirReglages(); };
            // L'ecran verrouille passe par un service Windows : confirmation
            // avant activation, puis bascule hors du fil d'UI.
            C("OptEcranVerrouille").Click += (s, e) =>
            {
                // Read after the click, so vise is the state the user asked for.
                bool vise = C("OptEcranVerrouille").IsChecked == true;
                // Confirmation is asked only when turning the option on, and the dialog's default
                // answer is Cancel. Any answer other than OK unticks the box and stops.
                if (vise && MessageBox.Show(Fen,
                        "Activer la prise en main sans surveillance ?\n\n" +
                        "Le technicien pourra intervenir à tout moment — même quand ce poste est verrouillé " +
                        "ou à l'écran de connexion Windows — SANS que vous ayez à autoriser chaque connexion.\n\n" +
                        "Un service Windows sera installé (une autorisation administrateur vous sera demandée).",
                        Marque.Nom, MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
                {
                    C("OptEcranVerrouille").IsChecked = false;
                    return;
                }
                // The box is disabled so a second click can't start another switch while the
                // background thread runs. IsBackground keeps that thread from holding the process
                // open.
                C("OptEcranVerrouille").IsEnabled = false;
                new System.Threading.Thread(() => AppliquerEcranVerrouille(vise))
                { IsBackground = true }.Start();
            };
            B("BtnReparerService").Click += (_, __) =>
            {
                // Réinstallation synchrone : à l'écart du fil d'UI pour
                // que la fenêtre reste vivante pendant l'opération.
                B("BtnReparerService").IsEnabled = false;
                // The status text block is captured so the worker's dispatcher callback can update
                // it.
                TextBlock etat = T("ReparerServiceEtat");
                etat.Visibility = Visibility.Visible;
                etat.Foreground = Ui.Brosse("#93A3B6");
                etat.Text = "Réparation du service en cours…";
                new System.Threading.Thread(() =>
                {
                    // ReparerService runs off the UI thread. Its result is read as an error
                    // message when non-empty and as success when empty.
                    string err = _c.ReparerService();
                    try
                    {
                        Fen.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            B("BtnReparerService").IsEnabled = true;
                            // The colour and the text depend on the same test: an error shows its
                            // own text, and success shows the fixed confirmation.
                            etat.Foreground = Ui.Brosse(err.Length > 0 ? "#FF6B6B" : "#11C562");
                            etat.Text = err.Length > 0 ? err
                                : "Service réinstallé et redémarré. L'écran verrouillé et la saisie du mot de passe sont rétablis.";
                            RafraichirReglages();
                        }));
                    }
                    catch { }
                })
                { IsBackground = true }.Start();
            };
            // OptDemarrage sets the same _c.Demarrage setting as the home-row OptDemarrageBas.
            // Either box refreshes both through RafraichirReglages.
            C("OptDemarrage").Click  += (s, e) => Appliquer(C("OptDemarrage"), _c.Demarrage(C("OptDemarrage").IsChecked == true));
            C("OptMajAuto").Click    += (s, e) => Appliquer(C("OptMajAuto"), _c.MajAuto(C("OptMajAuto").IsChecked == true));
            // The settings button, the home banner and the footer link all start the same update
            // check.
            B("BtnMajMaintenant").Click  += (_, __) => LancerRechercheMaj();
            // Depuis l'accueil : la banniere MAJ et son lien font la meme chose
            // que le bouton des reglages.
            B("BtnMajAccueil").Click     += (_, __) => LancerRechercheMaj();
            E("LienMajPied").MouseLeftButtonUp += (_, __) => LancerRechercheMaj();

            B("BtnJournal").Click        += (_, __) => _c.OuvrirJournal();
            B("BtnOuvrirConsole").Click  += (_, __) => _c.OuvrirConsole();

            C("OptRaccourcis").Click += (s, e) =>
            {
                bool v = C("OptRaccourcis").IsChecked == true;
                string err = _c.Raccourcis(v);
                // The message area shows either the error or a confirmation that matches the
                // requested state.
                T("RaccourcisErreur").Foreground = Ui.Brosse(err.Length > 0 ? "#F0605A" : "#11C562");
                T("RaccourcisErreur").Text = err.Length > 0 ? err : (v ? "Raccourcis créés." : "Raccourcis supprimés.");
                // On failure the box is put back to its previous state, because v is the state
                // that could not be applied.
                if (err.Length > 0) C("OptRaccourcis").IsChecked = !v;
                RafraichirReglages();
            };

            B("BtnMettre").Click += (_, __) =>
            {
                // The earlier message is cleared and the button is disabled during the call, which
                // runs on the UI thread. The button is enabled again only on error, so after
                // success it stays disabled.
                T("SvErreur").Text = "";
                B("BtnMettre").IsEnabled = false;
                // The token is read from a PasswordBox, like the other secrets in this window.
                string err = _c.MettreEnService(
                    F<TextBox>("SvServeur").Text,
                    F<System.Windows.Controls.PasswordBox>("SvJeton").Password,
                    F<TextBox>("SvNom").Text,
                    C("SvDemarrage").IsChecked == true);
                if (err.Length > 0) { T("SvErreur").Text = err; B("BtnMettre").IsEnabled = true; }
                else
                {
                    // Ne laisse pas un jeton dans l'interface, même si elle reste ouverte.
                    F<System.Windows.Controls.PasswordBox>("SvJeton").Password = "";
                    T("SvErreur").Foreground = Ui.Brosse("#11C562");
                    T("SvErreur").Text = "Poste mis en service. L'agent démarre en arrière-plan : cette fenêtre va se fermer.";
                }
            };

            // Chemin compte, depuis le meme formulaire : aucun jeton a saisir.
            B("BtnMettreCompte").Click += (_, __) =>
            {
                // The progress text is shown before the call, which runs on the UI thread. Like
                // BtnMettre, the button stays disabled after success.
                T("SvErreur").Foreground = Ui.Brosse("#F0605A");
                T("SvErreur").Text = "Mise en service en cours…";
                B("BtnMettreCompte").IsEnabled = false;
                string err = _c.MettreEnServiceAvecCompte(C("SvDemarrage").IsChecked == true);
                if (err.Length > 0) { T("SvErreur").Text = err; B("BtnMettreCompte").IsEnabled = true; }
                else { T("SvErreur").Foreground = Ui.Brosse("#11C562");
                    T("SvErreur").Text = "Poste mis en service. L'agent démarre en arrière-plan : cette fenêtre va se fermer."; }
            };

            B("BtnRetirer").Click += (_, __) =>
            {
                // Only a Yes answer goes on. The outcome is reported by toast, with error styling
                // when err is non-empty.
                if (MessageBox.Show(Fen, "Retirer ce poste du service ? Il ne sera plus joignable et ne démarrera plus avec Windows.",
                        Marque.Nom, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                string err = _c.RetirerDuService();
                if (err.Length > 0) Toast(err, true);
                else Toast("Poste retiré du service : l'agent s'arrête.", false);
            };

            // Installation depuis l'ecran de mise en service. En succes
            // l'application installee s'ouvre et cette fenetre se ferme.
            B("BtnInstallerApp").Click += (_, __) =>
            {
                T("InstallerErreur").Text = "";
                // The call runs on the UI thread. The message area shows either its error or the
                // success text.
                string err = _c.InstallerApp();
                T("InstallerErreur").Foreground = Ui.Brosse(err.Length > 0 ? "#F0605A" : "#11C562");
                T("InstallerErreur").Text = err.Length > 0 ? err
                    : Marque.Nom + " est installé : l'application installée s'ouvre et cette fenêtre se ferme.";
            };

            // Desinstallation depuis les reglages : avec confirmation.
            B("BtnDesinstaller").Click += (_, __) =>
            {
                // Only a Yes answer goes on. The outcome is reported by toast, as for removing the
                // station.
                if (MessageBox.Show(Fen, "Désinstaller " + Marque.Nom + " de cet ordinateur ? Le poste ne sera plus joignable ; raccourcis et configuration seront supprimés.",
                        Marque.Nom, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                string err = _c.Desinstaller();
                if (err.Length > 0) Toast(err, true);
                else Toast(Marque.Nom + " est désinstallé.", false);
            };

            // Mot de passe fixe : créer/supprimer depuis la fenêtre principale.
            CheckBox voir = C("FixeVoir");
            voir.Click += (s, e) =>
            {
                // The value is copied between the PasswordBox and the plain TextBox on each
                // switch. Only one of the two is visible, so the same text survives in either
                // mode.
                bool clair = voir.IsChecked == true;
                System.Windows.Controls.PasswordBox pwd = F<System.Windows.Controls.PasswordBox>("FixeSaisie");
                TextBox txt = F<TextBox>("FixeSaisieClair");
                if (clair) { txt.Text = pwd.Password; txt.Visibility = Visibility.Visible; pwd.Visibility = Visibility.Collapsed; }
                else { pwd.Password = txt.Text; pwd.Visibility = Visibility.Visible; txt.Visibility = Visibility.Collapsed; }
            };
            B("BtnFixeGenerer").Click += (_, __) =>
            {
                // The set leaves out I, L, O, i, l, o, 0 and 1 and keeps 54 characters. Each of
                // the 16 characters is indexed by Alea.Entier(54).
                const string alphabet = "ABCDEFGHJKMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789";
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < 16; i++) sb.Append(alphabet[Alea.Entier(alphabet.Length)]);
                F<TextBox>("FixeSaisieClair").Text = sb.ToString();
                F<System.Windows.Controls.PasswordBox>("FixeSaisie").Password = sb.ToString();
                // The new password is shown in clear in both fields so the user can write it down
                // before saving.
                voir.IsChecked = true;
                F<TextBox>("FixeSaisieClair").Visibility = Visibility.Visible;
                F<System.Windows.Controls.PasswordBox>("FixeSaisie").Visibility = Visibility.Collapsed;
                T("FixeErreur").Foreground = Ui.Brosse("#11C562");
                T("FixeErreur").Text = "Notez-le avant d'enregistrer : il ne sera plus affiché ensuite.";
            };
            B("BtnFixeEnregistrer").Click += (_, __) =>
            {
                // The value is read from whichever field is current, because only the visible one
                // holds the latest edits.
                string m = voir.IsChecked == true
                    ? F<TextBox>("FixeSaisieClair").Text
                    : F<System.Windows.Controls.PasswordBox>("FixeSaisie").Password;
                // An empty error means success. Only then are both fields cleared and the entry
                // put back into masked mode.
                string err = _c.MdpFixe(m);
                T("FixeErreur").Foreground = Ui.Brosse(err.Length > 0 ? "#F0605A" : "#11C562");
                T("FixeErreur").Text = err.Length > 0 ? err : "Mot de passe fixe enregistré.";
                if (err.Length == 0)
                {
                    F<System.Windows.Controls.PasswordBox>("FixeSaisie").Password = "";
                    F<TextBox>("FixeSaisieClair").Text = "";
                    voir.IsChecked = false;
                    F<System.Windows.Controls.PasswordBox>("FixeSaisie").Visibility = Visibility.Visible;
                    F<TextBox>("FixeSaisieClair").Visibility = Visibility.Collapsed;
                }
                RafraichirReglages();
            };
            B("BtnFixeSupprimer").Click += (_, __) =>
            {
                if (MessageBox.Show(Fen, "Supprimer le mot de passe fixe ? L'accès sans surveillance par mot de passe sera désactivé.",
                        Marque.Nom, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // Removal uses the same MdpFixe call with an empty value. The message depends only
                // on whether err is empty.
                string err = _c.MdpFixe("");
                T("FixeErreur").Foreground = Ui.Brosse(err.Length > 0 ? "#F0605A" : "#11C562");
                T("FixeErreur").Text = err.Length > 0 ? err : "Mot de passe fixe supprimé.";
                RafraichirReglages();
            };
        }

        /// <summary>
        /// Common tail for settings boxes whose call returns an error text. If the text is
        /// non-empty, the box is flipped back and the error is toasted. The settings are redrawn in
        /// both cases.
        /// </summary>
        private void Appliquer(CheckBox boite, string erreur)
        {
            if (erreur.Length > 0)
            {
                // !(IsChecked == true) turns a failed check (true) into false and a failed uncheck
                // (false) into true. A null state also ends up true.
                boite.IsChecked = !(boite.IsChecked == true);
                Toast(erreur, true);
            }
            RafraichirReglages();
        }

        /// <summary>
        /// Connects to another station by its ID after asking for that station's password.
        /// </summary>
        private void SeConnecter()
        {
            // Only digits count. For example "123 456 789" gives 9 digits and passes, while "123
            // 45" gives 5 and is refused.
            string id = Ui.Chiffres(F<TextBox>("ChampIdDistant").Text);
            if (id.Length != 9)
            {
                T("ErreurConnexion").Text = "L'identifiant comporte 9 chiffres.";
                return;
            }
            // Both sides go through Ui.Chiffres, so the formatted own ID still matches the typed
            // one.
            if (id == Ui.Chiffres(Identifiant()))
            {
                T("ErreurConnexion").Text = "C'est l'identifiant de ce poste.";
                return;
            }
            // A null result means the password dialog was cancelled, so nothing more happens.
            string mdp = Ui.DemanderMotDePasse(
                Fen, Fen.Resources, "Mot de passe du poste " + Ui.Formate(id),
                "Saisissez le mot de passe affiché sur le poste à dépanner (ou son mot de passe fixe).");
            if (mdp == null) return;
            // A non-empty result is shown under the ID field. Otherwise a toast says the session
            // opens in a new window.
            string err = _c.Connecter(id, mdp);
            if (err.Length > 0) T("ErreurConnexion").Text = err;
            else Toast("La prise en main s'ouvre dans une nouvelle fenêtre.", false);
        }
    }
}
