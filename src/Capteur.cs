using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TordaRa
{
    /// <summary>L'écran du poste tel que la personne devant le voit : moniteurs, capture et JPEG.</summary>
    internal static class Capteur
    {
        public const int QualiteJpeg = 70;
        private static ImageCodecInfo _codecJpeg;

        /// <summary>Vrai quand le bureau interactif se voit et se capture ; faux écran verrouillé
        /// (bureau « Winlogon ») ou sans affichage.</summary>
        public static bool BureauAccessible()
        {
            try { return BureauEntreeNormal(); }
            // Sans user32 (Mono/X11), un affichage ouvert suffit.
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            catch (Exception) { return false; }
            try { return Screen.AllScreens.Length > 0; }
            catch (Exception) { return false; }
        }

        private static bool BureauEntreeNormal()
        {
            // L'écran verrouillé et les invites de sécurité sont sur le bureau « Winlogon », que la
            // session de l'utilisateur ne peut pas ouvrir.
            IntPtr bureau = Native.OpenInputDesktop(0, false, Native.DESKTOP_READOBJECTS);
            if (bureau == IntPtr.Zero) return false;
            try
            {
                var nom = new byte[256];
                uint besoin;
                if (!Native.GetUserObjectInformation(bureau, Native.UOI_NAME, nom, (uint)nom.Length, out besoin)) return false;
                return Encoding.Unicode.GetString(nom).TrimEnd('\0').Equals("Default", StringComparison.OrdinalIgnoreCase);
            }
            finally { Native.CloseDesktop(bureau); }
        }

        /// <summary>Les moniteurs du poste, dans l'ordre de Screen.AllScreens.</summary>
        public static List<EcranDistant> Ecrans()
        {
            var liste = new List<EcranDistant>();
            Screen[] ecrans = Screen.AllScreens;
            for (int i = 0; i < ecrans.Length; i++)
            {
                // « \\.\DISPLAY1 » sous Windows : seul « DISPLAY1 » parle à l'opérateur.
                string nom = ecrans[i].DeviceName ?? "";
                if (nom.StartsWith(@"\\.\")) nom = nom.Substring(4);
                liste.Add(new EcranDistant { Indice = i, Largeur = ecrans[i].Bounds.Width, Hauteur = ecrans[i].Bounds.Height, Principal = ecrans[i].Primary, Nom = nom });
            }
            return liste;
        }

        /// <summary>Indice du moniteur principal (0 s'il n'y en a pas).</summary>
        public static int Principal()
        {
            Screen[] ecrans = Screen.AllScreens;
            for (int i = 0; i < ecrans.Length; i++) if (ecrans[i].Primary) return i;
            return 0;
        }

        /// <summary>Rectangle du moniteur sur le bureau virtuel ; un indice disparu donne le principal.</summary>
        public static Rectangle Limites(int moniteur)
        {
            Screen[] ecrans = Screen.AllScreens;
            return moniteur >= 0 && moniteur < ecrans.Length ? ecrans[moniteur].Bounds : Screen.PrimaryScreen.Bounds;
        }

        /// <summary>Capture d'un moniteur, avec les empreintes de ses tuiles.</summary>
        public static Cliche Saisir(int moniteur)
        {
            Rectangle r = Limites(moniteur);
            var image = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppRgb);
            try
            {
                using (Graphics g = Graphics.FromImage(image)) g.CopyFromScreen(r.X, r.Y, 0, 0, r.Size);
                var pixels = new int[r.Width * r.Height];
                BitmapData d = image.LockBits(new Rectangle(0, 0, r.Width, r.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                try
                {
                    for (int y = 0; y < r.Height; y++) Marshal.Copy(d.Scan0 + y * d.Stride, pixels, y * r.Width, r.Width);
                }
                finally { image.UnlockBits(d); }
                return new Cliche(image, EncodeurZones.EmpreintesTuiles(pixels, r.Width, r.Height));
            }
            catch
            {
                image.Dispose();
                throw;
            }
        }

        public static byte[] Jpeg(Bitmap image)
        {
            if (_codecJpeg == null)
                foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
                    if (c.FormatID == ImageFormat.Jpeg.Guid) _codecJpeg = c;
            using (var parametres = new EncoderParameters(1))
            using (var flux = new MemoryStream())
            {
                parametres.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)QualiteJpeg);
                image.Save(flux, _codecJpeg, parametres);
                return flux.ToArray();
            }
        }

        /// <summary>Une image d'un moniteur : l'image, ses empreintes, et ses JPEG entier ou par tuile.</summary>
        internal sealed class Cliche : IDisposable
        {
            public readonly Bitmap Image;
            public readonly ulong[] Empreintes;

            public Cliche(Bitmap image, ulong[] empreintes) { Image = image; Empreintes = empreintes; }

            public int Largeur { get { return Image.Width; } }
            public int Hauteur { get { return Image.Height; } }

            public byte[] Jpeg() { return Capteur.Jpeg(Image); }

            public byte[] Tuile(int x, int y, int l, int h)
            {
                using (Bitmap t = Image.Clone(new Rectangle(x, y, l, h), Image.PixelFormat)) return Capteur.Jpeg(t);
            }

            public void Dispose() { Image.Dispose(); }
        }
    }

    /// <summary>Partage d'écran, saisie et presse-papier, visionneuse par visionneuse : chacune a son
    /// encodeur (ses empreintes, ses images complètes), son moniteur et sa fenêtre de trames en vol.</summary>
    internal sealed class PartageEcran
    {
        /// <summary>Trames envoyées à une visionneuse et pas encore accusées (ack) : au-delà, on attend.</summary>
        public const int TramesEnVol = 2;
        public const int IntervalleMs = 80;

        private sealed class Visionneur
        {
            public string Sp = "";
            public readonly EncodeurZones Encodeur = new EncodeurZones();
            public int Moniteur;
            public uint Numero;
            public readonly HashSet<uint> EnVol = new HashSet<uint>();
            public bool Cle;
            public bool Verrouille;
            public readonly HashSet<int> Touches = new HashSet<int>();
        }

        private readonly Action<string, byte[]> _envoyerTrame;
        private readonly Action<string, Dictionary<string, object>> _envoyer;
        private readonly object _verrou = new object();
        private readonly Dictionary<string, Visionneur> _visionneurs = new Dictionary<string, Visionneur>();
        private readonly AutoResetEvent _reveil = new AutoResetEvent(false);
        private readonly System.Diagnostics.Stopwatch _chrono = System.Diagnostics.Stopwatch.StartNew();
        private Thread _fil;
        private volatile bool _arret;
        private string _presseDebut = "";
        private readonly object _verrouPresse = new object();
        private volatile Control _presse;
        private string _dernierSignal = "";

        public PartageEcran(Action<string, byte[]> envoyerTrame, Action<string, Dictionary<string, object>> envoyer)
        {
            _envoyerTrame = envoyerTrame;
            _envoyer = envoyer;
        }

        /// <summary>Une visionneuse vient d'être autorisée : ses moniteurs, puis ses trames.</summary>
        public void Ajouter(string sp)
        {
            Visionneur v;
            bool premier;
            lock (_verrou)
            {
                if (_arret) return;
                premier = _visionneurs.Count == 0;
                v = new Visionneur { Sp = sp };
                try { v.Moniteur = Capteur.Principal(); } catch (Exception) { }
                _visionneurs[sp] = v;
                if (_fil == null)
                {
                    _fil = new Thread(Boucle) { IsBackground = true, Name = "PartageEcran" };
                    _fil.Start();
                }
            }
            // Le presse-papier du début de la session : ce qui en diffère a été copié pendant la session.
            if (premier) _presseDebut = LirePresse();
            _envoyer(sp, Moniteurs(v.Moniteur));
            _reveil.Set();
        }

        public void Retirer(string sp)
        {
            Visionneur v;
            lock (_verrou)
            {
                if (!_visionneurs.TryGetValue(sp, out v)) return;
                _visionneurs.Remove(sp);
            }
            // Ce qu'elle tenait enfoncé ne doit pas rester enfoncé sur le poste.
            Relacher(v);
        }

        public void Arreter()
        {
            var liste = new List<Visionneur>();
            lock (_verrou)
            {
                _arret = true;
                liste.AddRange(_visionneurs.Values);
                _visionneurs.Clear();
            }
            _reveil.Set();
            foreach (Visionneur v in liste) Relacher(v);
        }

        /// <summary>Vrai si le message est du partage d'écran (traité ici, refusé s'il faut le contrôle).</summary>
        public bool Traiter(string sp, Dictionary<string, object> m, bool controle)
        {
            string t = Json.Chaine(m, "t");
            Visionneur v;
            lock (_verrou) _visionneurs.TryGetValue(sp, out v);
            switch (t)
            {
                case "ack":
                    if (v != null) lock (_verrou) v.EnVol.Remove((uint)Json.Nombre(m, "n"));
                    _reveil.Set();
                    return true;
                case "rafraichir":
                    if (v != null) lock (_verrou) v.Cle = true;
                    _reveil.Set();
                    return true;
                case "moniteur":
                    if (v == null) return true;
                    int i = (int)Json.Nombre(m, "i");
                    int nombre = 0;
                    try { nombre = Capteur.Ecrans().Count; } catch (Exception ex) { Signaler("moniteurs : " + ex.Message); }
                    if (i >= 0 && i < nombre) lock (_verrou) { v.Moniteur = i; v.Cle = true; }
                    _envoyer(sp, Moniteurs(v.Moniteur));
                    _reveil.Set();
                    return true;
                case "presse":
                    if (v != null) EcrirePresse(Json.Chaine(m, "texte"));
                    return true;
                case "presse_demande":
                    if (v == null) return true;
                    string texte = LirePresse();
                    // Rien de copié pendant la session : pas de réponse, la visionneuse le dit elle-même.
                    if (texte.Length > 0 && texte != _presseDebut) _envoyer(sp, Message("presse", "texte", texte));
                    return true;
                case "m":
                case "k":
                case "texte":
                case "cad":
                    if (!controle)
                    {
                        var refus = Message("refus_droit", "type", t);
                        refus["droit"] = "controle";
                        _envoyer(sp, refus);
                        return true;
                    }
                    if (v != null) Saisir(v, t, m);
                    return true;
                default:
                    return false;
            }
        }

        private static Dictionary<string, object> Message(string type, string cle, object valeur)
        {
            var m = new Dictionary<string, object>();
            m["t"] = type;
            m[cle] = valeur;
            return m;
        }

        private Dictionary<string, object> Moniteurs(int actif)
        {
            var liste = new List<object>();
            try
            {
                foreach (EcranDistant e in Capteur.Ecrans())
                {
                    var d = new Dictionary<string, object>();
                    d["i"] = e.Indice; d["nom"] = e.Nom; d["l"] = e.Largeur; d["h"] = e.Hauteur; d["p"] = e.Principal;
                    liste.Add(d);
                }
            }
            catch (Exception ex) { Signaler("moniteurs : " + ex.Message); }
            var m = Message("moniteurs", "liste", liste);
            m["actif"] = actif;
            return m;
        }

        /// <summary>Journal sans répétition : une même erreur à chaque image ne remplit pas agent.log.</summary>
        private void Signaler(string texte)
        {
            if (texte == _dernierSignal) return;
            _dernierSignal = texte;
            Journal.Ecrire("partage d'écran : " + texte);
        }

        // --- Trames ---

        private void Boucle()
        {
            while (!_arret)
            {
                _reveil.WaitOne(IntervalleMs);
                List<Visionneur> liste;
                lock (_verrou) liste = new List<Visionneur>(_visionneurs.Values);
                if (_arret || liste.Count == 0) continue;
                try { Tour(liste); }
                catch (Exception ex) { Signaler(ex.GetType().Name + " " + ex.Message); }
            }
        }

        /// <summary>Une image par visionneuse qui a de la place ; un moniteur n'est capturé qu'une fois par tour.</summary>
        private void Tour(List<Visionneur> liste)
        {
            bool accessible = Capteur.BureauAccessible();
            var cliches = new Dictionary<int, Capteur.Cliche>();
            try
            {
                foreach (Visionneur v in liste)
                {
                    if (v.Verrouille == accessible)
                    {
                        v.Verrouille = !accessible;
                        // Au retour du bureau, l'image de la visionneuse est périmée.
                        if (accessible) lock (_verrou) v.Cle = true;
                        _envoyer(v.Sp, Message("ecran", "etat", accessible ? "ok" : "verrouille"));
                    }
                    if (!accessible) continue;
                    int moniteur;
                    lock (_verrou)
                    {
                        if (v.EnVol.Count >= TramesEnVol) continue;
                        moniteur = v.Moniteur;
                        if (v.Cle) { v.Cle = false; v.Encodeur.DemanderCle(); }
                    }
                    Capteur.Cliche c;
                    if (!cliches.TryGetValue(moniteur, out c)) { c = Capteur.Saisir(moniteur); cliches[moniteur] = c; }
                    EncodeurZones.Sortie s = v.Encodeur.Produire(c.Largeur, c.Hauteur, Capteur.QualiteJpeg, c.Empreintes,
                        _chrono.ElapsedMilliseconds, c.Jpeg, c.Tuile);
                    if (s == null) continue;
                    uint numero;
                    lock (_verrou)
                    {
                        if (!_visionneurs.ContainsKey(v.Sp)) continue;
                        numero = ++v.Numero;
                        v.EnVol.Add(numero);
                    }
                    _envoyerTrame(v.Sp, EncodeurZones.Trame(s.Type, numero, s.Corps));
                }
            }
            finally
            {
                foreach (Capteur.Cliche c in cliches.Values) c.Dispose();
            }
        }

        // --- Presse-papier (STA, comme le veut Windows) ---

        private string LirePresse()
        {
            string texte = "";
            EnSta(() => { texte = Clipboard.ContainsText() ? Clipboard.GetText() : ""; });
            return texte;
        }

        private void EcrirePresse(string texte)
        {
            if (texte.Length == 0) return;
            // SetText : copie durable sous Windows ; sous Mono, sans la remise à GTK de SetDataObject(…, true),
            // dont le presse-papier ne répond plus à la lecture faute de boucle GTK.
            EnSta(() => Clipboard.SetText(texte));
        }

        private void EnSta(Action action)
        {
            Exception erreur = null;
            try
            {
                IAsyncResult fait = FilPresse().BeginInvoke((MethodInvoker)(() => { try { action(); } catch (Exception ex) { erreur = ex; } }));
                if (!fait.AsyncWaitHandle.WaitOne(5000)) erreur = new TimeoutException("presse-papier occupé");
            }
            catch (Exception ex) { erreur = ex; }
            if (erreur != null) Signaler("presse-papier : " + erreur.Message);
        }

        /// <summary>Un seul fil STA pour le presse-papier, qui vit autant que l'agent avec sa boucle de
        /// messages : sous X11, le texte écrit n'est servi aux autres programmes que tant qu'elle tourne.</summary>
        private Control FilPresse()
        {
            lock (_verrouPresse)
            {
                if (_presse != null) return _presse;
                Exception echec = null;
                var pret = new ManualResetEvent(false);
                var fil = new Thread(() =>
                {
                    try { var c = new Control(); if (c.Handle != IntPtr.Zero) _presse = c; }
                    catch (Exception ex) { echec = ex; }
                    finally { pret.Set(); }
                    if (_presse != null) Application.Run();
                }) { IsBackground = true, Name = "PressePapier" };
                fil.SetApartmentState(ApartmentState.STA);
                fil.Start();
                pret.WaitOne();
                if (_presse == null) throw echec ?? new InvalidOperationException("fenêtre du presse-papier impossible");
                return _presse;
            }
        }

        // --- Saisie (user32 ; absente sous Mono : l'erreur est journalisée, l'agent continue) ---

        private void Saisir(Visionneur v, string type, Dictionary<string, object> m)
        {
            try
            {
                switch (type)
                {
                    case "m": Souris(v, m); break;
                    case "k": Clavier(v, m); break;
                    case "texte": Texte(Json.Chaine(m, "texte")); break;
                    case "cad": Native.SendSAS(false); break;
                }
            }
            catch (Exception ex) { Signaler("saisie impossible : " + ex.GetType().Name + " " + ex.Message); }
        }

        private static void Souris(Visionneur v, Dictionary<string, object> m)
        {
            // x, y : fractions du moniteur capturé, de 0 à 1.
            Rectangle r = Capteur.Limites(v.Moniteur);
            double fx = Math.Min(1, Math.Max(0, Json.Nombre(m, "x")));
            double fy = Math.Min(1, Math.Max(0, Json.Nombre(m, "y")));
            Native.SetCursorPos(r.X + (int)Math.Round(fx * (r.Width - 1)), r.Y + (int)Math.Round(fy * (r.Height - 1)));
            string a = Json.Chaine(m, "a");
            int b = (int)Json.Nombre(m, "b");
            if (a == "d") Envoyer(SourisEntree(b == 2 ? Native.MOUSEEVENTF_RIGHTDOWN : b == 1 ? Native.MOUSEEVENTF_MIDDLEDOWN : Native.MOUSEEVENTF_LEFTDOWN, 0));
            else if (a == "u") Envoyer(SourisEntree(b == 2 ? Native.MOUSEEVENTF_RIGHTUP : b == 1 ? Native.MOUSEEVENTF_MIDDLEUP : Native.MOUSEEVENTF_LEFTUP, 0));
            else if (a == "w")
            {
                // dx, dy en centièmes de cran, dy positif vers le bas ; Windows compte 120 par cran, positif vers le haut.
                int dy = (int)Json.Nombre(m, "dy"), dx = (int)Json.Nombre(m, "dx");
                if (dy != 0) Envoyer(SourisEntree(Native.MOUSEEVENTF_WHEEL, -dy * 120 / 100));
                if (dx != 0) Envoyer(SourisEntree(Native.MOUSEEVENTF_HWHEEL, dx * 120 / 100));
            }
        }

        private void Clavier(Visionneur v, Dictionary<string, object> m)
        {
            string a = Json.Chaine(m, "a");
            if (a == "reset") { Relacher(v); return; }
            // Un caractère tapé : appui et relâche en Unicode, quelle que soit la disposition du poste.
            string key = Json.Chaine(m, "key");
            if (key.Length > 0) { Texte(key); return; }
            int vk = (int)Json.Nombre(m, "vk");
            if (vk <= 0 || vk > 254) return;
            bool bas = a == "d";
            lock (_verrou) { if (bas) v.Touches.Add(vk); else v.Touches.Remove(vk); }
            Envoyer(ToucheEntree(vk, bas));
        }

        private void Relacher(Visionneur v)
        {
            List<int> touches;
            lock (_verrou) { touches = new List<int>(v.Touches); v.Touches.Clear(); }
            if (touches.Count == 0) return;
            try
            {
                var entrees = new List<Native.INPUT>();
                foreach (int vk in touches) entrees.Add(ToucheEntree(vk, false));
                Envoyer(entrees.ToArray());
            }
            catch (Exception ex) { Signaler("saisie impossible : " + ex.GetType().Name + " " + ex.Message); }
        }

        private static void Texte(string texte)
        {
            var entrees = new List<Native.INPUT>();
            for (int i = 0; i < texte.Length; i++)
            {
                char c = texte[i];
                // Fins de ligne et tabulations passent en touches : Entrée, Tab.
                if (c == '\r' && i + 1 < texte.Length && texte[i + 1] == '\n') continue;
                if (c == '\r' || c == '\n' || c == '\t')
                {
                    int vk = c == '\t' ? 0x09 : 0x0D;
                    entrees.Add(ToucheEntree(vk, true));
                    entrees.Add(ToucheEntree(vk, false));
                }
                else
                {
                    entrees.Add(UnicodeEntree(c, false));
                    entrees.Add(UnicodeEntree(c, true));
                }
            }
            if (entrees.Count > 0) Envoyer(entrees.ToArray());
        }

        private static bool Etendue(int vk)
        {
            // Touches du bloc de navigation, flèches, Ctrl/Alt de droite, Windows, Menu, Verr. num., / du pavé, Impr. écran.
            return (vk >= 0x21 && vk <= 0x28) || vk == 0x2C || vk == 0x2D || vk == 0x2E || vk == 0x5B || vk == 0x5C || vk == 0x5D
                || vk == 0x6F || vk == 0x90 || vk == 0xA3 || vk == 0xA5;
        }

        private static Native.INPUT ToucheEntree(int vk, bool bas)
        {
            var e = new Native.INPUT { type = Native.INPUT_KEYBOARD };
            e.u.ki.wVk = (ushort)vk;
            e.u.ki.wScan = (ushort)Native.MapVirtualKey((uint)vk, Native.MAPVK_VK_TO_VSC);
            e.u.ki.dwFlags = (bas ? 0 : Native.KEYEVENTF_KEYUP) | (Etendue(vk) ? Native.KEYEVENTF_EXTENDEDKEY : 0);
            return e;
        }

        private static Native.INPUT UnicodeEntree(char c, bool haut)
        {
            var e = new Native.INPUT { type = Native.INPUT_KEYBOARD };
            e.u.ki.wScan = c;
            e.u.ki.dwFlags = Native.KEYEVENTF_UNICODE | (haut ? Native.KEYEVENTF_KEYUP : 0);
            return e;
        }

        private static Native.INPUT SourisEntree(uint drapeaux, int donnee)
        {
            var e = new Native.INPUT { type = Native.INPUT_MOUSE };
            e.u.mi.dwFlags = drapeaux;
            e.u.mi.mouseData = (uint)donnee;
            return e;
        }

        private static void Envoyer(params Native.INPUT[] entrees)
        {
            Native.SendInput((uint)entrees.Length, entrees, Marshal.SizeOf(typeof(Native.INPUT)));
        }
    }
}
