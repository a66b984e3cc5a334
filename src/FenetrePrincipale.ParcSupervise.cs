/*
 * Builds the supervised-fleet part of the main window: it creates a client in the background,
 * shows the licence badge and banner, and fills the shared "RepListe" panel with ESET machines,
 * supervised clients or a merged view of one client. Each fill method keeps items whose lowercased
 * text contains the query q as given, sorts alerting items first, rewrites the "RepTitreDossier"
 * title and switches "RepVide" against "RepListe". Collapsed ESET groups are kept in _esetReplie;
 * clicking a group header toggles it there and calls RemplirRepertoire to redraw. The unified
 * client view joins ESET machines to supervised machines by a nine-character number, so a linked
 * pair shows as one row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TordaRa
{
    /// <summary>
    /// Fenêtre principale — barre latérale, cartes dossier, répertoire de postes, tickets, messagerie.
    /// </summary>
    internal sealed partial class FenetrePrincipale
    {
        /// <summary>Crée un client supervisé (fiche d'astreinte) à la volée.</summary>
        private void AjouterClientSupervise()
        {
            string nom = DemanderTexte("Ajouter un client",
                "Nom du client à créer dans le parc supervisé. Vous pourrez ensuite y inviter des postes.", "Créer");
            // A null answer from the prompt, or a name that is blank after trimming, ends here, so
            // no empty client name is ever sent.
            if (nom == null) return;
            nom = nom.Trim();
            if (nom.Length == 0) return;
            // The creation call runs on a thread-pool thread so the window stays responsive. Any
            // exception from CreerDossier is caught and leaves res as default(InfoDossiers).
            ThreadPool.QueueUserWorkItem(delegate
            {
                InfoDossiers res;
                try { res = _c.Operateur.CreerDossier(nom, true); }
                catch { res = default(InfoDossiers); }
                try
                {
                    // UI work is posted back to the window's dispatcher because controls can only
                    // be touched on their own thread. The outer empty catch drops any exception
                    // raised while posting.
                    Fen.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        if (!res.Ok) { Toast("Client non créé.", true); return; }
                        AppliquerDossiers(res);
                        // The selection key is "cli:" followed by the trimmed name. It is set
                        // before RemplirRepertoire so the redraw opens on the new client.
                        _selDossier = "cli:" + nom;
                        RemplirRepertoire();
                        Toast("Client « " + nom + " » créé.", false);
                    }));
                }
                catch { }
            });
        }

        private void MajLicence()
        {
            var lic = _c.Operateur.Licence;
            var badge = E("RepPackBadge");
            var banniere = E("RepBanniereLic");
            if (badge == null || banniere == null) return;
            // With no licence, or one not marked present, both the badge and the banner are hidden
            // and no text is written.
            if (lic == null || !lic.Presente) { badge.Visibility = Visibility.Collapsed; banniere.Visibility = Visibility.Collapsed; return; }

            // Example: UsagePostes 8 and LimPostes 10 give "8/10 postes"; an unlimited licence
            // gives "postes illimités" and ignores both counts.
            string postes = lic.PostesIllimite ? "postes illimités" : lic.UsagePostes + "/" + lic.LimPostes + " postes";
            // A negative LimSimultanees leaves this part out. 1 and 0 use the singular form and 3
            // gives "  ·  3 prises simultanées", so a badge can read "Formule X  ·  8/10 postes  ·
            // 3 prises simultanées".
            string sim = lic.LimSimultanees >= 0
                ? "  ·  " + lic.LimSimultanees + (lic.LimSimultanees > 1 ? " prises simultanées" : " prise simultanée")
                : "";
            T("RepPackTexte").Text = "Formule " + lic.Pack + "  ·  " + postes + sim;
            badge.Visibility = Visibility.Visible;

            string titre = null, message = null;
            // The checks run from most to least serious: suspended, then full, then nearly full.
            // Only the first case that holds fills the single banner.
            if (lic.Suspendue)
            {
                titre = "Licence suspendue";
                message = "Vos postes installés restent joignables, mais aucun nouveau poste ne peut être enrôlé. Régularisez votre abonnement pour réactiver l'enrôlement.";
            }
            else if (lic.PostesAtteint)
            {
                titre = "Limite de postes atteinte (" + lic.UsagePostes + "/" + lic.LimPostes + ")";
                message = "Votre formule " + lic.Pack + " est pleine : vous ne pouvez plus enrôler de nouveau poste perso. Passez à une formule supérieure pour des postes illimités.";
            }
            else if (lic.PostesProche)
            {
                titre = "Vous approchez la limite de votre formule " + lic.Pack;
                message = lic.UsagePostes + "/" + lic.LimPostes + " postes utilisés. Pensez à passer à une formule supérieure pour des postes illimités.";
            }
            if (titre != null)
            {
                T("RepBanniereLicTitre").Text = titre;
                T("RepBanniereLicTexte").Text = message;
                banniere.Visibility = Visibility.Visible;
            }
            else banniere.Visibility = Visibility.Collapsed;
        }

        /// <summary>En-tête non cliquable de section dans l'arbre.</summary>
        private FrameworkElement EnteteArbre(string texte)
        {
            // A plain TextBlock has no click handling, so the section title cannot be selected
            // like the items under it.
            return new TextBlock
            {
                Text = texte.ToUpperInvariant(),
                Foreground = Ui.Brosse("#5B6C80"),
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(10, 12, 0, 4)
            };
        }

        /// <summary>
        /// Parc managé via la console ESET : postes en termes purement informatiques
        /// (nom, OS, état, dernière connexion) groupés par client.
        /// </summary>
        private void RemplirParcEset(string q)
        {
            var postes = new List<PosteEset>();
            foreach (var p in _postesEset)
            {
                // Several fields are joined with spaces and lowercased before the search. A query
                // can therefore match across two neighbouring fields, and q is used exactly as
                // passed in.
                if (q.Length > 0) { var texte = (p.NomPerso + " " + p.Nom + " " + p.Client + " " + p.Os + " " + p.IpLocale + " " + p.AffecteA + " " + p.Tenant).ToLowerInvariant(); if (!texte.Contains(q)) continue; }
                postes.Add(p);
            }
            var parClient = new Dictionary<string, List<PosteEset>>();
            foreach (var p in postes)
            {
                // Machines with an empty Client are gathered under the "(sans client)" group key.
                string cle = p.Client.Length > 0 ? p.Client : "(sans client)";
                List<PosteEset> liste;
                if (!parClient.TryGetValue(cle, out liste)) { liste = new List<PosteEset>(); parClient[cle] = liste; }
                liste.Add(p);
            }
            var noms = new List<string>(parClient.Keys);
            // Groups holding at least one alerting machine come first, then groups are ordered by
            // name. Example: "Alpha" with no alert and "Zeta" with one alert are listed Zeta, then
            // Alpha.
            noms.Sort(delegate(string a, string b)
            {
                var pa = parClient[a].Exists(delegate(PosteEset x) { return x.Alerte; }) ? 0 : 1;
                var pb = parClient[b].Exists(delegate(PosteEset x) { return x.Alerte; }) ? 0 : 1;
                if (pa != pb) return pa - pb;
                return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
            });
            T("RepTitreDossier").Text = "Machines ESET  (" + postes.Count + ")";
            var pile = E("RepListe") as StackPanel; pile.Children.Clear();
            foreach (var client in noms)
            {
                var posteClient = parClient[client];
                posteClient.Sort(delegate(PosteEset a, PosteEset b)
                {
                    // Within a group, rank 0 is alert, 1 is to watch and 2 is the rest; machines
                    // of equal rank are ordered by Nom.
                    int ra = a.Alerte ? 0 : (a.ASurveiller ? 1 : 2);
                    int rb = b.Alerte ? 0 : (b.ASurveiller ? 1 : 2);
                    if (ra != rb) return ra - rb;
                    return string.Compare(a.Nom, b.Nom, StringComparison.CurrentCultureIgnoreCase);
                });
                // While a search is typed, every group is drawn expanded so no match is hidden,
                // whatever _esetReplie holds.
                bool replieGroupe = _esetReplie.Contains(client) && q.Length == 0;
                pile.Children.Add(EnteteGroupeEset(client, posteClient, replieGroupe));
                if (replieGroupe) continue;
                foreach (var p in posteClient) pile.Children.Add(LignePosteEset(p));
            }
            bool vide = postes.Count == 0;
            T("RepVide").Visibility = vide ? Visibility.Visible : Visibility.Collapsed;
            // The empty text tells apart an account with no ESET machines at all from a search
            // that matched none.
            T("RepVide").Text = _postesEset.Count == 0 ? "Aucune machine supervisée (ESET) pour ce compte." : "Aucune machine ne correspond.";
            E("RepListe").Visibility = vide ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>En-tête repliable d'un groupe ESET : nom du client + compteur de machines
        /// + nombre en alerte, et le chevron reflète l'état (clic pour replier/déplier).</summary>
        private FrameworkElement EnteteGroupeEset(string client, List<PosteEset> postes, bool replie)
        {
            // The alert count covers only the list passed in, which is the search-filtered group.
            int alerte = 0;
            foreach (var p in postes) if (p.Alerte) alerte++;

            // Three columns: a fixed 22-pixel chevron, the client name stretching with an
            // ellipsis, and the counters sized to their content.
            var grille = new Grid { Margin = new Thickness(0, 8, 0, 2) };
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var ch = new TextBlock
            {
                Text = replie ? "▸" : "▾",
                Foreground = Ui.Brosse("#93A3B6"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(ch, 0); grille.Children.Add(ch);

            var nom = new TextBlock
            {
                Text = client,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brosse("#EAF1F8"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nom, 1); grille.Children.Add(nom);

            var droite = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The red alert counter appears only when at least one machine in the group is in
            // alert.
            if (alerte > 0)
                droite.Children.Add(new TextBlock { Text = "⚠ " + alerte, Foreground = Ui.Brosse("#E5484D"), FontSize = 12, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
            droite.Children.Add(new TextBlock { Text = postes.Count.ToString(), Foreground = Ui.Brosse("#8193A6"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(droite, 2); grille.Children.Add(droite);

            var bouton = new Button
            {
                Style = (Style)Fen.FindResource("BtnPlat"),
                Height = 36,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 0, 10, 0),
                Content = grille,
                Margin = new Thickness(0, 0, 0, 2)
            };
            // The handler captures this header's client name. It toggles that name in _esetReplie
            // and then redraws the whole directory instead of only this group.
            bouton.Click += delegate
            {
                if (_esetReplie.Contains(client)) _esetReplie.Remove(client); else _esetReplie.Add(client);
                RemplirRepertoire();
            };
            return bouton;
        }

        private void RemplirClientsSupport(string q)
        {
            var clients = new List<ClientSupport>();
            foreach (var a in _clientsSupport)
            {
                // The search looks only at the client's Nom and Tenant.
                if (q.Length > 0 && !(a.Nom + " " + a.Tenant).ToLowerInvariant().Contains(q)) continue;
                clients.Add(a);
            }
            clients.Sort(delegate(ClientSupport a, ClientSupport b)
            {
                // Alertes en tête, puis alphabétique.
                return a.Alerte == b.Alerte
                    ? string.Compare(a.Nom, b.Nom, StringComparison.CurrentCultureIgnoreCase)
                    : (a.Alerte ? -1 : 1);
            });
            T("RepTitreDossier").Text = "Clients supervisés  (" + clients.Count + ")";
            var pile = E("RepListe") as StackPanel; pile.Children.Clear();
            foreach (var a in clients) pile.Children.Add(LigneClientSupport(a));
            bool vide = clients.Count == 0;
            T("RepVide").Visibility = vide ? Visibility.Visible : Visibility.Collapsed;
            // The empty text tells apart an account with no supervised clients from a search that
            // matched none.
            T("RepVide").Text = _clientsSupport.Count == 0 ? "Aucun client supervisé pour ce compte." : "Aucun client ne correspond.";
            E("RepListe").Visibility = vide ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Répertoire centré sur un client : une fiche ESET par poste, les postes
        /// en alerte puis à surveiller en tête.</summary>
        private void RemplirPostesClientEset(string client, string q)
        {
            var postes = new List<PosteEset>();
            foreach (var p in _postesEset)
            {
                // Machines without a client are matched when the requested client is "(sans
                // client)". The comparison ignores case under the current culture.
                string c = p.Client.Length > 0 ? p.Client : "(sans client)";
                if (!string.Equals(c, client, StringComparison.CurrentCultureIgnoreCase)) continue;
                // The client is already fixed here, so the search covers the machine's own fields,
                // including its state label, and not Client or Tenant.
                if (q.Length > 0 && !(p.NomPerso + " " + p.Nom + " " + p.Os + " " + p.IpLocale + " " + p.AffecteA + " " + p.EtatLibelle).ToLowerInvariant().Contains(q)) continue;
                postes.Add(p);
            }
            postes.Sort(delegate(PosteEset a, PosteEset b)
            {
                int ra = a.Alerte ? 0 : (a.ASurveiller ? 1 : 2);
                int rb = b.Alerte ? 0 : (b.ASurveiller ? 1 : 2);
                if (ra != rb) return ra - rb;
                return string.Compare(a.Nom, b.Nom, StringComparison.CurrentCultureIgnoreCase);
            });
            T("RepTitreDossier").Text = client + "  (" + postes.Count + ")";
            var liste = E("RepListe") as StackPanel; liste.Children.Clear();
            foreach (var p in postes) liste.Children.Add(LignePosteEset(p));
            bool vide = postes.Count == 0;
            T("RepVide").Visibility = vide ? Visibility.Visible : Visibility.Collapsed;
            T("RepVide").Text = q.Length > 0 ? "Aucun poste ne correspond." : "Aucun poste pour ce client.";
            E("RepListe").Visibility = vide ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Vue client unifiée : tous les postes du client (managés ESET + supervisés
        /// joignables), dans la même liste.
        /// - managé ESET isolé                 → fiche ESET seule
        /// - supervisé lié à un managé         → 1 seule ligne, fusionnée
        /// - supervisé sans poste ESET lié     → fiche du poste supervisé seul</summary>
        private void RemplirClientUnifie(string client, string q)
        {
            // 1) Index supervisé : tous les postes actifs par Nr (9 chiffres).
            var supIdx = new Dictionary<string, PosteOp>();
            foreach (var p in _postes)
            {
                if (!p.Supervise) continue;
                // Only numbers exactly nine characters long are indexed, and when a number repeats
                // the first supervised machine keeps it.
                if (p.Numero.Length != 9 || supIdx.ContainsKey(p.Numero)) continue;
                supIdx[p.Numero] = p;
            }

            // 2) Numéros supervisés déjà revendiqués par un poste ESET lié.
            var numsLies = new HashSet<string>();
            // Every linked ESET machine claims its BridgeNumero here, whatever its client and
            // whatever the search.
            foreach (var p in _postesEset)
                if (p.Lie) numsLies.Add(p.BridgeNumero);

            // Filtre de recherche commun : texte mis en minuscules puis comparé à la saisie.
            Func<string, bool> match = delegate(string texte)
            {
                // An empty query matches every text.
                return q.Length == 0 || texte.ToLowerInvariant().Contains(q);
            };

            var rows = new List<KeyValuePair<PosteEset, PosteOp>>();
            var supVus = new HashSet<string>();

            // 3) Postes ESET du client (liés au supervisé si correspondance).
            foreach (var e in _postesEset)
            {
                // Here the client name is trimmed before the comparison, and a blank name counts
                // as "(sans client)".
                string c = e.Client.Trim().Length > 0 ? e.Client.Trim() : "(sans client)";
                if (!string.Equals(c, client, StringComparison.CurrentCultureIgnoreCase)) continue;
                if (!match(e.Libelle + " " + e.Nom + " " + e.Os + " " + e.IpLocale + " " + e.AffecteA + " " + e.EtatLibelle)) continue;
                PosteOp sup = null;
                // TryGetValue leaves sup null on a miss, so an ESET machine that is not linked, or
                // whose number is not indexed, becomes an ESET-only row. A successful link records
                // the number in supVus.
                if (e.Lie && supIdx.TryGetValue(e.BridgeNumero, out sup))
                    supVus.Add(e.BridgeNumero);
                rows.Add(new KeyValuePair<PosteEset, PosteOp>(e, sup));
            }

            // 4) Postes supervisés non liés à un poste ESET.
            foreach (var p in _postes)
            {
                if (!p.Supervise) continue;
                // Only a machine merged into a row above is skipped. One whose ESET counterpart is
                // filtered out by the search or filed under another client is listed on its own.
                if (p.Numero.Length == 9 && supVus.Contains(p.Numero)) continue; // déjà fusionné ci-dessus
                // A null Client is treated as empty and filed under "(sans client)".
                string c = (p.Client ?? "").Trim().Length > 0 ? p.Client.Trim() : "(sans client)";
                if (!string.Equals(c, client, StringComparison.CurrentCultureIgnoreCase)) continue;
                if (!match(p.Nom + " " + p.Numero + " " + p.Os + " " + p.Machine)) continue;
                rows.Add(new KeyValuePair<PosteEset, PosteOp>(null, p));
            }

            // Rows are ordered by RangMachine and then by display name, so ESET-only, merged and
            // supervised-only rows mix in a single order.
            rows.Sort(delegate(KeyValuePair<PosteEset, PosteOp> a, KeyValuePair<PosteEset, PosteOp> b)
            {
                int ra = RangMachine(a), rb = RangMachine(b);
                if (ra != rb) return ra - rb;
                return string.Compare(NomMachine(a), NomMachine(b), StringComparison.CurrentCultureIgnoreCase);
            });

            T("RepTitreDossier").Text = client + "  (" + rows.Count + ")";
            var liste = E("RepListe") as StackPanel; liste.Children.Clear();

            // Invitation depuis le client courant. Pour « (sans client) »,
            // l'invitation se fait sans client (InviterPoste(null)).
            string clientInvite = client == "(sans client)" ? null : client;
            var btnInviter = new Button
            {
                Content = "＋  Inviter un poste chez ce client",
                Style = (Style)Fen.FindResource("BtnBase"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 12)
            };
            // The handler captures clientInvite, which is null for the "(sans client)" view.
            btnInviter.Click += delegate { InviterPoste(clientInvite); };
            liste.Children.Add(btnInviter);

            foreach (var row in rows)
                liste.Children.Add(LigneMachineUnifiee(row.Key, row.Value));

            // The empty message goes inside the list, under the invite button, because the list is
            // never empty. That is why RepVide is hidden further down.
            if (rows.Count == 0)
                liste.Children.Add(new TextBlock { Text = q.Length > 0 ? "Aucune machine ne correspond." : "Aucune machine pour ce client. Invitez un poste, ou attendez la synchro ESET.", Foreground = Ui.Brosse("#93A3B6"), FontSize = 13.5, Margin = new Thickness(2, 6, 0, 10) });

            // Section tickets du client : récapitulatif compact des tickets en cours.
            var taches = new List<TacheSupport>();
            foreach (var t in _tachesSupport)
            {
                // Tickets are matched on the trimmed client name only and are not filtered by the
                // search text.
                string c = (t.ClientNom ?? "").Trim().Length > 0 ? t.ClientNom.Trim() : "(sans client)";
                if (!string.Equals(c, client, StringComparison.CurrentCultureIgnoreCase)) continue;
                taches.Add(t);
            }
            if (taches.Count > 0)
            {
                taches.Sort(delegate(TacheSupport a, TacheSupport b)
                {
                    // Urgent tickets come first, then high-priority ones, then the rest. Within a
                    // rank, comparing b's Date to a's with ordinal order sorts the Date strings in
                    // descending order.
                    int ra = a.Urgente ? 0 : (a.Haute ? 1 : 2), rb = b.Urgente ? 0 : (b.Haute ? 1 : 2);
                    if (ra != rb) return ra - rb;
                    return string.Compare(b.Date, a.Date, StringComparison.Ordinal); // plus récent d'abord
                });
                liste.Children.Add(new TextBlock
                {
                    Text = "Tickets en cours de ce client  (" + taches.Count + ")",
                    Foreground = Ui.Brosse("#CFD8E3"),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 13.5,
                    Margin = new Thickness(2, 12, 0, 8)
                });
                foreach (var t in taches) liste.Children.Add(LigneTacheSupport(t));
            }

            // The list always holds at least the invite button, so the view never switches to the
            // RepVide placeholder.
            T("RepVide").Visibility = Visibility.Collapsed;
            E("RepListe").Visibility = Visibility.Visible;
        }

        // Tri de la fiche client : en alerte > en ligne > à surveiller > autres.
        private static int RangMachine(KeyValuePair<PosteEset, PosteOp> m)
        {
            // Example: an ESET machine marked "to watch" whose linked supervised machine is online
            // ranks 1, not 2. An offline supervised-only machine ranks 3.
            var e = m.Key; var s = m.Value;
            if (e != null && e.Alerte) return 0;
            if (s != null && s.EnLigne) return 1;
            if (e != null && e.ASurveiller) return 2;
            return 3;
        }
        private static string NomMachine(KeyValuePair<PosteEset, PosteOp> m)
        {
            var e = m.Key; var s = m.Value;
            // For an ESET row the name is Libelle, or Nom when Libelle is empty. A supervised-only
            // row uses Nom, or Numero when Nom is empty, and a row with neither side gives an
            // empty string.
            return e != null ? (e.Libelle.Length > 0 ? e.Libelle : e.Nom) : (s != null ? (s.Nom.Length > 0 ? s.Nom : s.Numero) : "");
        }

        /// <summary>
        /// Builds a 20×20 rounded tile holding one letter. When active it is filled with couleur
        /// and shows a white letter; when inactive it has a transparent fill, a dark outline and a
        /// dimmed letter. tip becomes the tooltip.
        /// </summary>
        private Border PastilleCapacite(string lettre, bool actif, string couleur, string tip)
        {
            var l = new TextBlock { Text = lettre, FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Brosse(actif ? "#FFFFFF" : "#5B6C80") };
            return new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 4, 0), Background = actif ? Ui.Brosse(couleur) : Ui.Brosse("#00000000"), BorderBrush = Ui.Brosse(actif ? couleur : "#2A4458"), BorderThickness = new Thickness(1), Child = l, ToolTip = tip };
        }
    }
}
