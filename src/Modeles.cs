/*
 * Defines the plain data holders for remote posts and their disks, RDP connections, ESET-managed
 * machines, support clients, tickets and licence data, and several of them derive alert or display
 * state from their raw fields through read-only properties. LicenceInfo.Depuis turns a parsed JSON
 * dictionary into limits and usage, with -1 meaning unlimited or absent. Setup.Lancer either calls
 * Executer directly in silent mode or shows FenetreInstallation, whose install button calls the
 * same Executer and reads its empty-or-error string. Uninstalling first removes shortcuts and
 * registration, then hands file deletion to a delayed hidden cmd process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using Forms = System.Windows.Forms;

namespace TordaRa
{
    /// <summary>Disque du poste, avec ses compteurs (espace).</summary>
    internal sealed class DisqueOp
    {
        public string Lettre = "";
        public double TotalGo;
        public double LibreGo;
        public double PourcentLibre
        {
            // Free space divided by total, times 100; a total of zero or less returns 100, so an
            // unreported disk reads as empty instead of dividing by zero. Example: 20 Go free out
            // of 250 gives 8.0.
            get { return TotalGo > 0 ? (LibreGo / TotalGo) * 100.0 : 100.0; }
        }
    }

    /// <summary>Une tuile poste.</summary>
    internal sealed class PosteOp
    {
        public string Id = "";
        public string Nom = "";
        public string Numero = "";
        public string Type = "";
        public string Client = "";
        public string Os = "";
        public string Version = "";
        public string Derniere = "";
        public string VuLe = "";            // « vu il y a 3 min »
        public bool EnLigne;
        public bool Favori;
        public bool MajDisponible;        // la dernière version publiée dépasse celle du poste
        public string Utilisateur = "";    // « Prénom Nom » quand l'agent fournit son identité
        public string Machine = "";        // nom Windows de la machine cliente
        public int Spectateurs;            // techniciens qui regardent/pilotent ce poste (0 = libre)
        public bool Supervise;             // poste couvert par le monitoring
        public int EspaceSupervise;
        public string Hostname = "";       // nom de l'hôte supervisé
        public double Cpu = -1;            // % de CPU du dernier échantillon ; -1 quand le poste n'est pas supervisé
        public List<DisqueOp> Disques = new List<DisqueOp>();
        public long RamTotalMo;            // mémoire du poste ; 0 quand absente
        public long RamLibreMo;
        public string Notes = "";
        /// <summary>
        /// One watching technician is enough to mark the post as busy.
        /// </summary>
        public bool Occupe { get { return Spectateurs > 0; } }
        /// <summary>
        /// Any Type other than exactly "android" counts as Windows, including an empty Type.
        /// </summary>
        public bool EstWindows { get { return Type != "android"; } }
        /// <summary>
        /// Health data counts as present when any one source has a value: Cpu at 0 or above, at
        /// least one disk, or a nonzero RAM total.
        /// </summary>
        public bool ASante { get { return Cpu >= 0 || Disques.Count > 0 || RamTotalMo > 0; } }
        /// <summary>
        /// Returns the disk with the lowest free percentage, or null when no disk reports a total.
        /// The comparison is strict, so on a tie the first disk in list order is kept.
        /// </summary>
        public DisqueOp DisquePlusRempli
        {
            get
            {
                DisqueOp pire = null;
                foreach (DisqueOp d in Disques)
                {
                    if (d.TotalGo <= 0) continue;                     // disque inconnu (espace non remonté)
                    if (pire == null || d.PourcentLibre < pire.PourcentLibre) pire = d;
                }
                return pire;
            }
        }
        /// <summary>
        /// Any one of three tests is enough: CPU at 90 % or more, free RAM under 8 % of total, or
        /// the fullest disk under 10 % free or under 5 Go free. Example: 600 Mo free of 8192 is
        /// about 7.3 %, so the post is flagged. Only the disk returned by DisquePlusRempli is
        /// checked against both disk limits.
        /// </summary>
        public bool SurConsommation
        {
            get
            {
                if (Cpu >= 90) return true;
                if (RamTotalMo > 0 && (double)RamLibreMo / RamTotalMo < 0.08) return true;
                DisqueOp d = DisquePlusRempli;
                return d != null && (d.PourcentLibre < 10 || d.LibreGo < 5);
            }
        }
        /// <summary>
        /// Repeats the SurConsommation tests one by one, so both properties must change together.
        /// When nothing applies the result is an empty string.
        /// </summary>
        public string RaisonAlerte
        {
            get
            {
                List<string> raisons = new List<string>();
                // The CPU value is truncated, so 93.7 is shown as 93.
                if (Cpu >= 90) raisons.Add("Processeur saturé (" + (int)Cpu + " %)");
                if (RamTotalMo > 0 && (double)RamLibreMo / RamTotalMo < 0.08) raisons.Add("Mémoire presque pleine");
                DisqueOp d = DisquePlusRempli;
                if (d != null && (d.PourcentLibre < 10 || d.LibreGo < 5))
                    raisons.Add("Disque " + d.Lettre + ": presque plein (" + d.LibreGo.ToString("0.#") + " Go libres)");
                return string.Join(" · ", raisons.ToArray());
            }
        }
    }

    /// <summary>Résultat d'une prise de poste.</summary>
    internal sealed class ResultatPrise
    {
        public int Statut;
        public string Type = "";
        public string Id = "";
        public string Nom = "";
        public string Ticket = "";
        public string Erreur = "";
    }

    /// <summary>Une connexion bureau à distance.</summary>
    internal sealed class ConnexionRdp
    {
        public int Id;
        public string Label = "";
        public string Hote = "";      // direct : l'adresse où joindre le poste
        public string Bridge = "";    // le numéro BRIDGE du poste cible, si connu
        public string Utilisateur = "";
        public string Domaine = "";
        /// <summary>
        /// The default is the standard RDP port.
        /// </summary>
        public int Port = 3389;
        public bool ADirect { get { return !string.IsNullOrEmpty(Hote); } }
        public bool ABridge { get { return !string.IsNullOrEmpty(Bridge); } }
        /// <summary>
        /// Prefers Label, then Hote when it is set, and otherwise Bridge, which may itself be
        /// empty.
        /// </summary>
        public string Titre
        {
            get
            {
                if (!string.IsNullOrEmpty(Label)) return Label;
                return ADirect ? Hote : Bridge;
            }
        }
    }

    /// <summary>Poste sous ESET PROTECT.</summary>
    internal sealed class PosteEset
    {
        public int IdGs, IdClient, NbProblemes, DisqueGo;
        public string Tenant = "", Client = "", Nom = "", NomPerso = "", Os = "", OsVersion = "", AgentVersion = "";
        public string Produit = "", ProduitVersion = "", EtatProtect = "", DerniereVue = "", IpLocale = "", IpPublique = "";
        public string Cpu = "", TypeAppareil = "", AffecteA = "", Uuid = "", BridgeNumero = "";
        public string Bureau = "", LocalUuid = "";
        /// <summary>
        /// The custom name, when not empty, takes precedence over the reported name.
        /// </summary>
        public string Libelle { get { return NomPerso.Length > 0 ? NomPerso : Nom; } }
        /// <summary>
        /// The post counts as linked when BridgeNumero has exactly nine characters; the characters
        /// themselves are not checked.
        /// </summary>
        public bool Lie { get { return BridgeNumero.Length == 9; } }
        public bool Alerte { get { return EtatProtect == "attention_required"; } }
        public bool ASurveiller { get { return EtatProtect == "attention_recommended"; } }
        /// <summary>
        /// Maps the same three state values tested by Alerte and ASurveiller. Any other value is
        /// shown as it is, and an empty one as a dash.
        /// </summary>
        public string EtatLibelle
        {
            get
            {
                switch (EtatProtect)
                {
                    case "ok": return "Protégé";
                    case "attention_recommended": return "À surveiller";
                    case "attention_required": return "Action requise";
                    default: return EtatProtect.Length > 0 ? EtatProtect : "—";
                }
            }
        }
        /// <summary>
        /// True only when DerniereVue parses as a date more than seven days before the local time
        /// now. An empty or unparsable value gives false. Parsing follows the current culture.
        /// </summary>
        public bool Muet
        {
            get
            {
                DateTime d;
                return DateTime.TryParse(DerniereVue, out d) && (DateTime.Now - d).TotalDays > 7;
            }
        }
    }

    /// <summary>Un client avec ses postes sous ESET — la vue d'ensemble de l'onglet.</summary>
    internal sealed class ClientSupport
    {
        public string Tenant = "", Nom = "", DerniereVue = "", Groupe = "";
        public int IdGs, IdClient, NbPostes, NbAlertes, NbSurveiller;
        /// <summary>
        /// Only required actions count here; NbSurveiller has no effect on this flag.
        /// </summary>
        public bool Alerte { get { return NbAlertes > 0; } }
    }

    /// <summary>Tâche support (ticket).</summary>
    internal sealed class TacheSupport
    {
        public string Tenant = "", Titre = "", ClientNom = "", Categorie = "", EtatCle = "", EtatLibelle = "";
        /// <summary>
        /// Urgente and Haute compare against exact lower-case values, so "normale" or any other
        /// value makes both false.
        /// </summary>
        public string Urgence = "normale", Date = "";
        public int Id, IdGs, ClientId, Priorite;
        public bool Urgente { get { return Urgence == "urgente"; } }
        public bool Haute { get { return Urgence == "haute"; } }
        public bool AMoi, MsgNouveau;
    }

    /// <summary>Sous-ensemble utile de la réponse licence.</summary>
    internal sealed class LicenceInfo
    {
        public bool Presente;
        public string Formule = "";
        public string Etat = "";
        /// <summary>
        /// The three limits share the -1 convention, and JoursRestants also stays -1 when the key
        /// is absent.
        /// </summary>
        public int LimPostes = -1;       // -1 = illimité
        public int LimTech = -1;
        public int LimSimultanees = -1;
        public int UsagePostes;
        public int UsageTech;
        public int JoursRestants = -1;
        public bool Suspendue;

        private static int LimOuIllimite(Dictionary<string, object> d, string cle)
        {
            object v;
            if (d == null || !d.TryGetValue(cle, out v) || v == null) return -1;
            try { return (int)Convert.ToDouble(v); } catch { return -1; }
        }

        /// <summary>
        /// A null dictionary gives null. Any other input gives an instance with Presente set, even
        /// if every key is missing.
        /// </summary>
        public static LicenceInfo Depuis(Dictionary<string, object> d)
        {
            if (d == null) return null;
            LicenceInfo li = new LicenceInfo();
            li.Presente = true;
            li.Formule = Json.Chaine(d, "formule");
            li.Etat = Json.Chaine(d, "etatEffectif");
            li.Suspendue = Json.Booleen(d, "suspendue");
            // etatEffectif takes precedence; etat is read only when that one is empty.
            if (li.Etat.Length == 0) li.Etat = Json.Chaine(d, "etat");
            li.JoursRestants = LimOuIllimite(d, "joursRestants");
            object osLim, osUsage;
            // When "limites" is missing or is not a dictionary, lim is null and every limit below
            // becomes -1 (unlimited).
            Dictionary<string, object> lim = d.TryGetValue("limites", out osLim) ? osLim as Dictionary<string, object> : null;
            li.LimPostes = LimOuIllimite(lim, "appareils");
            li.LimTech = LimOuIllimite(lim, "techniciens");
            li.LimSimultanees = LimOuIllimite(lim, "connexionsSimultanees");
            Dictionary<string, object> usage = d.TryGetValue("usage", out osUsage) ? osUsage as Dictionary<string, object> : null;
            // Without a "usage" dictionary both counters stay at 0.
            if (usage != null)
            {
                li.UsagePostes = (int)Json.Nombre(usage, "appareils");
                li.UsageTech = (int)Json.Nombre(usage, "techniciens");
            }
            return li;
        }

        public bool PostesIllimite { get { return LimPostes < 0; } }
        public bool PostesAtteint { get { return !PostesIllimite && UsagePostes >= LimPostes; } }
        /// <summary>
        /// "Close" means usage has reached 80 % of the limit, rounded up, but not the limit itself.
        /// Example: with a limit of 10 the threshold is 8, so 8 or 9 are close and 10 counts as
        /// reached. A limit of 0 is reached at once.
        /// </summary>
        public bool PostesProche { get { return !PostesIllimite && !PostesAtteint && UsagePostes >= (int)Math.Ceiling(LimPostes * 0.8); } }
        /// <summary>
        /// Capitalises only the first letter of Formule; an empty Formule gives "Bridge".
        /// </summary>
        public string Pack { get { return Formule.Length > 0 ? char.ToUpper(Formule[0]) + Formule.Substring(1) : "Bridge"; } }
    }

    /// <summary>Installation silencieuse + désinstallation depuis « Applications installées ».</summary>
    internal static class Setup
    {
        /// <summary>Le binaire porte « setup » ou « install » dans son nom → lancer l'installation (fenêtre).</summary>
        public static bool NomInstallateur()
        {
            // When EstCible is true, false is returned whatever the file name.
            if (Installation.EstCible()) return false;                    // déjà installé : ce qu'on voit est l'app
            string nom = Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName);
            // Both searches ignore case, so a name such as "MonSetup" matches.
            return nom.IndexOf("setup", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   nom.IndexOf("install", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the process exit code: 0 on success, 1 on failure.
        /// </summary>
        public static int Lancer(Options o)
        {
            if (o.Silencieux)
            {
                // The options are negations: a desktop shortcut is made and the program is
                // launched unless SansBureau or SansLancer is set.
                string err = Executer(!o.SansBureau, !o.SansLancer);
                Journal.Ecrire(err.Length == 0 ? "installation terminée (silencieuse)" : "installation échouée : " + err);
                return err.Length == 0 ? 0 : 1;
            }
            Forms.Application.EnableVisualStyles();
            using (FenetreInstallation fenetre = new FenetreInstallation(o))
            {
                Forms.Application.Run(fenetre);                     // s'arrête à la fermeture de la fenêtre
                // Reussi is read only after Run returns, once the window has closed.
                return fenetre.Reussi ? 0 : 1;
            }
        }

        /// <summary>Copie du programme + raccourcis + inscription. Retourne "" ou le message d'erreur.</summary>
        public static string Executer(bool bureau, bool lancer)
        {
            try
            {
                // This is read before ArreterAutres runs below, so it reflects what was running
                // before the installation began.
                bool relancer = Installation.HoteEnCours();    // réinstallation : on relancera ce qui tournait
                string source = Process.GetCurrentProcess().MainModule.FileName;
                Directory.CreateDirectory(Journal.Dossier);
                // The copy step is skipped when EstCible is true, so the running file is never
                // copied onto itself.
                if (!Installation.EstCible())
                {
                    Marque.MemoriserPourInstallation();
                    Installation.ArreterAutres();                  // sinon Windows refuse d'écraser le programme
                    int essais = 0;
                    // Only IOException is retried, with 300 ms between attempts. The test essais++
                    // > 20 first passes on the 22nd failure, so the copy is tried at most 22
                    // times, with about 6.3 s of waiting. The exception is then rethrown to the
                    // outer catch, which returns its message.
                    for (;;)
                    {
                        try { File.Copy(source, Installation.Cible, true); break; }
                        catch (IOException) { if (essais++ > 20) throw; Thread.Sleep(300); }
                    }
                    Journal.Ecrire("installé : " + Installation.Cible);
                }
                // Registration and shortcuts are redone even when the copy was skipped.
                Inscription.Inscrire();
                Installation.DefinirRaccourcis(true, bureau);
                // Relaunching with "--background" takes precedence over the lancer option; only
                // one process is ever started.
                if (relancer)
                    Process.Start(new ProcessStartInfo(Installation.Cible, "--background") { UseShellExecute = false });
                else if (lancer)
                    Process.Start(new ProcessStartInfo(Installation.Cible, "") { UseShellExecute = false });
                // The empty string is the success signal that Lancer and FenetreInstallation test
                // with Length.
                return "";
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>En ligne de commande : avec boîte de confirmation sauf en silencieux.</summary>
        public static int DesinstallerTout(Options o)
        {
            // Outside silent mode, any answer other than Yes returns 0 without touching anything,
            // so cancelling also gives a success exit code.
            if (!o.Silencieux &&
                Forms.MessageBox.Show(
                    "Désinstaller " + Marque.Nom + " de cet ordinateur ?\n\nLe poste ne sera plus joignable ; ses raccourcis et sa configuration seront supprimés.",
                    Marque.Nom, Forms.MessageBoxButtons.YesNo, Forms.MessageBoxIcon.Question) != Forms.DialogResult.Yes)
                return 0;
            // Any failure is logged, shown in a message box outside silent mode, and turned into
            // exit code 1.
            try { DesinstallerTout(); }
            catch (Exception e)
            {
                Journal.Ecrire("désinstallation impossible : " + e.Message);
                if (!o.Silencieux) Forms.MessageBox.Show("Désinstallation impossible : " + e.Message, Marque.Nom, Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Error);
                return 1;
            }
            if (!o.Silencieux) Forms.MessageBox.Show(Marque.Nom + " est désinstallé.", Marque.Nom, Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Information);
            return 0;
        }

        /// <summary>
        /// Supprime tout : programme, raccourcis, inscription « Applications installées », configuration.
        /// Programme via cmd : il efface le dossier (où réside le processus en cours) une fois l'agent arrêté.
        /// </summary>
        public static void DesinstallerTout()
        {
            string dossier = Journal.Dossier;                     // avant Retirer : Cible n'y résiderait plus
            Installation.Retirer();
            Installation.DefinirRaccourcis(false, true);
            Inscription.Retirer();
            // The ping to the local loopback sends 4 echoes about a second apart, so cmd waits
            // roughly three seconds before deleting, which leaves the agent time to exit and
            // release TordaRa.exe. Only the listed files are deleted; the final rmdir has no /s,
            // so it fails and leaves the folder in place when any other file remains.
            string script = "/c ping 127.0.0.1 -n 4 >nul & del /f /q \"" + dossier + "\\TordaRa.exe\" \"" + dossier + "\\config.json\" \"" + dossier + "\\marque.json\" \"" + dossier
                + "\\marque.png\" \"" + dossier + "\\marque-id.txt\" \"" + dossier + "\\agent.log\" \"" + dossier + "\\agent.log.1\" \"" + dossier + "\\*.nouveau.exe\" & rmdir /s /q \"" + dossier + "\\profil\" & rmdir \"" + dossier + "\"";
            // cmd is started hidden and not waited for, so this method returns while the deletion
            // is still pending.
            Process.Start(new ProcessStartInfo("cmd.exe", script) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            // This log line is written before cmd deletes the files.
            Journal.Ecrire("RALRENO Bridge désinstallé");
        }
    }

    /// <summary>Fenêtre d'installation : mêmes couleurs et même logo que l'agent, bouton « Installer ».</summary>
    internal sealed class FenetreInstallation : Forms.Form
    {
        private readonly Forms.CheckBox _bureau, _lancer;
        private readonly Forms.Button _installer, _annuler;
        private readonly Forms.Label _etat;
        public bool Reussi;

        /// <summary>
        /// UseMnemonic is off, so an ampersand in the brand name is shown as it is and not read as
        /// a shortcut key marker.
        /// </summary>
        private static Forms.Label Texte(string texte, int x, int y, int l, int h, float taille, FontStyle style, Color couleur)
        {
            return new Forms.Label { Text = texte, Left = x, Top = y, Width = l, Height = h, Font = new Font("Segoe UI", taille, style), ForeColor = couleur, UseMnemonic = false };
        }

        private static Forms.Button Bouton(string texte, int x, int y, int l, bool principal)
        {
            Forms.Button b = new Forms.Button { Text = texte, Left = x, Top = y, Width = l, Height = 38,
                FlatStyle = Forms.FlatStyle.Flat, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Cursor = Forms.Cursors.Hand };
            // Primary buttons take the brand accent colours; secondary ones use a fixed dark
            // palette.
            b.FlatAppearance.BorderColor = principal ? ColorTranslator.FromHtml(Marque.Accent) : Color.FromArgb(70, 86, 104);
            b.BackColor = principal ? ColorTranslator.FromHtml(Marque.Accent) : Color.FromArgb(18, 32, 44);
            b.ForeColor = principal ? ColorTranslator.FromHtml(Marque.AccentTexte) : Color.FromArgb(234, 241, 248);
            return b;
        }

        public FenetreInstallation(Options o)
        {
            Text = "Installer " + Marque.Nom;
            ClientSize = new Size(560, 404);
            FormBorderStyle = Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = Forms.FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(10, 22, 31);
            ForeColor = Color.FromArgb(234, 241, 248);
            // If icon extraction fails, the window keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName); } catch { }
            try                                               // le logo de la marque, s'il a déjà été téléchargé
            {
                // Bytes already held in Marque.LogoPng take precedence over the embedded resource.
                // The image is copied into a new Bitmap because GDI+ needs the source stream to
                // stay open for the life of an image built by Image.FromStream, and this stream is
                // closed at the end of the using block. Any failure only leaves out the logo.
                using (Stream flux = Marque.LogoPng != null ? new MemoryStream(Marque.LogoPng)
                    : Assembly.GetExecutingAssembly().GetManifestResourceStream("TordaRa.logo.png"))
                    if (flux != null)
                        Controls.Add(new Forms.PictureBox { Image = new Bitmap(Image.FromStream(flux)), SizeMode = Forms.PictureBoxSizeMode.Zoom, Left = 26, Top = 22, Width = 66, Height = 66 });
            }
            catch { }
            Controls.Add(Texte(Marque.Nom, 106, 24, 420, 42, 19F, FontStyle.Bold, Color.FromArgb(234, 241, 248)));
            Controls.Add(Texte("Assistance à distance", 108, 66, 420, 24, 10.5F, FontStyle.Regular, Color.FromArgb(147, 163, 182)));
            // The existence of the target file decides both the extra warning text and the button
            // label.
            bool reinstall = File.Exists(Installation.Cible);
            Controls.Add(Texte(
                (reinstall ? Marque.Nom + " est déjà installé sur ce poste : cette installation le remplace.\r\n\r\n" : "")
                + "Installation pour votre compte Windows, sans droits administrateur. Mise à jour automatique à chaque nouvelle version ; désinstallation depuis « Applications installées ».",
                26, 106, 510, 144, 10F, FontStyle.Regular, Color.FromArgb(200, 214, 228)));
            _bureau = new Forms.CheckBox { Text = "Raccourci sur le bureau", Left = 28, Top = 258, Width = 420, Height = 26, Checked = !o.SansBureau, FlatStyle = Forms.FlatStyle.Flat, Font = new Font("Segoe UI", 10F), ForeColor = ForeColor };
            _lancer = new Forms.CheckBox { Text = "Lancer " + Marque.Nom + " à la fin", Left = 28, Top = 288, Width = 420, Height = 26, Checked = !o.SansLancer, FlatStyle = Forms.FlatStyle.Flat, Font = new Font("Segoe UI", 10F), ForeColor = ForeColor };
            _etat = Texte("", 26, 324, 510, 22, 9.5F, FontStyle.Regular, Color.FromArgb(147, 163, 182));
            _installer = Bouton(reinstall ? "Réinstaller" : "Installer", 290, 352, 130, true);
            _annuler = Bouton("Annuler", 430, 352, 106, false);
            Controls.AddRange(new Forms.Control[] { _bureau, _lancer, _etat, _installer, _annuler });
            // Enter starts the installation and Escape cancels.
            AcceptButton = _installer;
            CancelButton = _annuler;
            _annuler.Click += delegate { Close(); };
            _installer.Click += delegate { Installer(); };
        }

        /// <summary>
        /// Runs on the UI thread. The controls are disabled and DoEvents is called so the status
        /// text is painted before the blocking Executer call. On failure every control is enabled
        /// again so the user can retry or cancel.
        /// </summary>
        private void Installer()
        {
            _installer.Enabled = false;
            _annuler.Enabled = false;
            _bureau.Enabled = false;
            _lancer.Enabled = false;
            _etat.ForeColor = Color.FromArgb(147, 163, 182);
            _etat.Text = "Installation en cours…";
            Forms.Application.DoEvents();
            string err = Setup.Executer(_bureau.Checked, _lancer.Checked);
            if (err.Length == 0)
            {
                Reussi = true;
                _etat.ForeColor = ColorTranslator.FromHtml(Marque.Accent);
                _etat.Text = Marque.Nom + " est installé.";
                Forms.Timer t = new Forms.Timer { Interval = 1200 };
                // The timer stops itself before Close, so Tick fires only once and the window
                // closes about 1.2 s after success.
                t.Tick += delegate { t.Stop(); Close(); };
                t.Start();
            }
            else
            {
                _etat.ForeColor = Color.FromArgb(240, 96, 90);
                _etat.Text = "Installation impossible : " + err;
                _installer.Enabled = true;
                _annuler.Enabled = true;
                _bureau.Enabled = true;
                _lancer.Enabled = true;
            }
        }
    }

    /// <summary>Zone d'une tuile.</summary>
    internal sealed class TuileZone
    {
        public int X, Y, L, H;    // rectangle de la tuile (px)
        public int Debut;
        public int Taille;
    }
}
