using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TordaRa {
    // Envoi et réception de fichiers pendant une session à distance.
    //
    // Les fichiers passent par le canal de session en morceaux de 48 koctets numérotés, dans une fenêtre de
    // 8 morceaux en vol. Chaque morceau n'est libéré de la fenêtre que quand son accusé est revenu.
    internal sealed class Transferts {

        /// <summary>
        /// A frame carries a 7-byte header plus at most this many bytes. A 100 000-byte file goes
        /// out in 3 chunks: 49152, 49152 and 1696 bytes.
        /// </summary>
        public const int Morceau = 48 * 1024;
        public const int Fenetre = 8;
        /// <summary>
        /// The 2L makes the product a long, which an int constant cannot hold. At 48 KiB per chunk,
        /// 2 GiB is about 43 691 chunks, so the chunk counter and Total fit easily.
        /// </summary>
        public const long TailleMax = 2L * 1024 * 1024 * 1024;

        private readonly ICanalFichiers _canal;
        private readonly Dictionary<int, Transfert> _t = new Dictionary<int, Transfert>();
        private int _dernierId;

        // L'agent numérote ses transferts pairs, la visionneuse impairs : pas de collision quand les deux
        // s'échangent des fichiers dans la même session.
        public Transferts(ICanalFichiers canal, bool visionneuse)
        {
            _canal = canal;
            // Each new id adds 2, so the first agent id is 2 and the first viewer id is 1.
            _dernierId = visionneuse ? -1 : 0;
        }

        // Le contact concerné par les transferts qu'on crée.
        public string Contact = "";

        public event Action<Transfert> Offre;     // le destinataire reçoit une demande
        public event Action<Transfert> Change;    // avancement ou état d'un transfert

        private void Signaler(Transfert t)
        { var h = Change; if (h != null) { try { h(t); } catch { } } }

        public List<Transfert> Liste()
        { lock (_t) return new List<Transfert>(_t.Values); }

        private Transfert Trouver(int id)
        { lock (_t) { Transfert t; return _t.TryGetValue(id, out t) ? t : null; } }

        private static Dictionary<string, object> Message(string type, int id)
        {
            var m = new Dictionary<string, object>();
            m["t"] = type; m["id"] = id; return m;
        }

        // Transforme un nom envoyé par un pair en nom de fichier sûr : pas de chemin, pas de caractère
        // interdit, pas de nom réservé.
        public static string NomSur(string nom)
        {
            var n = nom ?? "";
            // This keeps only what follows the last slash or backslash, so "..\\x.txt" becomes
            // "x.txt".
            int i = n.LastIndexOfAny(new char[] { '\\', '/' });
            if (i >= 0) n = n.Substring(i + 1);
            foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            // After trimming, a name like ".." or "  " is empty and becomes "fichier" below.
            n = n.Trim(new char[] { ' ', '.' });
            if (n.Length > 120) n = n.Substring(0, 120);
            if (n.Length == 0) return "fichier";
            // The reserved-name check runs on the part before the first dot, so "con.txt" becomes
            // "_con.txt".
            var bas = n.Split('.')[0].ToUpperInvariant();   // CON, PRN, AUX, NUL, COM1..9, LPT1..9
            if (bas == "CON" || bas == "PRN" || bas == "AUX" || bas == "NUL" ||
                (bas.Length == 4 && (bas.StartsWith("COM") || bas.StartsWith("LPT")) && bas[3] >= '1' && bas[3] <= '9'))
                n = "_" + n;
            return n;
        }

        // Choisit un nom libre dans un dossier, sans écraser un fichier existant.
        public static string CheminLibre(string dossier, string nom)
        {
            // This does nothing if the folder already exists.
            Directory.CreateDirectory(dossier);
            nom = NomSur(nom);
            string chemin = Path.Combine(dossier, nom);
            string radical = Path.GetFileNameWithoutExtension(nom), ext = Path.GetExtension(nom);
            // "rapport.pdf" becomes "rapport (2).pdf", then "(3)" and so on. After "(999)" that
            // path is returned even if it exists, and the CreateNew in Accepter then fails rather
            // than overwrite it.
            for (int i = 2; File.Exists(chemin) && i < 1000; i++)
                chemin = Path.Combine(dossier, radical + " (" + i + ")" + ext);
            return chemin;
        }

        // Envoi d'un fichier local. Retourne le transfert ; la lecture et l'envoi démarrent quand l'autre
        // pair a accepté. Lève si le fichier est inutilisable.
        public Transfert Proposer(string chemin)
        {
            var fi = new FileInfo(chemin);
            if (!fi.Exists) throw new IOException("Fichier introuvable.");
            if (fi.Length > TailleMax) throw new IOException("Fichier trop volumineux (2 Go au plus).");
            // The peer only ever gets the cleaned name and the size. The local path stays here.
            var t = new Transfert { Nom = NomSur(fi.Name), Chemin = chemin, Taille = fi.Length,
                Sens = SensTransfert.Envoi, Contact = Contact };
            lock (_t)
            {
                // Numéros pairs côté agent, impairs côté visionneuse : plus de collision possible.
                _dernierId += 2; if (_dernierId > 65000) _dernierId = _dernierId % 2 == 0 ? 2 : 1;
                t.Id = _dernierId;
                _t[t.Id] = t;
            }
            // At most 8 chunks are in flight without an acknowledgement. Each f_ack frees one
            // slot.
            t.Fenetre = new SemaphoreSlim(Fenetre, Fenetre);
            t.Arret = new CancellationTokenSource();
            var m = Message("f_offre", t.Id);
            m["nom"] = t.Nom; m["taille"] = t.Taille;
            // The offer is sent only after the transfer is in _t, so a quick f_oui finds it.
            _canal.Texte(m);
            Signaler(t);
            return t;
        }

        // L'autre pair a dit oui : on lit le fichier morceau par morceau et on poursuit dans la fenêtre.
        private async Task Envoyer(Transfert t)
        {
            try
            {
                using (var flux = new FileStream(t.Chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var b = new byte[Morceau];
                    uint n = 0;
                    while (t.Etat == EtatTransfert.EnCours)
                    {
                        int lu = flux.Read(b, 0, Morceau);
                        if (lu <= 0) break;
                        // Cancelling Arret from Liberer throws OperationCanceledException here. It
                        // is ignored below because Echouer has already set the state.
                        await t.Fenetre.WaitAsync(t.Arret.Token);
                        // The state may have changed while waiting for a slot.
                        if (t.Etat != EtatTransfert.EnCours) return;
                        // Frame layout: byte 0 is the type 2, bytes 1-2 the id, bytes 3-6 the
                        // chunk number, all big-endian. Id 300 gives 0x01, 0x2C.
                        var trame = new byte[7 + lu];
                        trame[0] = 2;
                        trame[1] = (byte)(t.Id >> 8); trame[2] = (byte)t.Id;
                        trame[3] = (byte)(n >> 24); trame[4] = (byte)(n >> 16); trame[5] = (byte)(n >> 8); trame[6] = (byte)n;
                        Buffer.BlockCopy(b, 0, trame, 7, lu);
                        await _canal.Trame(trame);
                        t.Fait += lu; n++;
                        Signaler(t);
                    }
                    // Acks can arrive before Total is known. EnvoiFini keeps VerifierFinEnvoi from
                    // finishing early.
                    t.Total = (int)n; t.EnvoiFini = true;
                }
                if (t.Etat == EtatTransfert.EnCours)
                {
                    _canal.Texte(Message("f_fin", t.Id));
                    // If every ack came back before this point, the transfer ends here. Otherwise
                    // the last f_ack ends it.
                    VerifierFinEnvoi(t);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Echouer(t, "Envoi interrompu : " + ex.Message, true); }
        }

        private void VerifierFinEnvoi(Transfert t)
        {
            // Acquittes is incremented with Interlocked on the thread that handles acks. Both that
            // thread and the sending task call this, so the check and the change share Echouer's lock.
            lock (t)
            if (t.EnvoiFini && Volatile.Read(ref t.Acquittes) >= t.Total && t.Etat == EtatTransfert.EnCours)
            {
                t.Fait = t.Taille; t.Etat = EtatTransfert.Termine; Liberer(t); Signaler(t);
                Journal.Ecrire("fichier envoyé (" + t.Taille + " octets)");
            }
        }

        // On accepte une offre reçue : le fichier est créé à l'emplacement choisi et l'expéditeur prévenu.
        public void Accepter(int id, string chemin)
        {
            var t = Trouver(id);
            if (t == null || t.Sens != SensTransfert.Reception || t.Etat != EtatTransfert.Attente) return;
            try
            {
                // CreateNew fails if the file already exists. Chemin is set only once the file is
                // ours, so Echouer never deletes a file that was already there.
                t.Flux = new FileStream(chemin, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                t.Chemin = chemin;
            }
            catch (Exception ex) { Echouer(t, "Enregistrement impossible : " + ex.Message, true); return; }
            t.Etat = EtatTransfert.EnCours;
            _canal.Texte(Message("f_oui", id));
            // An empty file gets no frames, so it is finished at once.
            if (t.Taille == 0) Terminer(t);
            Signaler(t);
        }

        // On refuse une offre reçue.
        public void Refuser(int id)
        {
            var t = Trouver(id);
            if (t == null || t.Sens != SensTransfert.Reception || t.Etat != EtatTransfert.Attente) return;
            t.Etat = EtatTransfert.Refuse;
            _canal.Texte(Message("f_non", id));
            Signaler(t);
        }

        // Fin du fichier reçu entièrement : on le ferme et on considère le transfert comme terminé.
        private void Terminer(Transfert t)
        {
            try { if (t.Flux != null) { t.Flux.Dispose(); t.Flux = null; } } catch { }
            t.Fait = t.Taille; t.Etat = EtatTransfert.Termine; Signaler(t);
            Journal.Ecrire("fichier reçu (" + t.Taille + " octets)");
        }

        // Arrêt demandé d'un côté ou de l'autre. Le fichier partiel est jeté s'il était reçu.
        public void Annuler(int id)
        {
            var t = Trouver(id);
            if (t == null || t.Fini) return;
            Echouer(t, "", true, EtatTransfert.Annule);
        }

        // Le transfert s'arrête. On prévient le pair si demandé.
        private void Echouer(Transfert t, string raison, bool prevenir, EtatTransfert etat = EtatTransfert.Erreur)
        {
            // Under the lock only the first caller changes the state and notifies. Later calls see
            // Fini and return.
            lock (t)
            {
                if (t.Fini) return;
                t.Etat = etat; t.Erreur = raison;
                Liberer(t);
            }
            if (prevenir) _canal.Texte(Message("f_stop", t.Id));
            // Only the receiving side deletes its file. A sent file is left untouched.
            if (t.Sens == SensTransfert.Reception && t.Chemin.Length > 0)
            {
                try { File.Delete(t.Chemin); } catch { }
            }
            Signaler(t);
        }

        private void Liberer(Transfert t)
        {
            try { if (t.Arret != null) t.Arret.Cancel(); } catch { }
            try { if (t.Flux != null) { t.Flux.Dispose(); t.Flux = null; } } catch { }
        }

        // Le canal de session est tombé : tout ce qui est en cours s'arrête.
        public void ToutAbandonner(string raison)
        {
            // The peer is not told, because the channel is down.
            foreach (var t in Liste()) if (!t.Fini) Echouer(t, raison, false);
        }

        // Traite une lettre texte de protocole (offre, réponses, acquittements).
        public void TraiterTexte(Dictionary<string, object> m)
        {
            var type = Json.Chaine(m, "t");
            int id = (int)Json.Nombre(m, "id");
            // Ids must fit the 16-bit frame field, and 0 is never used.
            if (id < 1 || id > 65535) return;
            if (type == "f_offre")
            {
                long taille = (long)Json.Nombre(m, "taille");
                var cb = Offre;
                lock (_t)
                {
                    if (_t.ContainsKey(id)) return;     // numéro déjà vu : lettre en double, on ignore
                }
                var t = new Transfert { Id = id, Nom = NomSur(Json.Chaine(m, "nom")),
                    Taille = Math.Max(0, Math.Min(TailleMax, taille)), Sens = SensTransfert.Reception,
                    Contact = Contact };
                lock (_t) _t[id] = t;
                // With no handler, the offer is refused at once so the sender doesn't wait
                // forever.
                if (cb == null) { Refuser(id); return; }   // personne ne propose : refus
                Signaler(t);
                try { cb(t); } catch (Exception ex) { Journal.Ecrire("offre de fichier non présentée : " + ex.Message); Refuser(id); }
                return;
            }
            var tr = Trouver(id);
            if (tr == null) return;
            switch (type)
            {
                case "f_oui":                           // l'offre est acceptée : on envoie
                    if (tr.Sens == SensTransfert.Envoi && tr.Etat == EtatTransfert.Attente)
                    { tr.Etat = EtatTransfert.EnCours; Signaler(tr); Task.Run(() => Envoyer(tr)); }
                    break;
                case "f_non":                           // l'offre est refusée
                    if (tr.Sens == SensTransfert.Envoi && tr.Etat == EtatTransfert.Attente)
                    { tr.Etat = EtatTransfert.Refuse; Signaler(tr); }
                    break;
                case "f_ack":                           // le morceau n est arrivé : on avance
                    if (tr.Sens == SensTransfert.Envoi && tr.Etat == EtatTransfert.EnCours)
                    { Interlocked.Increment(ref tr.Acquittes); try { tr.Fenetre.Release(); } catch (SemaphoreFullException) { } VerifierFinEnvoi(tr); }
                    break;
                case "f_fin":                           // l'expéditeur a envoyé le dernier morceau
                    // A complete file was already finished by TraiterTrame, so only a short file
                    // reaches the failure.
                    if (tr.Sens == SensTransfert.Reception && tr.Etat == EtatTransfert.EnCours && tr.Fait != tr.Taille)
                        Echouer(tr, "Fichier incomplet.", true);
                    break;
                case "f_stop":
                    // The peer started the stop, so it is not told back.
                    if (!tr.Fini) Echouer(tr, tr.Sens == SensTransfert.Envoi ? "Refusé ou interrompu par le destinataire." : "Interrompu par l'expéditeur.", false);
                    break;
            }
        }

        // Un morceau de fichier est arrivé : on l'écrit s'il est dans l'ordre, et on acquitte.
        public void TraiterTrame(byte[] trame)
        {
            if (trame.Length < 7 || trame[0] != 2) return;
            int id = (trame[1] << 8) | trame[2];
            uint n = ((uint)trame[3] << 24) | ((uint)trame[4] << 16) | ((uint)trame[5] << 8) | trame[6];
            var t = Trouver(id);
            if (t == null || t.Sens != SensTransfert.Reception || t.Etat != EtatTransfert.EnCours || t.Flux == null) return;
            // Chunks must arrive strictly in order. A gap or a repeat ends the transfer, and
            // nothing is resent.
            if (n != t.Attendu) { Echouer(t, "Morceau hors séquence.", true); return; }
            int lg = trame.Length - 7;
            if (t.Fait + lg > t.Taille) { Echouer(t, "Plus de données que prévu.", true); return; }
            lock (t)
            {
                // Echouer may have closed Flux since the checks above.
                if (t.Flux == null || t.Fini) return;
                try { t.Flux.Write(trame, 7, lg); }
                catch (Exception ex) { Echouer(t, "Écriture impossible : " + ex.Message, true); return; }
                t.Fait += lg; t.Attendu++;
            }
            var m = Message("f_ack", id); m["n"] = n;
            _canal.Texte(m);
            // Completion comes from the byte count reaching the announced size, not from f_fin.
            if (t.Fait == t.Taille) Terminer(t); else Signaler(t);
        }
    }
}
