/*
 * Runs a WPF chat window for the AI assistant. It builds the window from ia.xaml, connects its
 * buttons and keys, and sends each question on a thread-pool worker, with the reply handed back to
 * the window's dispatcher in Recu. The window allows one request at a time: _occupe is set from
 * the send until the reply arrives. _ferme makes callbacks that arrive after the window closes do
 * nothing. _idConversation and _premiere link later questions to the same conversation, and the
 * opening context goes out only until an exchange has gone through. Availability follows the
 * operator's Changement event, and the handler is removed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using WpfApp = System.Windows.Application;
using WpfBorder = System.Windows.Controls.Border;
using WpfButton = System.Windows.Controls.Button;
using WpfImage = System.Windows.Controls.Image;
using WpfPanel = System.Windows.Controls.StackPanel;
using WpfScroll = System.Windows.Controls.ScrollViewer;
using WpfText = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace TordaRa
{
    /// <summary>Fenêtre de l'assistant IA : questions au serveur, réponses détaillées.</summary>
    internal sealed class ChatIa
    {
        public readonly Window Fen;
        private readonly Controleur _c;
        private readonly string _contexte;
        /// <summary>
        /// Ticks every 500 ms, but only while a request is outstanding. Envoyer starts it, and it
        /// is stopped by Recu and when the window closes.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _reflexion = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500),
        };
        /// <summary>
        /// A value of 0 means a fresh conversation. Envoyer sends the current value, Recu replaces
        /// it only with a positive id from the reply, and Nouvelle resets it to 0.
        /// </summary>
        private int _idConversation;
        /// <summary>
        /// True from Envoyer until Recu. While it is set, Envoyer and Nouvelle return early and
        /// both action buttons are disabled.
        /// </summary>
        private bool _occupe;
        /// <summary>
        /// Set in Closed. Worker callbacks queued on the dispatcher check it so they don't update a
        /// window that has closed.
        /// </summary>
        private bool _ferme;
        private DateTime _depart;
        private int _points;
        private ModelesIa _modeles = new ModelesIa();
        /// <summary>
        /// An empty value means no explicit choice. OuvrirModeles then ticks _modeles.Choix
        /// instead.
        /// </summary>
        private string _profil = "";
        /// <summary>
        /// While true, Envoyer attaches _contexte to the question. Recu clears it after a
        /// successful reply, or after a failed reply that still carries a conversation id.
        /// </summary>
        private bool _premiere = true;

        /// <summary>
        /// The "as" cast returns null when no element has that name or when the element is of
        /// another type.
        /// </summary>
        private T F<T>(string nom) where T : class
        {
            return Fen.FindName(nom) as T;
        }

        public ChatIa(Controleur c, string contexte, Window proprietaire)
        {
            _c = c;
            // A null context is stored as empty, so every later Length check can skip a null test.
            _contexte = contexte ?? "";
            Fen = Ui.ChargerFenetre("ia.xaml");
            var logo = Ui.Logo();
            Fen.Icon = Ui.Icone();
            F<WpfImage>("Logo").Source = logo;
            if (proprietaire != null)
            {
                Fen.Owner = proprietaire;
                Fen.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            // A non-empty context replaces the window title.
            if (_contexte.Length > 0)
            {
                F<WpfText>("TitreIa").Text = "Assistant IA — prise en main";
            }
            Cabler();
            // Sets the initial enabled state of the input and the status banner before the window
            // is shown.
            MajDisponibilite();
        }

        public void Afficher()
        {
            // A minimized window is restored first so that Activate brings it into view.
            if (Fen.WindowState == WindowState.Minimized) Fen.WindowState = WindowState.Normal;
            Fen.Show();
            Fen.Activate();
            F<WpfTextBox>("ChampQuestion").Focus();
        }

        private void Cabler()
        {
            F<WpfButton>("BtnReduire").Click += delegate { Fen.WindowState = WindowState.Minimized; };
            F<WpfButton>("BtnAgrandir").Click += delegate
            {
                Fen.WindowState = Fen.WindowState == WindowState.Maximized
                    ? WindowState.Normal : WindowState.Maximized;
            };
            F<WpfButton>("BtnFermer").Click += delegate { Fen.Close(); };
            F<WpfButton>("BtnEnvoyer").Click += delegate { Envoyer(); };
            F<WpfButton>("BtnNouvelle").Click += delegate { Nouvelle(); };
            F<WpfButton>("BtnModele").Click += delegate { OuvrirModeles(); };
            // Entrée envoie ; Maj+Entrée saute la ligne.
            var saisie = F<WpfTextBox>("ChampQuestion");
            // PreviewKeyDown catches Return before the TextBox handles it. Marking the event
            // handled stops the newline, while Shift+Return falls through to the normal handling.
            saisie.PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
                {
                    Envoyer();
                    e.Handled = true;
                }
            };
            // Adds a 7-unit margin around the content while the window is maximized and removes it
            // when the window is restored.
            Fen.StateChanged += delegate
            {
                ((FrameworkElement)Fen.Content).Margin = Fen.WindowState == WindowState.Maximized
                    ? new Thickness(7) : new Thickness(0);
            };
            _reflexion.Tick += delegate { MajReflexion(); };
            // Queues MajDisponibilite on the window's dispatcher instead of touching controls
            // directly. Any exception from queuing is swallowed.
            Action surChangement = delegate
            {
                try { Fen.Dispatcher.BeginInvoke((Action)MajDisponibilite); }
                catch { }
            };
            _c.Operateur.Changement += surChangement;
            // Sets _ferme before unsubscribing, so callbacks still queued return early, and
            // Changement no longer reaches this window.
            Fen.Closed += delegate
            {
                _ferme = true;
                _reflexion.Stop();
                _c.Operateur.Changement -= surChangement;
            };
            // Models are requested each time the window raises Loaded, not in the constructor.
            Fen.Loaded += delegate { ChargerModeles(); };
        }

        /// <summary>La zone de saisie suit la disponibilité de l'assistant.</summary>
        private void MajDisponibilite()
        {
            // Called through the Changement event, so it can still arrive after the window has
            // closed.
            if (_ferme) return;
            var actif = _c.Operateur.IaDisponible;
            F<WpfTextBox>("ChampQuestion").IsEnabled = actif;
            F<WpfButton>("BtnModele").IsEnabled = actif;
            Reactiver();
            // When the assistant is unavailable, the error banner shows. When it is available and
            // idle, the banner is hidden. While a request is busy, the thinking banner from
            // MajReflexion stays.
            if (!actif)
            {
                Etat("L'assistant n'est plus disponible : reconnectez-vous à Bridge (Paramètres > Compte Bridge).", true);
            }
            else if (!_occupe)
            {
                F<WpfBorder>("BandeEtat").Visibility = Visibility.Collapsed;
            }
            // Espace de l'assistant, affiché s'il est connu.
            var espaceIa = _c.Operateur.Espace;
            // Shows the workspace name only when the assistant is available and the name is not
            // empty.
            F<WpfText>("EspaceIa").Text = actif && espaceIa.Length > 0 ? espaceIa : "";
        }

        private void Reactiver()
        {
            var actif = _c.Operateur.IaDisponible;
            // Sending needs both availability and no request in flight. Nouvelle only needs no
            // request in flight.
            F<WpfButton>("BtnEnvoyer").IsEnabled = actif && !_occupe;
            F<WpfButton>("BtnNouvelle").IsEnabled = !_occupe;
        }

        private void Etat(string texte, bool erreur)
        {
            var bande = F<WpfBorder>("BandeEtat");
            bande.Visibility = Visibility.Visible;
            // The erreur flag picks one set of colours for the background, border and text, and
            // the other case picks a second set.
            bande.Background = Ui.Brosse(erreur ? "#24F0605A" : "#1AF0A52A");
            bande.BorderBrush = Ui.Brosse(erreur ? "#59F0605A" : "#4DF0A52A");
            var t = F<WpfText>("TexteEtat");
            t.Text = texte;
            t.Foreground = Ui.Brosse(erreur ? "#F0605A" : "#F0C060");
        }

        private void MajReflexion()
        {
            if (!_occupe) return;
            // The dots cycle through 0, 1, 2, 3 and back to 0. Elapsed seconds appear from 5 s,
            // and the model hint is added from 20 s. For example, at 23 s with 2 dots it shows
            // "L'assistant réfléchit..  (23 s ; la première réponse …)".
            _points = (_points + 1) % 4;
            var sec = (int)(DateTime.UtcNow - _depart).TotalSeconds;
            Etat("L'assistant réfléchit" + new string('.', _points)
                + (sec >= 5 ? "  (" + sec + " s"
                    + (sec >= 20 ? " ; la première réponse du modèle local peut prendre plus d'une minute" : "")
                    + ")" : ""), false);
        }

        private void ChargerModeles()
        {
            // The model list is fetched off the UI thread. A failure is logged and replaced by an
            // empty ModelesIa, so MajModele still runs.
            ThreadPool.QueueUserWorkItem(delegate
            {
                ModelesIa m;
                try { m = _c.Operateur.Modeles(); }
                catch (Exception ex) { Journal.Ecrire("modèles de l'assistant : " + ex.Message); m = new ModelesIa(); }
                try
                {
                    Fen.Dispatcher.BeginInvoke((Action)delegate
                    {
                        // Drops the result if the window closed while the fetch was running.
                        if (_ferme) return;
                        _modeles = m;
                        MajModele();
                    });
                }
                catch { }
            });
        }

        private void MajModele()
        {
            var bouton = F<WpfButton>("BtnModele");
            // The model picker is shown only when _modeles.Local is true.
            bouton.Visibility = _modeles.Local ? Visibility.Visible : Visibility.Collapsed;
            F<WpfText>("TexteModele").Text =
                "Modèle : " + Ia.LibelleChoix(_modeles, _profil) + "  ▾";
        }

        private void OuvrirModeles()
        {
            var liste = F<WpfPanel>("ListeModeles");
            liste.Children.Clear();
            // Decides which profile gets the check mark: the user's pick if there is one,
            // otherwise the server's Choix.
            var retenu = string.IsNullOrEmpty(_profil) ? _modeles.Choix : _profil;
            // Each profile becomes a menu button. A profile that is not both Actif and Installe is
            // disabled and labelled "(indisponible)".
            foreach (ModeleIa profil in _modeles.Profils)
            {
                var ligne = new WpfPanel();
                ligne.Children.Add(new WpfText
                {
                    Text = (profil.Profil == retenu ? "✓ " : "") + profil.Libelle
                        + (profil.Actif && profil.Installe ? "" : "  (indisponible)"),
                    FontWeight = FontWeights.SemiBold,
                });
                if (profil.Description.Length > 0)
                {
                    ligne.Children.Add(new WpfText
                    {
                        Text = profil.Description,
                        Foreground = Ui.Brosse("#93A3B6"),
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                    });
                }
                var bouton = new WpfButton
                {
                    Content = ligne,
                    Style = (Style)Fen.FindResource("ItemMenu"),
                    IsEnabled = profil.Actif && profil.Installe,
                };
                AutomationProperties.SetName(bouton, "Modèle " + profil.Libelle);
                // The foreach variable is fresh on each iteration in C# 5 and later, so each
                // handler keeps its own profile.
                bouton.Click += delegate
                {
                    _profil = profil.Profil;
                    F<System.Windows.Controls.Primitives.Popup>("PopupModeles").IsOpen = false;
                    MajModele();
                };
                liste.Children.Add(bouton);
            }
            // With no profiles, the list stays empty and the popup does not open.
            if (liste.Children.Count > 0)
            {
                F<System.Windows.Controls.Primitives.Popup>("PopupModeles").IsOpen = true;
            }
        }

        private void Nouvelle()
        {
            // Ignored while a request is pending, because its reply would otherwise write the old
            // conversation id back into _idConversation after the reset.
            if (_occupe) return;
            // Envoyer will then send id 0, and the context is attached again because _premiere is
            // reset.
            _idConversation = 0;
            _premiere = true;
            F<WpfPanel>("Messages").Children.Clear();
            F<WpfText>("Invite").Visibility = Visibility.Visible;
            F<WpfBorder>("BandeEtat").Visibility = Visibility.Collapsed;
            F<WpfText>("TexteQuota").Text = "";
            MajDisponibilite();
            F<WpfTextBox>("ChampQuestion").Focus();
        }

        private void Envoyer()
        {
            if (_occupe || !_c.Operateur.IaDisponible) return;
            var saisie = F<WpfTextBox>("ChampQuestion");
            // The input is truncated to Ia.MaxQuestion. If the result is empty, nothing is sent
            // and the box is left as it is.
            var question = Ia.Tronquer(saisie.Text, Ia.MaxQuestion);
            if (question.Length == 0) return;
            // The context is attached only to the first question of a conversation.
            var contexteEnvoye = _premiere ? _contexte : "";
            var enVoyage = Ia.Preparer(question, contexteEnvoye);
            // Locals are captured for the worker so it uses the values from the moment of sending,
            // even if _profil changes meanwhile.
            var conversation = _idConversation;
            var profil = _profil;
            // The user bubble shows the context on its own, trimmed and without its outer
            // brackets. For example, "[Poste A]\n" becomes "Poste A".
            F<WpfText>("Invite").Visibility = Visibility.Collapsed;
            // Bulle de l'utilisateur, contexte affiché à part.
            AjouterBulle("Vous", question,
                contexteEnvoye.Length > 0 ? contexteEnvoye.Trim().TrimStart('[').TrimEnd(']') : "",
                "moi");
            saisie.Text = "";
            // The busy state is set before the worker is queued, so a second Return press is
            // ignored.
            _occupe = true;
            _depart = DateTime.UtcNow;
            _points = 0;
            Reactiver();
            // Shows the banner right away instead of waiting for the first 500 ms tick.
            MajReflexion();
            _reflexion.Start();
            ThreadPool.QueueUserWorkItem(delegate
            {
                ReponseIa r;
                try
                {
                    // A thrown exception is logged by type name only and turned into a reply from
                    // Ia.AnalyserChat(0, ""), so Recu always receives a ReponseIa.
                    r = _c.Operateur.Question(enVoyage, conversation, profil);
                }
                catch (Exception ex)
                {
                    Journal.Ecrire("assistant IA : " + ex.GetType().Name);
                    r = Ia.AnalyserChat(0, "");
                }
                // The reply is always handled on the UI thread. An exception from queuing it is
                // swallowed.
                try { Fen.Dispatcher.BeginInvoke((Action)delegate { Recu(r); }); }
                catch { }
            });
        }

        private void Recu(ReponseIa r)
        {
            // After close, the reply is discarded without touching controls.
            if (_ferme) return;
            _occupe = false;
            _reflexion.Stop();
            F<WpfBorder>("BandeEtat").Visibility = Visibility.Collapsed;
            // A reply without a positive id keeps the current conversation.
            if (r.IdConversation > 0) _idConversation = r.IdConversation;
            if (r.Ok)
            {
                _premiere = false;
                // Details are encoded as "type|text". AjouterBulle splits them at the first '|',
                // so the text itself may contain '|'.
                var details = new List<string>();
                foreach (var alerte in r.Alertes)
                {
                    details.Add("alerte|" + alerte);
                }
                var props = Ia.LignePropositions(r.Propositions);
                if (props.Length > 0)
                {
                    // Propositions : affichées en vert sous la réponse.
                    details.Add("proposition|" + props);
                }
                var mentions = Ia.LigneMentions(r);
                if (mentions.Length > 0)
                {
                    details.Add("mention|" + mentions);
                }
                AjouterBulle("Assistant", r.Texte, "", "assistant", details);
            }
            else
            {
                // A failed reply of genre Autre with a conversation id means the conversation
                // exists, so the context is not sent again.
                if (r.Genre == GenreIa.Autre && r.IdConversation > 0)
                {
                    // Conversation retrouvée mais réponse ratée : le contexte est passé.
                    _premiere = false;
                }
                AjouterBulle("Assistant", r.Erreur, "", "erreur");
            }
            // Only a non-empty quota line replaces the one already shown.
            var quota = Ia.LigneQuota(r);
            if (quota.Length > 0) F<WpfText>("TexteQuota").Text = quota;
            MajDisponibilite();
            // Focus is given only when the field is enabled, which MajDisponibilite has just
            // decided.
            if (_c.Operateur.IaDisponible) F<WpfTextBox>("ChampQuestion").Focus();
        }

        /// <summary>
        /// Texte sélectionnable et copiable : une TextBox en lecture seule stylée
        /// comme un TextBlock. La molette continue de faire défiler le fil des
        /// réponses lorsqu'elle passe sur une bulle.
        /// </summary>
        private WpfTextBox TexteCopiable(string texte, string couleur, double taille, FontWeight? poids = null)
        {
            var t = new WpfTextBox
            {
                Text = texte,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = Ui.Brosse(couleur),
                FontSize = taille,
                Padding = new Thickness(0),
                Cursor = Cursors.IBeam,
                FocusVisualStyle = null,
                SelectionBrush = Ui.Brosse("#8011C562"),
            };
            // The optional weight is applied only when given, and the default weight is kept
            // otherwise.
            if (poids != null) t.FontWeight = poids.Value;
            // Souris dessus : la molette fait défiler le fil, pas le texte.
            t.PreviewMouseWheel += delegate(object s, MouseWheelEventArgs e)
            {
                // Scrolls the message thread by the opposite of the wheel delta. For example, one
                // notch down (Delta −120) raises the offset by 120. Marking the event handled
                // stops the TextBox from consuming it.
                var scroll = F<WpfScroll>("DefilementMessages");
                scroll.ScrollToVerticalOffset(scroll.VerticalOffset - e.Delta);
                e.Handled = true;
            };
            return t;
        }

        private void AjouterBulle(string de, string texte, string contexte, string genre,
            List<string> details = null)
        {
            // Genre "moi" marks the user's bubble and "erreur" marks a failure. Any other value is
            // styled as the assistant.
            var moi = genre == "moi";
            var erreur = genre == "erreur";
            // User bubbles sit on the right with a 60-unit left margin, and the others sit on the
            // left with a 60-unit right margin.
            var bulle = new System.Windows.Controls.Border
            {
                Background = Ui.Brosse(moi ? "#1F11C562" : erreur ? "#24F0605A" : "#1AFFFFFF"),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 8, 12, 9),
                Margin = new Thickness(moi ? 60 : 0, 0, moi ? 0 : 60, 10),
                HorizontalAlignment = moi ? System.Windows.HorizontalAlignment.Right
                    : System.Windows.HorizontalAlignment.Left,
            };
            var pile = new WpfPanel();
            pile.Children.Add(new WpfText
            {
                Text = de,
                FontSize = 11.5,
                Foreground = Ui.Brosse(moi ? "#11C562" : erreur ? "#F0605A" : "#93A3B6"),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 2),
            });
            pile.Children.Add(TexteCopiable(texte, erreur ? "#F6B0AC" : "#EAF1F8", 14));
            if (contexte.Length > 0)
            {
                pile.Children.Add(new WpfText
                {
                    Text = contexte,
                    FontSize = 11.5,
                    Foreground = Ui.Brosse("#93A3B6"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0),
                });
            }
            if (details != null)
            {
                foreach (var detail in details)
                {
                    // Every detail built in Recu contains '|'. Text before it picks the style:
                    // "alerte" gets a warning prefix and its own colour, "proposition" gets
                    // another colour, and any other type uses the muted colour.
                    var cut = detail.IndexOf('|');
                    var type = detail.Substring(0, cut);
                    var note = detail.Substring(cut + 1);
                    var t = TexteCopiable(type == "alerte" ? "⚠ " + note : note,
                        type == "alerte" ? "#F0C060"
                            : type == "proposition" ? "#7FE3A8" : "#93A3B6", 12.5);
                    t.Margin = new Thickness(0, 6, 0, 0);
                    pile.Children.Add(t);
                }
            }
            bulle.Child = pile;
            F<WpfPanel>("Messages").Children.Add(bulle);
            // Each new bubble scrolls the thread to the bottom.
            F<WpfScroll>("DefilementMessages").ScrollToEnd();
        }
    }
}
