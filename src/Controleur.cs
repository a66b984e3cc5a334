using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TordaRa {
  // Controleur de la fenetre du client lourd (SUPP-JALRODEX-FONCT-00048) : il relaie les
  // reglages vers le Relais et pilote installation, mise en service et prise en main.
  internal sealed class Controleur {
    public readonly Relais Relais;
    public readonly Config Cfg;
    public readonly bool Hote;

    // Demande a l'agent de se mettre a jour maintenant (fournie par la fenetre).
    public Action MajMaintenant;

    public event Action Quitter;   // l'application se ferme (desinstallation)

    public volatile string MajEtat = "";
    public volatile string MajDisponible = "";

    /// <summary>
    /// The session resume runs on the thread pool so construction does not wait on it. Its
    /// exceptions are logged here because an unhandled exception on a pool thread ends the process.
    /// </summary>
    public Controleur(Relais relais, Config cfg, bool hote) {
      Relais = relais; Cfg = cfg; Hote = hote;
      // Read once: EstCible keeps this value for the life of the object, even after a successful
      // install.
      _estCible = Installation.EstCible();
      // Serveur is read through a lambda, so the session always sees the current setting, with its
      // fallback, rather than a value taken now.
      Operateur = new SessionOperateur(() => Serveur);
      // Reprise de la session operateur en arriere-plan.
      ThreadPool.QueueUserWorkItem(_ => { try { Operateur.Reprendre(); }
                                          catch (Exception ex) { Journal.Ecrire("reprise session opérateur : " + ex.Message); } });
    }

    // Compte du poste sur une console Bridge (SUPP-JALRODEX-FONCT-00057) : connexion,
    // reprise de session et telechargement de l'enrolement.
    public readonly SessionOperateur Operateur;

    // ---- valeurs affichees ----
    public string Serveur {
      // A null or empty configured server falls back to the built-in default.
      get { return string.IsNullOrEmpty(Cfg.Serveur) ? "https://bridge01.example/postes" : Cfg.Serveur; }
    }
    public string UrlConsole {
      // All trailing slashes are removed and exactly one is added: "x//" gives "x/".
      get { return Serveur.TrimEnd('/') + "/"; }
    }
    public string Version { get { return Build.Version; } }
    public string Nom { get { return string.IsNullOrEmpty(Cfg.Nom) ? Environment.MachineName : Cfg.Nom; } }
    public bool EstCible { get { return _estCible; } }
    /// <summary>
    /// Unlike EstCible, these two are queried from Installation on every read.
    /// </summary>
    public bool DemarrageActif { get { return Installation.DemarrageActif(); } }
    public bool RaccourcisPresents { get { return Installation.RaccourcisPresents(); } }

    /// <summary>
    /// An empty string means success; otherwise it is the exception message, ready to show. Callers
    /// test Length == 0.
    /// </summary>
    static string Essayer(Action a) {
      try { a(); return ""; }
      catch (Exception ex) { return ex.Message; }
    }

    // SUPP-JALRODEX-FONCT-00048 : les renvois de la fenetre passent par ces methodes.

    // Demarrage avec Windows (Installation.DefinirDemarrage).
    public string Demarrage(bool actif) { return Essayer(() => Installation.DefinirDemarrage(actif)); }

    public string MajAuto(bool actif) {
      return Essayer(() => {
        Cfg.MajAuto = actif;
        Cfg.Enregistrer();
        Journal.Ecrire("mises à jour automatiques : " + (actif ? "activées" : "désactivées"));
      });
    }

    public string Controle(bool autorise) { return Essayer(() => Relais.ChangerControle(autorise)); }

    /// <summary>
    /// These five return nothing and catch nothing: an exception from Relais reaches the caller.
    /// </summary>
    public void Consentement(string valeur) { Relais.ChangerConsentement(valeur); }
    public void Redemarrage(bool autorise) { Relais.ChangerRedemarrage(autorise); }
    public void OutilsAdmin(bool autorise) { Relais.ChangerOutilsAdmin(autorise); }
    public void Rdp(bool autorise) { Relais.ChangerRdp(autorise); }
    public void Enregistrement(bool autorise) { Relais.ChangerEnregistrement(autorise); }

    /// <summary>Fixe ou retire le mot de passe fixe (SUPP-JALRODEX-FONCT-00056) : chaine vide
    /// = retrait.</summary>
    public string MdpFixe(string mdp) {
      if (mdp.Length == 0) { Relais.SupprimerMdpFixe(); return ""; }
      return Relais.DefinirMdpFixe(mdp);
    }

    public void DemanderMiseAJour() {
      if (MajMaintenant != null) MajMaintenant();
    }

    // SUPP-JALRODEX-FONCT-00050 : vrai quand le service est installe.
    public bool EcranVerrouille { get { return ServiceHote.Installe(); } }

    /// <summary>Active ou retire l'ecran verrouille (SUPP-JALRODEX-FONCT-00050) en relancant
    /// ce programme avec elevation pour installer ou desinstaller le service.</summary>
    public string EcranVerrouilleActiver(bool actif) {
      try {
        // This happens only when enabling on an enrolled post. A failed deposit is logged and the
        // service is installed anyway.
        if (actif && Cfg.Enrole) {
          // SUPP-JALRODEX-FONCT-00051 §07.2 : le secret machine est depose avant
          // l'installation du service.
          try { SecretMachine.Deposer(Cfg.Serveur, Cfg.Id, Cfg.Secret, Cfg.Nom, Cfg.Consentement); }
          catch (Exception ex) { Journal.Ecrire("dépôt secret machine : " + ex.Message); }
        }
        string exe = Process.GetCurrentProcess().MainModule.FileName;
        // With UseShellExecute, the "runas" verb asks for UAC elevation. A refusal raises
        // Win32Exception, which is caught below.
        var psi = new ProcessStartInfo(exe, actif ? "--installer-service" : "--desinstaller-service") {
          UseShellExecute = true, Verb = "runas" };
        using (var p = Process.Start(psi)) {
          // Waits at most 60 s. If the child is still running, reading ExitCode throws and the
          // generic handler returns its message. Only installation checks the code.
          p.WaitForExit(60000);
          if (actif && p.ExitCode != 0) return "L'installation du service n'a pas abouti (code " + p.ExitCode + ").";
        }
        Journal.Ecrire("écran verrouillé : " + (actif ? "activé" : "désactivé") + " (service " + (actif ? "installé" : "désinstallé") + ")");
        return "";
      } catch (System.ComponentModel.Win32Exception) {
        return "Droits administrateur nécessaires : l'élévation a été refusée ou annulée.";
      } catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Reparation du service (SUPP-JALRODEX-FONCT-00051) : le reinstalle, par
    /// exemple quand il manque alors que le reglage est actif.</summary>
    public string ReparerService() { return EcranVerrouilleActiver(true); }

    // SUPP-JALRODEX-FONCT-00048 : bouton "Raccourcis du menu Démarrer" (§08.4.3).
    public string Raccourcis(bool actif) {
      return Essayer(() => {
        // The copy is installed first so the shortcuts have a target. Turning them off leaves the
        // copy in place.
        if (actif) {
          // Les raccourcis pointent vers la copie installee.
          Installation.InstallerCopie();
        }
        Installation.DefinirRaccourcis(actif, true);
      });
    }

    public string InstallerApp() {
      // This is refused when running from the installed copy itself. On success the application
      // closes after a short delay.
      if (EstCible) return "Cette copie est déjà installée.";
      string erreur = Setup.Executer(true, true);
      if (erreur.Length == 0) QuitterBientot();
      return erreur;
    }

    public string Desinstaller() {
      string erreur = Essayer(() => Setup.DesinstallerTout());
      if (erreur.Length == 0) QuitterBientot();
      return erreur;
    }

    // Mettre en service par bouton + saisie (SUPP-JALRODEX-FONCT-00034 §08.4.1) : meme
    // processus que `install` et `enrol`.
    public string MettreEnService(string serveur, string jeton, string nom, bool demarrage) {
      // Only ErreurInstallation becomes a message; any other exception reaches the caller.
      if (Cfg.Enrole) return "Ce poste est déjà en service.";
      try { Installation.Enroler(serveur, jeton, nom, demarrage, false); }
      catch (ErreurInstallation ex) { return ex.Message; }
      QuitterBientot();
      return "";
    }

    /// <summary>Mise en service avec le compte du poste sur la console
    /// (SUPP-JALRODEX-FONCT-00057 §08.4.4) : on demande un jeton, puis on rejoint
    /// exactement le chemin de la saisie manuelle.</summary>
    public string MettreEnServiceAvecCompte(bool demarrage) {
      if (!Operateur.Connecte) return "Connectez-vous à votre compte Bridge pour mettre ce poste en service en un clic.";
      InfoEnrolement info = Operateur.Enrolement();
      if (!info.Ok) return "Impossible de récupérer le jeton d'enrôlement depuis votre compte Bridge.";
      return MettreEnService(Serveur, info.Jeton, Nom, demarrage);
    }

    public string RetirerDuService() {
      string erreur = Essayer(() => Installation.Retirer());
      if (erreur.Length == 0) QuitterBientot();
      return erreur;
    }

    public void OuvrirJournal() {
      try { Process.Start("notepad.exe", Path.Combine(Journal.Dossier, "agent.log")); }
      catch {}
    }

    // SUPP-JALRODEX-FONCT-00061 : la console, au clic depuis le client.
    public void OuvrirConsole() { ConsoleOperateur.Ouvrir(Serveur); }

    // ---- prise en main / partage (SUPP-JALRODEX-FONCT-00048 §08.4.3) ----
    // On ne peut pas prendre la main du poste ou l'on se trouve. Constante partagee
    // avec la fenetre.
    public const string MessageSoiMeme = "C'est ce poste-ci : vous ne pouvez pas en prendre la main.";

    // ID affiche : le numero du relais pour l'hote, sinon son code.
    public string MonNumero() {
      // A null from the relay becomes "", so callers can test Length.
      string n = Hote ? Relais.Numero : Relais.Code;
      return n ?? "";
    }

    public bool EstMoi(string numero) {
      string moi = MonNumero();
      // Only a full 9-character own ID counts, so nothing matches while the relay has no ID yet.
      return moi.Length == 9 && numero == moi;
    }

    // Saisie manuelle d'un ID + secret.
    public string Connecter(string id, string mdp) {
      // The ID must be exactly 9 characters from '0' to '9'. The range test rejects other Unicode
      // digits that char.IsDigit would accept.
      bool ok = id.Length == 9;
      foreach (char c in id) { if (c < '0' || c > '9') ok = false; }
      if (!ok) return "L'identifiant comporte 9 chiffres.";
      if (EstMoi(id)) return MessageSoiMeme;
      // Accepts 1 to 64 characters; a longer password gets the same message as an empty one.
      if (mdp.Length == 0 || mdp.Length > 64)
        return "Saisissez le mot de passe du poste.";
      // A missing window and a false return give the same message.
      if (Fenetres == null || !Fenetres.OuvrirVisionneuse(id, mdp))
        return "La fenêtre de prise en main n'est pas disponible.";
      Journal.Ecrire("prise en main d'un poste ouverte");
      return "";
    }

    /// <summary>Mise en relation d'un poste du compte, avec le ticket qui a servi au
    /// choix (SUPP-JALRODEX-FONCT-00059 §07.2). Aucun login : le ticket a deja autorise.</summary>
    public string ConnecterPoste(PosteOp p, string refTicket) {
      if (p == null) return "Poste inconnu.";
      if (!p.EstWindows) return "Les caisses Android ne sont pas prises en charge dans le client : utilisez la console web.";
      if (EstMoi(p.Numero)) return MessageSoiMeme;
      // Le mot de passe n'est pas passe : le ticket suffit.
      ResultatPrise r = Operateur.ConnexionRapide(p.Numero, refTicket);
      // All three conditions are needed. Any other reply falls through to the type-specific
      // messages below.
      if (r.Statut == 200 && r.Type == "poste" && r.Ticket.Length > 0) {
        // The account's name wins; the name from the reply is used only when it is empty.
        string nom = p.Nom.Length > 0 ? p.Nom : r.Nom;
        if (Fenetres == null || !Fenetres.OuvrirVisionneuseParTicket(p.Numero, nom, r.Ticket, p.Id, p.Favori))
          return "La fenêtre de prise en main n'est pas disponible.";
        Journal.Ecrire("prise en main d'un poste du compte ouverte");
        return "";
      }
      if (r.Type == "code") return "Ce poste est en mode invité : connectez-vous avec son ID et le mot de passe affiché.";
      if (r.Type == "android") return "Les caisses Android ne sont pas prises en charge dans le client : utilisez la console web.";
      return r.Erreur.Length > 0 ? r.Erreur : "Connexion impossible.";
    }

    public FenetreApp Fenetres;

    public void QuitterBientot() {
      Action a = Quitter;
      if (a == null) return;
      // The delegate is copied so a later unsubscribe cannot leave it null mid-call. The 1.5 s
      // delay lets the caller return its result first. The background thread does not keep the
      // process alive, and its exceptions are swallowed.
      new Thread(() => { Thread.Sleep(1500); try { a(); } catch {} }) { IsBackground = true }.Start();
    }

    readonly bool _estCible;
  }
}
