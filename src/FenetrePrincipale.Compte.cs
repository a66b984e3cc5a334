/*
 * Keeps the main window in step with the sign-in, relay and update state, and builds the dialog
 * that files a station. Rafraichir redraws the home view and then calls MajCompte, MajAfficherEtat
 * and RafraichirReglages. RafraichirReglages updates the home-row boxes, returns early outside the
 * settings view, and otherwise ends by re-applying the stored section through AfficherRubrique.
 * Sign-in has two steps driven by _challenge: Connexion runs on the thread pool, and
 * ConnexionTerminee, back on the dispatcher, either stores a challenge for the code step or clears
 * it. ChoixRattachement builds a modal window in code and shares its selection with
 * AttributionPoste through one-element arrays.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace TordaRa
{
    internal sealed partial class FenetrePrincipale
    {
        // ── Connexion au compte Bridge ──
        private void MajCompte()
        {
            // The operator is read once so every check below uses the same object.
            var o = _c.Operateur;

            // The assistant banner shows only when Operateur reports it available. OuvrirIa checks
            // the same flag.
            B("BtnIaBanniere").Visibility = o.IaDisponible ? Visibility.Visible : Visibility.Collapsed;

            // Le bouton « Qui peut se connecter » n'existe que pour un compte connecté
            B("BtnBureauxRdp").Visibility = o.Connecte ? Visibility.Visible : Visibility.Collapsed;

            // The sign-in form and the signed-in panel are shown one at a time.
            E("CompteForm").Visibility = o.Connecte ? Visibility.Collapsed : Visibility.Visible;
            E("CompteConnecte").Visibility = o.Connecte ? Visibility.Visible : Visibility.Collapsed;
            T("CompteEmail").Text = o.Email;

            // Page d'accueil : inviter à se connecter tant qu'on ne l'est pas
            if (!o.Connecte && _challenge.Length == 0)
            {
                // The form goes back to step one only when no code challenge is pending. A refresh
                // during code entry therefore does not send the user back to the login step.
                E("CompteEtape1").Visibility = Visibility.Visible;
                E("CompteEtape2").Visibility = Visibility.Collapsed;
                B("BtnCompteConnexion").Content = "Se connecter";
            }
            T("TxtConnexionHaut").Text = o.Connecte ? "Mes postes" : "Se connecter à Bridge";
            T("TxtConnexionBas").Text = o.Connecte ? "Ouvrir le répertoire" : "Se connecter à Bridge";
            T("TxtPostesTitre").Text = o.Connecte ? "Vos postes" : "Retrouver vos postes";
            T("TxtPostesSous").Text = o.Connecte
                ? "Connecté — " + o.Email + ". Accédez à vos clients, dossiers et historique."
                : "Connectez-vous pour accéder à vos clients, vos dossiers et votre historique sur tous vos appareils.";
            E("ZoneInviterAccueil").Visibility = o.Connecte
                ? Visibility.Visible : Visibility.Collapsed;
            // Shown only for a signed-in account on a station that is neither enrolled nor a host.
            // RafraichirReglages applies the same rule.
            E("SvCompte").Visibility = (o.Connecte && !_c.Cfg.Enrole && !_c.Hote)
                ? Visibility.Visible : Visibility.Collapsed;

            // Page « Mes postes » ouverte : se connecter bascule sur les postes, se déconnecter revient
            if (_surRepertoire)
            {
                // Signing out while the directory is open sends the user home and skips the
                // directory email update.
                if (!o.Connecte) { AfficherVue(false); return; }
                T("RepEmail").Text = o.Email;
            }
        }

        /// <summary>Ouvre le chat IA (une seule fenêtre à la fois).</summary>
        private void OuvrirIa()
        {
            // Does nothing when the assistant is not available.
            if (!_c.Operateur.IaDisponible) return;
            // One window is reused. The Closed handler resets _ia so the next call builds a new
            // one.
            if (_ia == null)
            {
                _ia = new ChatIa(_c, "", Fen);
                _ia.Fen.Closed += (s, a) => _ia = null;
            }
            _ia.Afficher();
        }

        /// <summary>Bascule entre la connexion Bridge habituelle et RALRENO pour le personnel DRALAREX.</summary>
        private void BasculerModeCompte()
        {
            // The mode can't be switched when the bridge is unreachable, because only one form
            // exists then. It also can't be switched while a code challenge is pending.
            if (!_modeBridgeDispo || _challenge.Length > 0) return;
            _modeRalreno = !_modeRalreno;
            T("CompteErreur").Text = "";
            MajModeCompte();
        }

        /// <summary>Adapte l'écran à la zone actuellement utilisée : général ou personnel DRALAREX.</summary>
        private void MajModeCompte()
        {
            // With no bridge there is one fixed form, so the switch link is hidden and the labels
            // are set for that form only.
            if (!_modeBridgeDispo)
            {
                E("LienCompteRalreno").Visibility = Visibility.Collapsed;
                T("CompteTitre").Text = "Connexion";
                T("CompteAide").Text = "Connectez-vous avec votre compte RALRENO.";
                T("CompteLoginLabel").Text = "Identifiant ou adresse e-mail";
                return;
            }
            E("LienCompteRalreno").Visibility = Visibility.Visible;
            // The labels and link text swap between the two forms each time BasculerModeCompte
            // flips _modeRalreno.
            if (_modeRalreno)
            {
                T("CompteTitre").Text = "Connexion RALRENO";
                T("CompteAide").Text = "Personnel DRALAREX : connectez-vous avec votre compte RALRENO.";
                T("CompteLoginLabel").Text = "Identifiant ou adresse e-mail";
                T("LienCompteRalreno").Text = "Revenir à la connexion Bridge";
                return;
            }
            T("CompteTitre").Text = "Connexion";
            T("CompteAide").Text = "Retrouvez vos postes et vos bureaux à distance.";
            T("CompteLoginLabel").Text = "Adresse e-mail";
            T("LienCompteRalreno").Text = "Technicien DRALAREX ? Connexion RALRENO";
        }

        /// <summary>Page de paramètres : affiche la rubrique demandée.</summary>
        private void AfficherRubrique(string r)
        {
            // The "acces" section exists only on a host, so any other station is redirected to
            // "poste".
            if (r == "acces" && !_c.Hote) r = "poste";
            // The section is stored so that RafraichirReglages can re-apply it at the end of every
            // redraw.
            _rubrique = r;
            E("CarteMiseEnService").Visibility = r == "poste" ? Visibility.Visible : Visibility.Collapsed;
            E("CarteAcces").Visibility = r == "acces" ? Visibility.Visible : Visibility.Collapsed;
            E("CarteCompte").Visibility = r == "compte" ? Visibility.Visible : Visibility.Collapsed;
            E("CarteInstallation").Visibility = r == "app" ? Visibility.Visible : Visibility.Collapsed;
            E("CarteConsole").Visibility = r == "app" ? Visibility.Visible : Visibility.Collapsed;
            E("CarteSysteme").Visibility = r == "app" ? Visibility.Visible : Visibility.Collapsed;
            E("NavAcces").Visibility = _c.Hote ? Visibility.Visible : Visibility.Collapsed;
            // Each key's nav element name is built from the key: "acces" gives "NavAcces". Every
            // key therefore needs a Border with the matching name.
            foreach (var cle in new[] { "poste", "acces", "compte", "app" })
            {
                var pastille = (Border)E("Nav" + char.ToUpper(cle[0]) + cle.Substring(1));
                pastille.Background = cle == r ? Ui.Brosse("#15283D") : Brushes.Transparent;
            }
            // la grille des rubriques défile seule : on borne sa hauteur à la zone visible
            MajHauteurRubriques();
        }

        /// <summary>Écran réduit : les grandes listes .NET (arbre, connexions) défilent seules.</summary>
        private void BornerDefilements()
        {
            // The work area is the screen minus the taskbar.
            var travail = System.Windows.SystemParameters.WorkArea;
            const double marge = 380;           // titres + rangées au-dessus / sous la zone qui défile
            // The height is kept between 240 and 430. A 1040 px work area gives 660, capped to
            // 430, and a 560 px one gives 180, raised to 240.
            double hauteur = Math.Min(Math.Max(240, travail.Height - marge), 430);
            foreach (var n in new[] { "DefArbre", "DefListe", "DefRdp" })
            {
                var sv = F<System.Windows.Controls.ScrollViewer>(n);
                // A missing scroll viewer is skipped.
                if (sv != null) sv.MaxHeight = hauteur;
            }
            // toute la page de paramètres défile : les commandes du bas restent atteignables
            var rub = F<System.Windows.Controls.ScrollViewer>("DefilementRubriques");
            // Kept between 300 and 600. A 900 px work area gives 600, and a 500 px one gives 200,
            // raised to 300.
            if (rub != null) rub.MaxHeight = Math.Min(Math.Max(300, travail.Height - 300), 600);
        }

        /// <summary>La grille des rubriques défile seule : borner sa hauteur à la zone
        /// réellement visible (résultat d'une mesure — RenderSize ne suit pas un cadre fixe).</summary>
        private void MajHauteurRubriques()
        {
            var defPrincipal = F<System.Windows.Controls.ScrollViewer>("DefilementPrincipal");
            var rub = F<System.Windows.Controls.ScrollViewer>("DefilementRubriques");
            if (defPrincipal == null || rub == null) return;
            // 96 is taken off the visible height, with a floor of 220. A 500 px viewport gives
            // 404, and a 250 px one gives 154, raised to 220.
            double dispo = defPrincipal.ViewportHeight - 96;
            rub.MaxHeight = dispo > 220 ? dispo : 220;
        }

        /// <summary>Lance une recherche. Une recherche lancée automatiquement au démarrage
        /// ne recommence pas une installation déjà en cours (l'agent va redémarrer tout seul).</summary>
        private void LancerRechercheMaj()
        {
            // Any state starting with "installation" stops here, so no new request is sent while
            // that install is running.
            if ((_c.MajEtat ?? "").StartsWith("installation")) return;
            // The state is set before the request so the redraw just below already shows the
            // search in progress.
            _c.MajEtat = "verification";
            _c.DemanderMiseAJour();
            MajAfficherEtat();
            RafraichirReglages();
        }

        /// <summary>Met l'accueil et la page de paramètres au diapason de l'état de la mise à jour
        /// (appelé à chaque rafraîchissement, y compris à la fin d'une vérification).</summary>
        private void MajAfficherEtat()
        {
            // Null states are read as "", so the string tests below never throw.
            var etat = _c.MajEtat ?? "";
            var dispo = _c.MajDisponible ?? "";
            bool installe = etat.StartsWith("installation");
            bool cherche = etat == "verification";
            bool proposee = dispo.Length > 0;
            bool actif = installe || cherche;

            // Accueil : tant qu'une mise à jour est en jeu, on explique ce qui se passe.
            // Sinon, discret — l'agent s'occupe de tout tout seul ; rien à faire.
            bool visible = actif || proposee || etat == "a_jour" || etat == "erreur";
            // The panel stays hidden in any other state, for example while nothing has been
            // checked.
            E("InfoMaj").Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            string titre = "", texte = "";
            if (installe)
            {
                titre = "Mise à jour en cours";
                // The version is the word after the first space of the state. If there is none,
                // the offered version is used.
                texte = "Installation de la version " + (etat.Split(' ').Length > 1 ? etat.Split(' ')[1] : dispo)
                      + "… l'agent va redémarrer tout seul.";
            }
            else if (cherche)
            {
                titre = "Recherche de mise à jour…";
                texte = "Un instant, vérification de la dernière version.";
            }
            else if (proposee)
            {
                titre = "Nouvelle version " + dispo + " disponible";
                texte = "Elle s'installe au prochain moment calme — ou tout de suite.";
            }
            else if (etat == "a_jour")
            {
                titre = "Vous êtes à jour";
                texte = "Version " + _c.Version + " — c'est la dernière.";
            }
            else if (etat == "erreur")
            {
                titre = "Mise à jour indisponible";
                texte = "Réessayez plus tard (détails dans le journal).";
            }
            T("MajTitreAccueil").Text = titre;
            T("TexteMaj").Text = texte;
            // The progress bar shows while searching or installing. The update button shows only
            // for an offered version when nothing is running.
            E("BarreMaj").Visibility = actif ? Visibility.Visible : Visibility.Collapsed;
            E("BtnMajAccueil").Visibility = (proposee && !actif) ? Visibility.Visible : Visibility.Collapsed;
            var pied = T("LienMajPied");
            // During an install the footer link is hidden and the method stops here.
            if (installe) { pied.Visibility = Visibility.Collapsed; return; }
            pied.Visibility = Visibility.Visible;
            // The footer offers the update first, then the running search, and otherwise a new
            // search.
            pied.Text = proposee ? "Mettre à jour (" + dispo + ")"
                    : cherche ? "Recherche en cours…" : "Rechercher les mises à jour";
            pied.Foreground = Ui.Brosse(proposee ? "#7FE3A8" : "#9FD9B6");
        }

        private void Connexion()
        {
            // A second call while a sign-in is running is ignored.
            if (_connexionEnCours) return;
            // The step is chosen by whether a challenge is pending. All inputs are read here on
            // the UI thread, because the worker below can't touch controls.
            bool deuxFacteurs = _challenge.Length > 0;
            var login = F<System.Windows.Controls.TextBox>("CompteLogin").Text.Trim();
            var passe = F<PasswordBox>("ComptePasse").Password;
            var code = F<System.Windows.Controls.TextBox>("CompteCode").Text.Trim();
            var defi = _challenge;
            // The bridge path is used only when the bridge is reachable and the other mode was not
            // chosen.
            bool bridge = _modeBridgeDispo && !_modeRalreno;
            // Step one needs both login and password. The code step needs only the code.
            if (!deuxFacteurs && (login.Length == 0 || passe.Length == 0))
            { T("CompteErreur").Text = "Saisissez votre identifiant et votre mot de passe."; return; }
            if (deuxFacteurs && code.Length == 0)
            { T("CompteErreur").Text = "Saisissez le code reçu."; return; }
            T("CompteErreur").Text = "";
            // The flag and the disabled button stay in place until ConnexionTerminee resets both.
            _connexionEnCours = true;
            B("BtnCompteConnexion").IsEnabled = false;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                ResultatConnexion r;
                try
                {
                    // defi is a copy taken before queueing, so the code is checked against the
                    // challenge that was pending at submit time.
                    r = deuxFacteurs ? _c.Operateur.DeuxFacteurs(defi, code)
                                     : _c.Operateur.Connexion(login, passe, bridge);
                }
                catch (Exception ex)
                { Journal.Ecrire("connexion au compte : " + ex.GetType().Name);
                    // An exception is logged by its type name only. r is still assigned, so
                    // ConnexionTerminee still gets a result.
                    r = Ia.AnalyserConnexion(0, "", deuxFacteurs); }
                try { Fen.Dispatcher.BeginInvoke(new System.Action(delegate { ConnexionTerminee(r); })); }
                catch { }
            });
        }

        /// <summary>Demande l'envoi d'un nouveau code de vérification.</summary>
        private void RenvoyerCode()
        {
            // The challenge is copied before queueing. Without a challenge there is nothing to
            // resend.
            string defi = _challenge;
            if (defi.Length == 0) return;
            B("BtnCompteRenvoi").IsEnabled = false;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string erreur;
                // Any exception becomes a fixed message. An empty erreur means the new code was
                // sent.
                try { erreur = _c.Operateur.RenvoiCode(defi); }
                catch { erreur = "Le relais est injoignable : vérifiez la connexion."; }
                try { Fen.Dispatcher.BeginInvoke(new System.Action(delegate
                {
                    B("BtnCompteRenvoi").IsEnabled = true;
                    T("CompteErreur").Text = erreur;
                    // The help text changes only on success. An error goes to CompteErreur
                    // instead.
                    if (erreur.Length == 0) T("CompteAide2").Text =
                        "Un nouveau code vient de vous être envoyé par e-mail.";
                })); }
                catch { }
            });
        }

        private void ConnexionTerminee(ResultatConnexion r)
        {
            // The guard is cleared first, so a new attempt is possible whichever branch runs.
            _connexionEnCours = false;
            B("BtnCompteConnexion").IsEnabled = true;
            // Three outcomes: a code is needed, the user is signed in, or the attempt failed with
            // a message.
            if (r.Etape == EtapeConnexion.DeuxFacteurs)
            {
                // The new challenge makes the next Connexion call take the code step.
                _challenge = r.Challenge;
                E("CompteEtape1").Visibility = Visibility.Collapsed;
                E("CompteEtape2").Visibility = Visibility.Visible;
                T("CompteAide2").Text = "Un code de vérification est nécessaire" +
                    (r.EmailMasque.Length > 0 ? " (envoyé à " + r.EmailMasque + ")." : ".");
                F<System.Windows.Controls.TextBox>("CompteCode").Text = "";
                F<System.Windows.Controls.TextBox>("CompteCode").Focus();
                B("BtnCompteConnexion").Content = "Valider le code";
                // Resending is offered only for challenges whose text starts with "bdf_". Any
                // other challenge hides the button.
                B("BtnCompteRenvoi").Visibility = _challenge.StartsWith("bdf_")
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (r.Etape == EtapeConnexion.Connecte)
            {
                // On success the challenge, password and code are cleared from memory and from the
                // fields.
                _challenge = "";
                B("BtnCompteRenvoi").Visibility = Visibility.Collapsed;
                F<PasswordBox>("ComptePasse").Password = ""; F<System.Windows.Controls.TextBox>("CompteCode").Text = "";
                T("CompteErreur").Text = "";
            }
            else
            {
                T("CompteErreur").Text = r.Message;
                // A failure whose message starts with "Trop" drops the pending challenge.
                // MajCompte then finds no challenge and no sign-in and puts the form back to step
                // one.
                if (_challenge.Length > 0 && r.Message.StartsWith("Trop")) _challenge = "";
            }
            // Redraws the account panels for whichever outcome applied.
            MajCompte();
        }

        private void Deconnexion()
        {
            // The button stays disabled until the worker reports back.
            B("BtnCompteDeconnexion").IsEnabled = false;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // A failure is only logged. The dispatcher part still runs, re-enables the button
                // and redraws from whatever state Operateur reports.
                try { _c.Operateur.Deconnexion(); }
                catch (Exception ex) { Journal.Ecrire("déconnexion du compte : " + ex.GetType().Name); }
                try { Fen.Dispatcher.BeginInvoke(new System.Action(delegate
                {
                    B("BtnCompteDeconnexion").IsEnabled = true;
                    MajCompte();
                })); } catch { }
            });
        }

        private string Identifiant()
        {
            // A host shows Numero and any other station shows Code. A null becomes "".
            return (_c.Hote ? _c.Relais.Numero : _c.Relais.Code) ?? "";
        }
        private string MotDePasse()
        {
            // Same host/guest split for the secret: MdpTemp or MotDePasse, with null becoming "".
            return (_c.Hote ? _c.Relais.MdpTemp : _c.Relais.MotDePasse) ?? "";
        }

        /// <summary>
        /// Redraws the home view from the relay and account state, then hands on to the account,
        /// update and settings redraws.
        /// </summary>
        private void Rafraichir()
        {
            var relais = _c.Relais;
            bool poste = _c.Hote;
            var etat = relais.Connexion;
            // Connecte and Connexion each have their own colour. Any other state uses the third
            // colour.
            string pastille = etat == Relais.Etat.Connecte ? "#11C562" : etat == Relais.Etat.Connexion ? "#F0A52A" : "#F0605A";
            F<Ellipse>("Point").Fill = Ui.Brosse(pastille);
            F<Ellipse>("PointRecevoir").Fill = Ui.Brosse(pastille);
            // In the third state the relay's Detail text is shown when it is not empty.
            T("TexteEtat").Text =
                etat == Relais.Etat.Connecte ? "Service disponible"
                : etat == Relais.Etat.Connexion ? "Connexion au service…"
                : (string.IsNullOrEmpty(relais.Detail) ? "Service indisponible : nouvel essai automatique" : relais.Detail);
            T("TexteRecevoir").Text =
                etat == Relais.Etat.Connecte ? "Prêt à recevoir"
                : etat == Relais.Etat.Connexion ? "Connexion au serveur…"
                : "Hors ligne";
            var encadre = F<System.Windows.Controls.Border>("EtatRecevoir");
            encadre.BorderBrush = Ui.Brosse(etat == Relais.Etat.Connecte ? "#8011C562"
                : etat == Relais.Etat.Connexion ? "#80F0A52A" : "#80F0605A");
            encadre.Background = Ui.Brosse(etat == Relais.Etat.Connecte ? "#1A11C562"
                : etat == Relais.Etat.Connexion ? "#1AF0A52A" : "#1AF0605A");

            bool connecte = _c.Operateur.Connecte;
            T("TitrePage").Text = poste ? "Ce poste" : "Bienvenue";
            T("SousTitrePage").Text = poste ? "Poste en service : joignable en permanence"
                : (connecte ? "Connecté — " + _c.Operateur.Email : "Assistance à distance, sans compte");
            T("TexteBandeau").Text = poste ? "Ce poste est en service dans l'annuaire " + Marque.Nom + "."
                : (connecte ? "Compte connecté — ce poste reste en mode invité. Mettez-le en service pour le rendre joignable en permanence."
                   : "Mode invité — aucune donnée n'est synchronisée.");
            T("Details").Text = connecte
                ? "Votre compte est connecté : vos clients, vos dossiers et l'historique de vos sessions sont accessibles via « Mes postes », sur tous vos appareils. Ce poste-ci, lui, reçoit l'assistance en mode invité ; mettez-le en service pour le rendre joignable en permanence et enregistrer ses sessions."
                : "En mode invité, ce poste reçoit une assistance sans compte : ni carnet d'adresses, ni historique, rien n'est enregistré ailleurs que sur ce poste. Connectez-vous à Bridge pour retrouver vos connexions, vos postes et l'historique de vos sessions sur tous vos appareils.";
            // Le lien « Qu'est-ce qu'un poste en service ? » n'a de sens qu'au lancement en invité.
            E("LienSavoir").Visibility = poste ? Visibility.Collapsed : Visibility.Visible;
            // On a host the details panel is forced closed, even if the user had opened it.
            if (poste) E("Details").Visibility = Visibility.Collapsed;

            T("EtiquetteId").Text = poste ? "Votre ID" : "Votre code";
            T("ValeurId").Text = Ui.Formate(Identifiant());
            string mdp = MotDePasse();
            // Masked, the dots are capped at 12, so a 20-character password shows 12 dots. In
            // clear, an 8-character value is split 4 + 4 with three thin spaces, so "abcdwxyz"
            // shows as "abcd wxyz".
            T("ValeurMdp").Text = mdp.Length == 0 ? "· · ·"
                : _masque ? new string('•', Math.Min(mdp.Length, 12))
                : (mdp.Length == 8 ? mdp.Substring(0, 4) + "\u2009\u2009\u2009" + mdp.Substring(4) : mdp);
            // Only a host shows a countdown. For example, 754 seconds shows "12 min 34 s".
            int codeRestant = poste ? relais.CodeRestantS : 0;
            E("CodeInfo").Visibility = codeRestant > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (codeRestant > 0)
                T("TexteCodeInfo").Text = "Code d'assistance valable encore " + (codeRestant / 60) + " min "
                    + (codeRestant % 60).ToString("00") + " s, puis il est remplacé.";
            T("AideMdp").Text = poste
                ? (codeRestant > 0 ? "Code d'assistance : valable 15 minutes, puis remplacé." : "Il change tout seul à la fin de chaque assistance.")
                : "Il change à chaque lancement ; « Créer un code » en donne un nouveau tout de suite.";
            // A guest always sees the "authorise" text. A host sees it only when consent is
            // "toujours".
            T("ResumeAcces").Text = (!poste || relais.Consentement == "toujours")
                ? "Vous devrez autoriser la connexion."
                : "Vous devrez autoriser les connexions par ID et mot de passe ; l'accès sans surveillance est actif pour les comptes.";

            // Rattachement silencieux d'un poste de support à un compte connecté.
            // On contrôle sa cause une fois (lien déjà fait depuis l'installation, ou non),
            // dès la première mesure où l'identifiant du poste est disponible.
            if (!_c.Operateur.Connecte) { _rattachementVerifie = false; _rattachementFait = false; }
            // Le bandeau attend la fin du contrôle : sinon il s'affiche à tort sur un poste
            // déjà rattaché puis disparaît au premier rafraîchissement suivant.
            bool prelie = poste && _c.Operateur.PeutRattacher && Identifiant().Length == 9;
            // The banner shows while linking is possible and not yet done. Signing out resets both
            // flags, so each new sign-in checks again.
            E("BandeauRattacher").Visibility = prelie && !_rattachementFait
                ? Visibility.Visible : Visibility.Collapsed;
            // The flag is set before the call, so the check runs once per sign-in and not on every
            // refresh.
            if (prelie && !_rattachementVerifie) { _rattachementVerifie = true; VerifierRattachement(Identifiant()); }

            // Session de prise en main en cours
            bool enSession = relais.Spectateurs > 0;
            // Any spectator count above 0 counts as a session in progress.
            E("AlerteSession").Visibility = enSession ? Visibility.Visible : Visibility.Collapsed;
            T("PiedSession").Text = enSession ? "Session en cours" : "Aucune session active";
            T("PiedVersion").Text = "Version " + _c.Version;

            // The sub-redraws run last, so each one sees the state the home view was just drawn
            // from.
            _c.Operateur.VerifierSiBesoin();
            MajCompte();
            MajAfficherEtat();
            RafraichirReglages();
        }

        /// <summary>Ne pose une case que si elle n'a pas le focus au clavier (sinon on perd la frappe).</summary>
        private void Poser(System.Windows.Controls.CheckBox boite, bool valeur)
        {
            // Refreshes that run while a box has keyboard focus leave it alone, so the user's
            // pending toggle is not overwritten.
            if (!boite.IsKeyboardFocusWithin) boite.IsChecked = valeur;
        }

        private void RafraichirReglages()
        {
            var relais = _c.Relais;
            bool poste = _c.Hote;
            // Start with Windows needs both a host station and _c.EstCible.
            bool ciblePrete = poste && _c.EstCible;
            Poser(C("OptDemarrageBas"), _c.DemarrageActif);
            C("OptDemarrageBas").IsEnabled = ciblePrete;
            // Ticked on a host when consent is not "toujours", and also whenever locked-screen
            // access is on.
            Poser(C("OptSansSurveillance"), poste
                && (relais.Consentement != "toujours" || _c.EcranVerrouille));
            // L'accès écran verrouillé prime : tant qu'il est actif, le décocher
            // ferait surgir une question à laquelle un invité ne pourrait pas répondre.
            C("OptSansSurveillance").IsEnabled = poste && !_c.EcranVerrouille;
            // The tip shows for a guest or for a host where _c.EstCible is false. The tooltip
            // reason names whichever condition fails first.
            bool invite = !poste || !ciblePrete;
            string raison = !poste ? "Mettez d'abord ce poste en service (Paramètres)."
                : "Installez d'abord " + Marque.Nom + " sur ce poste (Paramètres).";
            E("AstuceCompte").Visibility = invite ? Visibility.Visible : Visibility.Collapsed;
            T("TexteAstuce").Text = !poste
                ? "Ces options demandent la mise en service du poste (le mode invité n'enregistre rien)."
                : "Le démarrage avec Windows demande que " + Marque.Nom + " soit installé.";
            C("OptDemarrageBas").ToolTip = ciblePrete ? null : raison;
            C("OptSansSurveillance").ToolTip = !poste ? raison
                : (_c.EcranVerrouille ? "Activé par « Prise en main sans surveillance » " +
                   "(même écran verrouillé) : désactivez-la pour reprendre la main dessus."
                   : null);

            // Everything above also feeds the home row. The rest concerns controls of the settings
            // view only.
            if (!_surParametres) return;

            // Section serveur (gérée)
            E("FormService").Visibility = (_c.Cfg.Enrole || poste) ? Visibility.Collapsed : Visibility.Visible;
            E("EtatService").Visibility = (_c.Cfg.Enrole && poste) ? Visibility.Visible : Visibility.Collapsed;
            // Compte connecté : plus besoin du relais global
            E("SvCompte").Visibility = (_c.Operateur.Connecte && !_c.Cfg.Enrole && !poste) ? Visibility.Visible : Visibility.Collapsed;
            var zoneServeur = F<TextBox>("SvServeur");
            var zoneNom = F<TextBox>("SvNom");
            // Defaults fill a field only when it is empty and not focused, so text the user is
            // typing is never replaced.
            if (zoneServeur.Text.Length == 0 && !zoneServeur.IsKeyboardFocused) zoneServeur.Text = _c.Serveur;
            if (zoneNom.Text.Length == 0 && !zoneNom.IsKeyboardFocused) zoneNom.Text = _c.Nom;

            // En-tête discret du poste géré
            T("SrvNom").Text = _c.Nom;
            T("SrvServeur").Text = _c.Serveur;

            // While locked-screen access is on, this box shows unticked and locked, because
            // consent no longer applies.
            Poser(C("OptConsentement"), relais.Consentement == "toujours" && !_c.EcranVerrouille);
            C("OptConsentement").IsEnabled = !_c.EcranVerrouille;
            C("OptConsentement").ToolTip = _c.EcranVerrouille
                ? "Sans objet quand « Prise en main sans surveillance » est activée : aucun accord n'est demandé."
                : "Même un technicien connecté avec son compte Bridge, et même avec le mot de passe fixe, "
                + "attendra votre accord. Sans cette option, seules les connexions avec l'ID et le mot de passe "
                + "temporaire vous le demandent.";

            Poser(C("OptControle"), relais.ControleAutorise);
            Poser(C("OptRedemarrage"), relais.PeutRedemarrer);
            C("OptRedemarrage").IsEnabled = poste;
            Poser(C("OptOutilsAdmin"), relais.OutilsAdminAutorises);
            C("OptOutilsAdmin").IsEnabled = poste;
            Poser(C("OptEnregistrement"), relais.EnregistrementAutorise);
            C("OptEnregistrement").IsEnabled = poste;
            C("OptRedemarrage").ToolTip = poste ? null : "Mettez d'abord ce poste en service.";
            C("OptOutilsAdmin").ToolTip = poste ? null : "Mettez d'abord ce poste en service.";
            C("OptEnregistrement").ToolTip = poste ? null : "Mettez d'abord ce poste en service.";
            Poser(C("OptEcranVerrouille"), _c.EcranVerrouille);
            // The repair button shows only with locked-screen access on. Turning that off also
            // hides the last repair message.
            E("BtnReparerService").Visibility = _c.EcranVerrouille
                ? Visibility.Visible : Visibility.Collapsed;
            if (!_c.EcranVerrouille)
                E("ReparerServiceEtat").Visibility = Visibility.Collapsed;
            Poser(C("OptDemarrage"), _c.DemarrageActif);
            C("OptDemarrage").IsEnabled = _c.EstCible;
            Poser(C("OptMajAuto"), _c.Cfg.MajAuto);
            Poser(C("OptRaccourcis"), _c.RaccourcisPresents);
            T("ConsoleAdresse").Text = "Elle s'ouvre dans sa propre fenêtre : " + _c.UrlConsole;
            T("FixeEtat").Text = relais.MdpFixeDefini ? "Défini : accès sans surveillance actif." : "Aucun.";
            E("BtnFixeSupprimer").Visibility = relais.MdpFixeDefini ? Visibility.Visible : Visibility.Collapsed;

            // Mise à jour
            T("VersionParam").Text = "Version " + _c.Version;
            string etat = _c.MajEtat ?? "";
            // An installing state shows its version. Other states are looked up in TextesMaj, and
            // unknown ones show nothing.
            T("MajTexte").Text = etat.StartsWith("installation") ? "Installation de la version " + etat.Split(' ')[1] + "… l'agent va redémarrer."
                : (TextesMaj.TryGetValue(etat, out string t) ? t : "");
            // Manual checks are blocked while a search or an install is running.
            B("BtnMajMaintenant").IsEnabled = (etat != "verification" && !etat.StartsWith("installation"));

            E("NonInstalle").Visibility = _c.EstCible ? Visibility.Collapsed : Visibility.Visible;
            E("DejaInstalle").Visibility = _c.EstCible ? Visibility.Visible : Visibility.Collapsed;
            T("VersionInstallee").Text = _c.Version;
            // Re-applies the stored section. This also recomputes the scroll height of the section
            // grid.
            AfficherRubrique(_rubrique);
        }
        /// <summary>
        /// Texts for the settings view by update state. Installing states are handled separately
        /// because they carry a version.
        /// </summary>
        private static readonly Dictionary<string, string> TextesMaj = new Dictionary<string, string>
        {
            { "verification", "Recherche en cours…" }, { "a_jour", "Vous avez la dernière version." },
            { "erreur", "Recherche impossible (voir le journal)." },
        };

        // ── « Mes postes » : vue en arborescence par client > dossier ──
        /// <summary>Nœud de la vue répertoire (Comptes).</summary>
        private sealed class NoeudDossier
        {
            /// <summary>
            /// Display name of this folder level.
            /// </summary>
            public string Nom = "";
            public string Chemin = "";   // chemin canonique, chaîné par « / »
            public int N;                // nombre total de postes, sous-dossiers inclus
            /// <summary>
            /// Keys are compared case-insensitively with the current culture, so "Alpha" and
            /// "alpha" are the same child.
            /// </summary>
            public readonly SortedDictionary<string, NoeudDossier> Enfants =
                new SortedDictionary<string, NoeudDossier>(StringComparer.CurrentCultureIgnoreCase);
        }
        /// <summary>Client supervisé : nom, nombre de postes, alerte.</summary>
        private sealed class ClientSup { public string Nom = ""; public int Nb; public bool Alerte; }

        /// <summary>Horizontal DPI scale of the window (1 at 96 dpi).</summary>
        private double DpiX { get { return VisualTreeHelper.GetDpi(Fen).DpiScaleX; } }

        /// <summary>Le texte garde la taille de Windows (non agrandi) : les boutons gardent leurs marges larges.</summary>
        private bool ResteSysteme { get { return Ui.Agrandi <= 1; } }

        /// <summary>Fenêtre de choix du rattachement d'un poste : machine supervisée ou client.</summary>
        private void ChoixRattachement(PosteDistant poste)
        {
            // The station ID comes from Bureau when set, otherwise it is looked up from the remote
            // number. An empty result opens no dialog.
            string idPoste = string.IsNullOrEmpty(poste.Bureau)
                ? _c.Operateur.IdentifiantPoste(poste.NumeroDistant) : poste.Bureau;
            if (idPoste.Length == 0) return;
            var styles = System.Windows.Application.Current.Resources;
            string numero = poste.NumeroDistant;
            // The size scales with DpiX: 460 × 470 at 96 dpi becomes 690 × 705 at 150 %.
            var dlg = new Window
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = Math.Round(460 * DpiX), Height = Math.Round(470 * DpiX), ResizeMode = ResizeMode.NoResize,
                WindowStyle = System.Windows.WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent,
                FontFamily = Ui.Police,
            };
            // If the icon can't be loaded the dialog opens without one.
            try { dlg.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/App.ico")); } catch { }
            // An owner is set only when the main window is visible, and CenterOwner uses it for
            // placement.
            if (Fen != null && Fen.IsVisible) dlg.Owner = Fen;
            var racine = new Border { CornerRadius = new System.Windows.CornerRadius(14), Background = Ui.Brosse("#F6F9FD"),
                BorderBrush = Ui.Brosse("#D8E1EC"), BorderThickness = new System.Windows.Thickness(1), Padding = new System.Windows.Thickness(26, 18, 26, 22) };
            var col = new StackPanel();
            racine.Child = col;
            // The negative margin cancels the padding, so the title bar spans the full width.
            // Pressing on it drags the borderless window.
            var barre = new Grid { Margin = new System.Windows.Thickness(-26, -18, -26, 10) };
            barre.MouseLeftButtonDown += delegate { dlg.DragMove(); };
            var titre = new TextBlock { Text = "Affecter ce poste", FontSize = Ui.P(16), FontWeight = System.Windows.FontWeights.Bold, Foreground = Ui.Brosse("#102A43"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(26, 0, 0, 0) };
            barre.Children.Add(titre);
            var croix = new Border { Width = Math.Round(30 * Ui.Agrandi), Height = Math.Round(26 * Ui.Agrandi), CornerRadius = new System.Windows.CornerRadius(6),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Cursor = System.Windows.Input.Cursors.Hand, Background = System.Windows.Media.Brushes.Transparent };
            croix.Child = new TextBlock { Text = "✕", FontSize = Ui.P(11), Foreground = Ui.Brosse("#64748B"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            croix.MouseLeftButtonUp += delegate { dlg.Close(); };
            barre.Children.Add(croix);
            col.Children.Add(barre);
            col.Children.Add(new TextBlock { Text = poste.ClientAffiche() + "  ·  " + Ui.Formate(idPoste), FontSize = Ui.P(12.5), Foreground = Ui.Brosse("#475569"), Margin = new System.Windows.Thickness(0, 0, 0, 2) });

            // Résultat du choix
            PosteEset[] selM = new PosteEset[] { null };          // machine ESET choisie
            ClientSupport[] selC = new ClientSupport[] { null };  // client choisi
            // The starting mode is machine unless the operator works by client.
            bool[] modeMachine = new bool[] { !_c.Operateur.RattachementParClient };
            Button ok = null;
            // Declared null first because majBoutons and the row handlers use them. Both are
            // assigned before majBoutons first runs.
            Action redessiner = null;

            // ── Mode ──────────────────────────────────────────────────────────
            var modes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 12, 0, 0) };
            var btnModeM = new Button { Content = "Machine supervisée", Style = (Style)styles["BtnPrimaire"], Padding = new System.Windows.Thickness(ResteSysteme ? 14 : 8, 8, ResteSysteme ? 14 : 8, 8) };
            var btnModeC = new Button { Content = "Client", Style = (Style)styles["BtnBase"], Padding = new System.Windows.Thickness(ResteSysteme ? 14 : 8, 8, ResteSysteme ? 14 : 8, 8) };
            Action majBoutons = delegate
            {
                btnModeM.Style = (Style)styles[modeMachine[0] ? "BtnPrimaire" : "BtnBase"];
                btnModeC.Style = (Style)styles[modeMachine[0] ? "BtnBase" : "BtnPrimaire"];
                ok.Content = modeMachine[0] ? "Rattacher" : "Affecter au client";
                // OK is enabled only when the current mode has a selection.
                ok.IsEnabled = modeMachine[0] ? (selM[0] != null) : (selC[0] != null);
            };
            btnModeM.Click += delegate { modeMachine[0] = true; majBoutons(); redessiner(); };
            btnModeC.Click += delegate { modeMachine[0] = false; majBoutons(); redessiner(); };
            modes.Children.Add(btnModeM);
            modes.Children.Add(new Border { Width = 10 });
            modes.Children.Add(btnModeC);
            col.Children.Add(modes);
            col.Children.Add(new TextBlock
            {
                Text = modeMachine[0]
                    ? "Sélectionnez la machine (ESET ou/et PRTG) : le poste est rangé dans son client."
                    : "Order — ESET / PRTG : un client par equipementier, indépendant du compte. Sélectionnez l'équipementier du poste, puis le client de cet équipementier.",
                FontSize = Ui.P(12), Foreground = Ui.Brosse("#6B7A8C"), Margin = new System.Windows.Thickness(0, 6, 0, 0), TextWrapping = System.Windows.TextWrapping.Wrap,
            });

            var recherche = new TextBox { FontSize = Ui.P(13), Padding = new System.Windows.Thickness(9, 7, 9, 7), MinHeight = Math.Round(30 * Ui.Agrandi), VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 10, 0, 0) };
            col.Children.Add(recherche);

            var etat = new TextBlock { Margin = new System.Windows.Thickness(0, 10, 0, 4), Foreground = Ui.Brosse("#6B7A8C"), FontSize = Ui.P(12) };
            var liste = new StackPanel();
            var sv = new ScrollViewer { MaxHeight = Math.Round(280 * Ui.Agrandi), Padding = new System.Windows.Thickness(0, 2, 10, 2), Background = System.Windows.Media.Brushes.Transparent, Content = liste };
            Defiler.Gerer(sv);
            col.Children.Add(sv);
            col.Children.Add(etat);
            var pied = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 8, 0, 0) };
            var msg = new TextBlock { Foreground = Ui.Brosse("#D6485A"), FontSize = Ui.P(12), MaxWidth = Math.Round(320 * DpiX), TextWrapping = System.Windows.TextWrapping.Wrap,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 12, 0) };
            pied.Children.Add(msg);
            var annuler = new Button { Content = "Ignorer pour l'instant", Style = (Style)styles["BtnBase"], Margin = new System.Windows.Thickness(6, 0, 0, 0) };
            annuler.Click += delegate { dlg.Close(); };
            pied.Children.Add(annuler);
            ok = new Button { Style = (Style)styles["BtnPrimaire"], Margin = new System.Windows.Thickness(6, 0, 0, 0) };
            pied.Children.Add(ok);
            col.Children.Add(pied);
            dlg.Content = racine;

            // Listes chargées une fois : le filtrage ne relance aucune requête.
            string machineLocale = "";
            // The lists are filled only when the operator works by client. Otherwise both stay
            // empty until AttributionPoste loads them.
            var machines = new List<PosteEset>(); var clients = new List<ClientSupport>();
            if (_c.Operateur.RattachementParClient)
            {
                foreach (string m in _c.Operateur.MachinesDisponibles())
                {
                    // For an entry starting with "[", the text after "]" becomes machineLocale,
                    // and the last non-empty one wins. Any other entry is added as a machine by
                    // name.
                    if (m.StartsWith("["))
                    {
                        string machine = m.Substring(m.IndexOf(']') + 1);
                        if (machine.Length > 0) machineLocale = machine;
                    }
                    else machines.Add(new PosteEset { Nom = m });
                    // An entry of 34 or more characters with "]" past index 0 and text after it is
                    // also added as a station machine. Its LocalUuid is the text from index 1 up
                    // to the "]".
                    if (m.Length >= 34)
                    {
                        int i = m.IndexOf(']');
                        if (i > 0 && i + 1 < m.Length)
                        {
                            string bureauId = _c.Operateur.IdentifiantPoste(m.Substring(i + 1));
                            machines.Add(new PosteEset { Nom = m.Substring(i + 1), Bureau = bureauId, Os = "Bridge", LocalUuid = m.Substring(1, i - 1) });
                        }
                    }
                }
                // Clients are copied into a local list so filtering never calls Operateur again.
                foreach (ClientSupport c in _c.Operateur.ClientsSupport()) clients.Add(c);
            }

            // Ligne cliquable : libellé + détail discret.
            Func<string, string, bool, Border> ligneChoix = delegate (string titreL, string sousL, bool actif)
            {
                // Active rows use the dark fill and light text, and the border thickens from 1 to
                // 1.5.
                var ligne = new Border { CornerRadius = new System.Windows.CornerRadius(7), Padding = new System.Windows.Thickness(12, 8, 12, 8), Margin = new System.Windows.Thickness(0, 3, 0, 0),
                    Cursor = System.Windows.Input.Cursors.Hand, Background = Ui.Brosse(actif ? "#15283D" : "#FFFFFF"), BorderThickness = new System.Windows.Thickness(actif ? 1.5 : 1),
                    BorderBrush = Ui.Brosse(actif ? "#15283D" : "#D8E1EC") };
                var pile = new StackPanel();
                ligne.Child = pile;
                pile.Children.Add(new TextBlock { Text = titreL, FontSize = Ui.P(12.5), FontWeight = System.Windows.FontWeights.Medium, Foreground = Ui.Brosse(actif ? "#FFFFFF" : "#1F3448") });
                pile.Children.Add(new TextBlock { Text = sousL, FontSize = Ui.P(11), Margin = new System.Windows.Thickness(0, 1, 0, 0), Foreground = Ui.Brosse(actif ? "#BFD3E6" : "#70829A") });
                return ligne;
            };
            redessiner = delegate
            {
                // Each redraw rebuilds the list. The filter is trimmed and lower-cased, and an
                // empty filter matches everything.
                liste.Children.Clear();
                string filtre = recherche.Text.Trim().ToLowerInvariant();
                int n = 0;
                if (modeMachine[0])
                {
                    foreach (var m in machines)
                    {
                        // Machines match on name, client and OS joined together. Clients match on
                        // name only.
                        if (filtre.Length > 0 && !(m.Nom + " " + m.Client + " " + m.Os).ToLowerInvariant().Contains(filtre)) continue;
                        n++;
                        var pm = m;
                        var detail = new System.Collections.Generic.List<string>();
                        if (pm.Client.Length > 0) detail.Add(pm.Client);
                        if (pm.Os.Length > 0) detail.Add(pm.Os);
                        // A linked machine says whether its link points to this station's number
                        // or to another one.
                        if (pm.Lie) detail.Add(pm.BridgeNumero == numero ? "déjà rattaché à ce poste" : "déjà lié à " + Ui.Formate(pm.BridgeNumero));
                        // A machine with no name is shown by its Uuid.
                        var ligne = ligneChoix(pm.Nom.Length > 0 ? pm.Nom : pm.Uuid, string.Join("  ·  ", detail.ToArray()), selM[0] == pm);
                        // A click stores the choice and redraws the whole list, so the highlight
                        // moves to the clicked row.
                        ligne.MouseLeftButtonUp += delegate { selM[0] = pm; majBoutons(); redessiner(); };
                        liste.Children.Add(ligne);
                    }
                    // Counts are singular for one machine ("1 machine") and plural above ("3
                    // machines"). An empty result tells "none found" apart from "none match".
                    etat.Text = n == 0 ? (machines.Count == 0 ? "Aucune machine supervisée trouvée." : "Aucune machine ne correspond.")
                        : (n + " machine" + (n > 1 ? "s" : ""));
                }
                else
                {
                    foreach (var c in clients)
                    {
                        if (filtre.Length == 0 || c.Nom.ToLowerInvariant().Contains(filtre))
                        {
                            n++;
                            var pc = c;
                            // Same singular/plural split: "1 poste supervisé", "4 postes
                            // supervisés".
                            var ligne = ligneChoix(pc.Nom, pc.NbPostes + (pc.NbPostes > 1 ? " postes supervisés" : " poste supervisé"), selC[0] == pc);
                            ligne.MouseLeftButtonUp += delegate { selC[0] = pc; majBoutons(); redessiner(); };
                            liste.Children.Add(ligne);
                        }
                    }
                    etat.Text = n == 0 ? (clients.Count == 0 ? "Aucun client." : "Aucun client ne correspond.")
                        : "Le poste sera rangé dans le dossier du client choisi.";
                }
            };
            recherche.TextChanged += delegate { redessiner(); };
            // The first draw runs after all handlers are attached, so the OK label and the list
            // start in step with the mode.
            majBoutons();
            redessiner();
            // Le choix et les listes de l'API passent par le dialogue « attribuer ce poste ».
            var attribution = new AttributionPoste { fenetre = this, dlg = dlg, idPoste = idPoste, numero = numero, machineLocale = machineLocale,
                modeMachine = modeMachine, selM = selM, selC = selC, machines = machines, clients = clients,
                ok = ok, msg = msg, majBoutons = majBoutons, redessiner = redessiner };
            ok.Click += attribution.Attribuer;
            // The API load starts on the thread pool before ShowDialog, which blocks here until
            // the dialog closes.
            System.Threading.ThreadPool.QueueUserWorkItem(attribution.ChargerDepuisApi);
            dlg.ShowDialog();
        }

    }
}
