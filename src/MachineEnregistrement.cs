/*
 * Tracks, for each channel key sp, a pending consent request with its deadline, and the set of
 * channels the local user has accepted. Demander opens a request through the effects interface,
 * Accord settles it with the user's answer, and Tick refuses any request whose deadline has
 * passed. VisionneuseParue and FinDeSession drop requests and grants without sending any message.
 * Every other outcome is logged and answered with a message built by Message. All state sits
 * behind one lock, and the effect calls in Demander, Accord and Tick run while the lock is held.
 */
using System;
using System.Collections.Generic;

namespace TordaRa
{
    // SUPP-JALRODEX-FONCT-00066 S3 : consentement local a l'enregistrement, par canal.
    // L'utilisateur du poste accepte ou refuse ; sans reponse en DelaiAccordS s,
    // c'est un refus.
    internal sealed class MachineEnregistrement
    {
        public const int DelaiAccordS = 30;

        readonly IEnregistrementEffets _e;
        readonly object _verrou = new object();
        /// <summary>
        /// Maps a channel to its deadline in milliseconds on the caller's clock. No path lets a
        /// channel be both pending here and accepted in _enregistres.
        /// </summary>
        readonly Dictionary<string, long> _attente = new Dictionary<string, long>();
        readonly HashSet<string> _enregistres = new HashSet<string>();

        public MachineEnregistrement(IEnregistrementEffets effets)
        {
            _e = effets;
        }

        // S'annonce seulement reglage actif ET hote du mode service.
        public static bool DoitAnnoncer(bool reglageActif, bool modeService)
        { return reglageActif && modeService; }

        public static Dictionary<string, object> Message(string sp, bool ok)
        {
            var m = new Dictionary<string, object>();
            m["t"] = "enr"; m["sp"] = sp; m["ok"] = ok;
            return m;
        }

        public bool EstEnregistre
        {
            // True as soon as any one channel has accepted.
            get { lock (_verrou) { return _enregistres.Count > 0; } }
        }

        public void Demander(string sp, long maintenantMs)
        {
            if (string.IsNullOrEmpty(sp)) return;
            bool affiche;
            lock (_verrou)
            {
                // Deja en attente ou deja accorde : rien a redemander.
                if (_attente.ContainsKey(sp) || _enregistres.Contains(sp)) return;
                // Example: a request at 10 000 ms expires at 40 000 ms.
                _attente[sp] = maintenantMs + (DelaiAccordS * 1000L);
                // An exception from the display is treated the same as a prompt that could not be
                // shown.
                try { affiche = _e.DemanderAccord(sp); }
                catch { affiche = false; }
                // Demande impossible a afficher : refus immediat.
                if (!affiche)
                {
                    _attente.Remove(sp);
                    _e.Journal("enregistrement refusé (accord non affichable) pour " + sp);
                    _e.Envoyer(Message(sp, false));
                }
            }
        }

        public void Accord(string sp, bool oui, long maintenantMs)
        {
            lock (_verrou)
            {
                // An answer for a channel that is no longer pending is ignored, for example after
                // expiry or a second answer.
                if (!_attente.Remove(sp)) return;
                _e.Fermer(sp);
                if (oui) _enregistres.Add(sp);
                _e.Journal("enregistrement " + (oui ? "accepté" : "refusé") + " par l'utilisateur du poste pour " + sp);
                _e.Envoyer(Message(sp, oui));
            }
        }

        public void Tick(long maintenantMs)
        {
            List<string> expires = null;
            lock (_verrou)
            {
                foreach (var kv in _attente)
                    if (maintenantMs >= kv.Value) (expires = expires ?? new List<string>()).Add(kv.Key);
                if (expires != null)
                    foreach (var sp in expires)
                    {
                        _attente.Remove(sp);
                        _e.Fermer(sp);
                        _e.Journal("enregistrement refusé (pas de réponse en " + DelaiAccordS + " s) pour " + sp);
                        _e.Envoyer(Message(sp, false));
                    }
            }
        }

        // La visionneuse du canal est apparue : la demande et l'accord du canal tombent.
        public void VisionneuseParue(string sp)
        {
            bool avaitDemande;
            lock (_verrou)
            {
                // The prompt is closed only if a request was pending. Any grant is removed
                // silently.
                avaitDemande = _attente.Remove(sp);
                _enregistres.Remove(sp);
                if (avaitDemande) _e.Fermer(sp);
            }
        }

        // Fin de session : toutes les demandes et tous les accords tombent.
        public void FinDeSession()
        {
            List<string> tombes;
            lock (_verrou)
            {
                // The keys are copied under the lock, and the prompts are closed after the lock is
                // released.
                tombes = new List<string>(_attente.Keys);
                _attente.Clear();
                _enregistres.Clear();
            }
            foreach (var sp in tombes) _e.Fermer(sp);
        }
    }
}
