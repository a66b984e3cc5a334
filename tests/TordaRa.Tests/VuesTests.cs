/*
 * Each entry of Attendus is parsed as plain XML, with styles.xamlf spliced in at the STYLES
 * marker. The view is then walked once in document order to collect x:Name values with their
 * element types, and x:Key values. The walk fails on duplicates and on StaticResource uses met
 * before their key. The collected names and keys are then compared with what the code looks up. A
 * second test checks that the embedded icon and logo are PNG images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace TordaRa.Tests
{
    /// <summary>
    /// Les vues embarquées que lit Ui.ChargerFenetre. WPF n'existe pas sous Mono : chaque vue est lue
    /// comme XML, styles.xamlf inséré à la place de STYLES comme le fait Ui.ChargerFenetre.
    /// </summary>
    public class VuesTests
    {
        /// <summary>
        /// The default WPF XAML namespace, which the root name is compared in. The styles fragment
        /// is wrapped with this namespace and X so that its prefixes resolve.
        /// </summary>
        static readonly XNamespace P = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        // Par vue, les éléments que le code cherche (FindName) : « Nom:Type », Type étant l'élément XAML
        // en lequel le code le convertit, ou « Nom » seul quand un FrameworkElement lui suffit ; après
        // « | », les clés qu'il lit dans les ressources de la fenêtre (FindResource, Resources[...]).
        static readonly Dictionary<string, string> Attendus = new Dictionary<string, string>
        {
            ["demande.xaml"] = "Detail:TextBlock BtnRefuser:Button BtnAutoriser:Button Reste:TextBlock |",
            ["enregistrement.xaml"] = "Detail:TextBlock BtnRefuser:Button BtnAccepter:Button Reste:TextBlock |",
            ["redemarrage.xaml"] = "Titre:TextBlock Detail:TextBlock BtnRefuser:Button BtnAccepter:Button PanneauQuestion:Grid "
                + "PanneauCompte:Grid BtnAnnuler:Button Reste:TextBlock |",
            ["bandeau.xaml"] = "Entete:Border BtnChat:Button BtnArreter:Button TexteArreter:TextBlock BtnFichier:Button "
                + "BtnEnvoyer:Button ChampMessage:TextBox Messages:StackPanel Fichiers:StackPanel Panneau:StackPanel "
                + "PastilleChat:Ellipse TexteQui:TextBlock TexteDuree:TextBlock TexteEnr:TextBlock DefilementMessages:ScrollViewer "
                + "| BtnBase BtnPrimaire",
            // Titre, BtnReduire et BtnFermer : la barre commune (UiOutils.Barre).
            ["services.xaml"] = "Titre:TextBlock BtnReduire:Button BtnFermer:Button BtnActualiser:Button Recherche:TextBox "
                + "BtnDemarrer:Button BtnArreter:Button BtnRedemarrer:Button ColLibelle:Button ColNom:Button ColEtat:Button "
                + "ColDemarrage:Button Liste:ListBox TexteEtat:TextBlock |",
            ["ia.xaml"] = "Logo:Image TitreIa:TextBlock ChampQuestion:TextBox BtnReduire:Button BtnAgrandir:Button BtnFermer:Button "
                + "BtnEnvoyer:Button BtnNouvelle:Button BtnModele:Button BandeEtat:Border EspaceIa:TextBlock TexteEtat:TextBlock "
                + "TexteModele:TextBlock ListeModeles:StackPanel PopupModeles:Popup Messages:StackPanel Invite:TextBlock "
                + "TexteQuota:TextBlock DefilementMessages:ScrollViewer | ItemMenu",
            ["visionneuse.xaml"] = "Logo:Image TitrePoste:TextBlock Zone:Border BtnReduire:Button BtnAgrandir:Button BtnFermer:Button "
                + "BtnTerminer:Button BtnPleinEcran:Button BtnTaille:Button BtnCapture:Button BtnVueSeule:Button BtnChat:Button "
                + "BtnIa:Button BtnFavori:Button BtnColler:Button BtnFichier:Button BtnClavier:Button PopupClavier:Popup "
                + "BtnOutils:Button PopupOutils:Popup BtnRdp:Button BtnEcrans:Button PopupEcrans:Popup BtnEnvoyer:Button "
                + "ChampMessage:TextBox Ecran:Image Barres:Border Toast:Border Contenu:Grid ToastTexte:TextBlock IcoFavori:TextBlock "
                + "TexteFavori:TextBlock TexteTerminer:TextBlock TexteEtat:TextBlock PointEtat:Ellipse PastilleEtat:Border "
                + "Voile:Border TexteVoile:TextBlock DetailVoile:TextBlock ListeClavier:StackPanel TexteDuree:TextBlock "
                + "TexteStats:TextBlock TexteEcrans:TextBlock ListeEcrans:StackPanel Defilement:ScrollViewer TexteTaille:TextBlock "
                + "TexteVueSeule:TextBlock BadgeVueSeule:Border ListeOutils:StackPanel BandeOutil:Border BandeOutilTexte:TextBlock "
                + "TextePleinEcran:TextBlock IcoPleinEcran:Path ColonneChat:ColumnDefinition PastilleChat:Ellipse "
                + "DefilementMessages:ScrollViewer Messages:StackPanel Fichiers:StackPanel "
                + "| ItemMenu IcoPleinEcran IcoQuitterPleinEcran BtnBase BtnPrimaire",
            ["fenetre.xaml"] = "OptEcranVerrouille:CheckBox RepPackBadge RepBanniereLic RepPackTexte:TextBlock "
                + "RepBanniereLicTitre:TextBlock RepBanniereLicTexte:TextBlock RepTitreDossier:TextBlock RepListe:StackPanel "
                + "RepVide:TextBlock RepErreur:TextBlock BandeauRattacher RepRecherche:TextBox BtnInviterPoste:Button "
                + "RepChampId:TextBox BtnRepConnecterId:Button VueAccueil VueParametres VueRepertoire VueCarnetRdp RdpVide:TextBlock "
                + "RdpListe:StackPanel RdpErreur:TextBlock RdpTitreForm:TextBlock RdpNom:TextBox RdpHote:TextBox RdpPort:TextBox "
                + "RdpUtilisateur:TextBox RdpDomaine:TextBox BtnRdpReinit:Button BtnRdpEnregistrer:Button BtnParametres:Button "
                + "BtnRetour:Button LienAstuce:Button RangeeOptions BtnReduire:Button BtnFermer:Button NotifFermer:Button Notif:Border "
                + "LienSavoir:Button Details:TextBlock BtnConnexionHaut:Button BtnConnexionBas:Button BtnInviterAccueil:Button "
                + "BtnRepRetour:Button BtnRepRafraichir:Button BtnRepBanniereLic:Button BtnNouveauDossier:Button BtnBureauxRdp:Button "
                + "BtnRdpRetour:Button BtnRdpRafraichir:Button BtnIaBanniere:Button BtnCompteConnexion:Button BtnCompteRenvoi:Button "
                + "LienCompteRalreno:TextBlock NavPoste:Border NavAcces:Border NavCompte:Border NavApp:Border "
                + "BtnCompteDeconnexion:Button CompteLogin:TextBox ComptePasse:PasswordBox CompteCode:TextBox BtnCopierId:Button "
                + "BtnCopierMdp:Button BtnVoir:Button IcoVoir:Path BtnRenouveler:Button BtnCreerCode:Button BtnRattacher:Button "
                + "BtnSeConnecter:Button ChampIdDistant:TextBox ModeleIdDistant ErreurConnexion:TextBlock OptDemarrageBas:CheckBox "
                + "OptSansSurveillance:CheckBox OptConsentement:CheckBox OptControle:CheckBox OptRedemarrage:CheckBox "
                + "OptOutilsAdmin:CheckBox OptEnregistrement:CheckBox BtnReparerService:Button ReparerServiceEtat:TextBlock "
                + "OptDemarrage:CheckBox OptMajAuto:CheckBox BtnMajMaintenant:Button BtnMajAccueil:Button LienMajPied:TextBlock "
                + "BtnJournal:Button BtnOuvrirConsole:Button OptRaccourcis:CheckBox RaccourcisErreur:TextBlock BtnMettre:Button "
                + "SvErreur:TextBlock SvServeur:TextBox SvJeton:PasswordBox SvNom:TextBox SvDemarrage:CheckBox BtnMettreCompte:Button "
                + "BtnRetirer:Button BtnInstallerApp:Button InstallerErreur:TextBlock BtnDesinstaller:Button FixeVoir:CheckBox "
                + "FixeSaisie:PasswordBox FixeSaisieClair:TextBox BtnFixeGenerer:Button FixeErreur:TextBlock BtnFixeEnregistrer:Button "
                + "BtnFixeSupprimer:Button CompteForm CompteConnecte CompteEmail:TextBlock CompteEtape1 CompteEtape2 "
                + "TxtConnexionHaut:TextBlock TxtConnexionBas:TextBlock TxtPostesTitre:TextBlock TxtPostesSous:TextBlock "
                + "ZoneInviterAccueil SvCompte RepEmail:TextBlock CompteErreur:TextBlock CompteTitre:TextBlock CompteAide:TextBlock "
                + "CompteLoginLabel:TextBlock CarteMiseEnService CarteAcces CarteCompte CarteInstallation CarteConsole CarteSysteme "
                + "DefilementRubriques:ScrollViewer DefilementPrincipal:ScrollViewer InfoMaj MajTitreAccueil:TextBlock "
                + "TexteMaj:TextBlock BarreMaj CompteAide2:TextBlock Point:Ellipse PointRecevoir:Ellipse TexteEtat:TextBlock "
                + "TexteRecevoir:TextBlock EtatRecevoir:Border TitrePage:TextBlock SousTitrePage:TextBlock TexteBandeau:TextBlock "
                + "EtiquetteId:TextBlock ValeurId:TextBlock ValeurMdp:TextBlock CodeInfo TexteCodeInfo:TextBlock AideMdp:TextBlock "
                + "ResumeAcces:TextBlock AlerteSession PiedSession:TextBlock PiedVersion:TextBlock AstuceCompte TexteAstuce:TextBlock "
                + "FormService EtatService SrvNom:TextBlock SrvServeur:TextBlock ConsoleAdresse:TextBlock FixeEtat:TextBlock "
                + "VersionParam:TextBlock MajTexte:TextBlock NonInstalle DejaInstalle VersionInstallee:TextBlock Logo:Image "
                + "NomMarque:TextBlock AideMarqueTexte:TextBlock AideMarqueContact:TextBlock AideMarque Signature:TextBlock "
                + "NotifTexte:TextBlock RepCarteId RepArbre:StackPanel "
                + "| BtnBase BtnPrimaire BtnPlat BtnNu ChampMdp IcoOeil IcoOeilBarre",
            // styles.xamlf seul, lu en ResourceDictionary par Ui.Styles.
            ["styles.xamlf"] = "| BtnBase BtnPrimaire BtnContour ChampTexte Titre2 Petit Erreur",
        };

        /// <summary>
        /// Resources are read from the assembly that holds Json, under "TordaRa." plus the file
        /// name, such as TordaRa.fenetre.xaml. A missing resource fails here with its name, instead
        /// of as a null stream later.
        /// </summary>
        static Stream Ressource(string nom)
        {
            Stream s = typeof(Json).Assembly.GetManifestResourceStream("TordaRa." + nom);
            Assert.True(s != null, nom + " n'est pas embarqué");
            return s;
        }

        static string Lire(string nom)
        {
            // Disposing the StreamReader also disposes the resource stream.
            using (var r = new StreamReader(Ressource(nom))) return r.ReadToEnd();
        }

        [Fact]
        public void ChaqueVueTientLesElementsEtLesRessourcesQueLeCodeCherche()
        {
            // Read once, then inserted into each view and also parsed on its own as a dictionary.
            string styles = Lire("styles.xamlf");
            foreach (KeyValuePair<string, string> vue in Attendus)
            {
                // styles.xamlf is a fragment with no root, so it is wrapped in a
                // ResourceDictionary that declares both namespaces. The other views get it in
                // place of the <!--STYLES--> comment before parsing.
                bool dico = vue.Key == "styles.xamlf";
                XElement racine = XDocument.Parse(dico
                    ? "<ResourceDictionary xmlns=\"" + P + "\" xmlns:x=\"" + X + "\">" + styles + "</ResourceDictionary>"
                    : Lire(vue.Key).Replace("<!--STYLES-->", styles)).Root;
                if (!dico)
                {
                    // The root must be Window in the presentation namespace and carry no x:Class,
                    // since XamlReader.Load does not accept x:Class.
                    Assert.Equal(P + "Window", racine.Name);
                    Assert.Null(racine.Attribute(X + "Class"));
                }
                // XamlReader refuse un nom ou une clé en double, et une ressource statique lue avant sa définition.
                var noms = new Dictionary<string, string>();
                var cles = new HashSet<string>();
                foreach (XElement e in racine.DescendantsAndSelf())
                {
                    // DescendantsAndSelf walks in document order, so a referenced key must have
                    // been added by an earlier element. An element's own key is added only after
                    // its attributes are checked. Substring(16) drops "{StaticResource ", so
                    // "{StaticResource BtnBase}" gives BtnBase.
                    foreach (XAttribute a in e.Attributes())
                        if (a.Value.StartsWith("{StaticResource "))
                            Assert.True(cles.Contains(a.Value.Substring(16).TrimEnd('}')), vue.Key + " : " + a.Value + " avant sa définition");
                    // Keys are collected everywhere, templates included, so a key repeated
                    // anywhere in the view fails.
                    string cle = (string)e.Attribute(X + "Key");
                    if (cle != null) Assert.True(cles.Add(cle), vue.Key + " : clé " + cle + " en double");
                    string nom = (string)e.Attribute(X + "Name");
                    // Names under any ancestor whose local name ends in Template are skipped. A
                    // template has its own namescope, so the window's FindName does not reach them
                    // and repeats there are allowed.
                    if (nom == null || e.Ancestors().Any(m => m.Name.LocalName.EndsWith("Template"))) continue;
                    Assert.False(noms.ContainsKey(nom), vue.Key + " : nom " + nom + " en double");
                    // Only the local name is kept, so types such as Ellipse or Path are compared
                    // without a namespace.
                    noms[nom] = e.Name.LocalName;
                }
                // Each entry has one "|": element names before it, resource keys after it. For
                // styles.xamlf the first part is empty, so only keys are checked.
                string[] parties = vue.Value.Split('|');
                foreach (string attendu in parties[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // "Detail:TextBlock" splits into a name and a type, and the type must match
                    // the element found. An entry such as "RepPackBadge" has no type and only has
                    // to exist.
                    string[] nt = attendu.Split(':');
                    Assert.True(noms.ContainsKey(nt[0]), vue.Key + " : " + nt[0] + " manque");
                    if (nt.Length > 1)
                        Assert.True(nt[1] == noms[nt[0]], vue.Key + " : " + nt[0] + " est un " + noms[nt[0]] + ", le code attend un " + nt[1]);
                }
                // Keys can come from the spliced styles or from the view itself, since both feed
                // the same set.
                foreach (string cle in parties[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    Assert.True(cles.Contains(cle), vue.Key + " : la ressource " + cle + " manque");
            }
        }

        [Fact]
        public void IconeEtLogoSontDesPng()
        {
            // Each image is decoded with System.Drawing, and its RawFormat is compared with PNG by
            // Guid. A resource in any other format fails the test.
            foreach (string nom in new[] { "icone.png", "logo.png" })
                using (Stream s = Ressource(nom))
                using (System.Drawing.Image image = System.Drawing.Image.FromStream(s))
                    Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, image.RawFormat.Guid);
        }
    }
}
