/*
 * Holds the data and the background work of the "assign this computer" dialog, plus the
 * lock-screen toggle. In AttributionPoste, the one-element arrays modeMachine, selM and selC act
 * as shared, mutable slots for the current mode and selections; only index 0 is used. Attribuer
 * and ChargerDepuisApi call the API off the UI thread and return to it through
 * Fen.Dispatcher.BeginInvoke before touching any control or list. ChargerDepuisApi replaces both
 * lists, sorts them, preselects the local machine, and then calls majBoutons and redessiner.
 * AppliquerEcranVerrouille follows the same pattern: blocking call first, UI update on the
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Threading;

namespace TordaRa
{
    /// <summary>Les actions de l'interface : l'agent en pleine page et les boîtes de dialogue qui s'y rattachent.</summary>
    internal sealed partial class FenetrePrincipale
    {
        /// <summary>Dialogue « attribuer ce poste » : même modèle que l'installeur, remplis avec les données de l'API.</summary>
        private sealed partial class AttributionPoste
        {
            public FenetrePrincipale fenetre;
            public Window dlg;
            public string idPoste, numero, machineLocale;
            /// <summary>
            /// Only index 0 of modeMachine, selM and selC is read or written; each array works as a
            /// shared slot that lambdas can update.
            /// </summary>
            public bool[] modeMachine;
            public PosteEset[] selM;
            public ClientSupport[] selC;
            public List<PosteEset> machines;
            public List<ClientSupport> clients;
            public Button ok;
            public TextBlock msg;
            public Action majBoutons, redessiner;

            /// <summary>Attribuer : rattache le poste à la machine choisie ou l'affecte au dossier choisi, hors du fil de l'interface.</summary>
            public void Attribuer(object sender, RoutedEventArgs e)
            {
                // The mode and selections are copied before queuing, so the background call uses
                // the choice made at click time even if the selection changes afterwards.
                bool machineMode = modeMachine[0];
                PosteEset pm = selM[0];
                ClientSupport pc = selC[0];
                // If nothing is selected for the current mode, the click does nothing.
                if (machineMode ? pm == null : pc == null) return;
                // Disabled to stop repeated submissions; it is enabled again only if the call
                // fails.
                ok.IsEnabled = false;
                msg.Visibility = Visibility.Collapsed;
                ThreadPool.QueueUserWorkItem(etat =>
                {
                    bool okRes;
                    try
                    {
                        // Machine mode edits the chosen machine's support entry with this
                        // computer's numero; otherwise the computer's idPoste is assigned to the
                        // chosen client by name.
                        okRes = machineMode
                            ? fenetre._c.Operateur.EditerPosteSupport(pm.IdGs, pm.Uuid, numero, pm.AffecteA)
                            : fenetre._c.Operateur.AffecterDossier(idPoste, pc.Nom);
                    }
                    catch { okRes = false; }
                    // If the dispatcher is unavailable, for example after shutdown, the result is
                    // dropped without an error.
                    try
                    {
                        fenetre.Fen.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (okRes)
                            {
                                // On success the attachment banner is hidden and the directory is
                                // refilled so it shows the new assignment.
                                fenetre._rattachementFait = true;
                                fenetre.E("BandeauRattacher").Visibility = Visibility.Collapsed;
                                dlg.Close();
                                // An empty machine name is shown as "la supervision" in the toast.
                                fenetre.Toast(machineMode
                                    ? "Poste rattaché à « " + (pm.Nom.Length > 0 ? pm.Nom : "la supervision") + " »."
                                    : "Poste affecté à « " + pc.Nom + " ».", false);
                                fenetre.RemplirRepertoire();
                                return;
                            }
                            // On failure the dialog stays open, the button can be used again and
                            // the refusal message appears.
                            ok.IsEnabled = true;
                            msg.Text = machineMode ? "Rattachement refusé." : "Affectation refusée.";
                            msg.Visibility = Visibility.Visible;
                        }));
                    }
                    catch { }
                });
            }

            /// <summary>Machines et clients portés par l'API, réaffichés quand l'API répond.</summary>
            public void ChargerDepuisApi(object etat)
            {
                List<PosteEset> postes = null;
                List<ClientSupport> dossiers = null;
                // Each API failure leaves null, which becomes an empty list, so the lists are
                // cleared rather than left with stale entries.
                try { postes = fenetre._c.Operateur.PostesSupport(); } catch { }
                try { dossiers = fenetre._c.Operateur.ClientsSupport(); } catch { }
                List<PosteEset> postesLus = postes ?? new List<PosteEset>();
                List<ClientSupport> dossiersLus = dossiers ?? new List<ClientSupport>();
                try
                {
                    fenetre.Fen.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        machines.Clear();
                        machines.AddRange(postesLus);
                        // The machine whose name matches machineLocale (ignoring case) comes
                        // first, then the rest by name: with local "PC2", names b, pc2, A sort as
                        // pc2, A, b.
                        machines.Sort((a, b) =>
                        {
                            bool aLocale = string.Equals(a.Nom, machineLocale, StringComparison.OrdinalIgnoreCase);
                            bool bLocale = string.Equals(b.Nom, machineLocale, StringComparison.OrdinalIgnoreCase);
                            if (aLocale != bLocale) return aLocale ? -1 : 1;
                            return string.Compare(a.Nom, b.Nom, StringComparison.OrdinalIgnoreCase);
                        });
                        // Preselects the first machine named like the local one; if there is none,
                        // selM[0] keeps its previous value.
                        foreach (PosteEset poste in machines)
                        {
                            if (string.Equals(poste.Nom, machineLocale, StringComparison.OrdinalIgnoreCase))
                            {
                                selM[0] = poste;
                                break;
                            }
                        }
                        clients.Clear();
                        clients.AddRange(dossiersLus);
                        clients.Sort((a, b) => string.Compare(a.Nom, b.Nom, StringComparison.OrdinalIgnoreCase));
                        majBoutons();
                        redessiner();
                    }));
                }
                catch { }
            }
        }

        /// <summary>Active ou désactive l'écran verrouillé hors du fil de l'interface, puis remet la case et les réglages à jour.</summary>
        private void AppliquerEcranVerrouille(bool vise)
        {
            // Consent "mdp" is recorded only when turning the lock screen on.
            if (vise) _c.Consentement("mdp");
            // An empty string means success; anything else is an error message shown as an error
            // toast.
            string err = _c.EcranVerrouilleActiver(vise);
            try
            {
                Fen.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The option is enabled again whatever the outcome, then the settings are read
                    // back so the checkbox shows the real state.
                    C("OptEcranVerrouille").IsEnabled = true;
                    if (err.Length > 0) Toast(err, true);
                    RafraichirReglages();
                }));
            }
            catch { }
        }
    }
}
