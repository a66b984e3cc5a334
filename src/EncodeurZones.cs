/*
 * Decides, frame by frame, whether to send a full JPEG image or only the 128-pixel tiles that
 * changed, and builds the byte body for either. The caller hashes the frame with EmpreintesTuiles,
 * then passes those hashes and two encoding callbacks to Produire. Produire compares them with the
 * hashes kept from the previous call and returns null when nothing changed, a zones body, or a
 * full image. Geometry, quality level, hashes and the time of the last full image persist between
 * calls, so one instance serves a single image stream. Trame then puts the type byte and a
 * big-endian frame number in front of a body.
 */
using System;
using System.Collections.Generic;

namespace TordaRa {
  /// <summary>Trames image partielles : on envoie seulement les tuiles qui ont
  /// change depuis la derniere trame (ADR-00055 V1). Trame complete toutes les 30 s,
  /// sur changement de taille / qualite, et a la demande.</summary>
  internal sealed class EncodeurZones {
    public const int Tuile = 128;                // multiple de 16 : 4:2:0 plein
    public const int TailleMaxTrame = 716800;    // 700 Kio
    public const long CleMaxMs = 30000;          // SUPP-JALRODEX-FONCT-00063
    public const byte TypeImage = 1;
    public const byte TypeZones = 3;
    public const int EnTeteTrame = 5;            // type, numero
    public const int EnTeteZones = 6;
    public const int EnTeteTuile = 12;

    public sealed class Sortie {
      public byte Type;            // 1 = image pleine, 3 = zones
      public byte[] Corps;
      public int NbTuiles;
      public string Motif = "";    // raison d'une image pleine
    }

    public struct TuileCodee {
      public int X;
      public int Y;
      public int L;
      public int H;
      public byte[] Jpeg;

      public TuileCodee(int x, int y, int l, int h, byte[] jpeg) {
        X = x; Y = y; L = l; H = h; Jpeg = jpeg;
      }
    }

    int _largeur;
    int _hauteur;
    int _niveau;
    bool _cleDemandee = true;
    ulong[] _empreintes;
    long _derniereCleMs;

    /// <summary>Demande une image complete a la prochaine trame (SUPP-JALRODEX-FONCT-00063).</summary>
    public void DemanderCle() { _cleDemandee = true; }

    /// <summary>Nombre de tuiles d'un cote, arrondi au-dessus.</summary>
    public static int TuilesParCote(int cote) { return (cote + Tuile - 1) / Tuile; }

    /// <summary>Empreintes FNV-1a 64 bits des tuiles d'une image, ligne par ligne.</summary>
    public static ulong[] EmpreintesTuiles(int[] pixels, int largeur, int hauteur) {
      int nx = TuilesParCote(largeur);
      int ny = TuilesParCote(hauteur);
      var empreintes = new ulong[nx * ny];
      // Each hash starts at the FNV-1a 64-bit offset basis. Each pixel's low 24 bits are XORed in
      // and then multiplied by the FNV prime, so the top byte of a pixel never affects a hash.
      for (int i = 0; i < empreintes.Length; i++) empreintes[i] = 14695981039346656037L;
      for (int py = 0; py < hauteur; py++) {
        int rangee = py * largeur;
        // Example with width 300, so nx = 3: pixel px=200, py=130 gives ligneDeTuiles = 1 * 3 = 3
        // and tile t = 3 + 200/128 = 4.
        int ligneDeTuiles = py / Tuile * nx;
        for (int px = 0; px < largeur; px++) {
          int t = ligneDeTuiles + px / Tuile;
          empreintes[t] = (empreintes[t] ^ (uint)(pixels[rangee + px] & 0xFFFFFF)) * 1099511628211UL;
        }
      }
      return empreintes;
    }

    /// <summary>Motif d'une image complete, ou null : premiere trame, demande,
    /// geometrie/qualite, puis les 30 s.</summary>
    public string CleRequise(int largeur, int hauteur, int niveau, long maintenantMs) {
      // This check must come first, because with no stored hashes there is nothing to compare
      // against.
      if (_empreintes == null) return "première image";
      if (_cleDemandee) return "demandée";
      if (largeur != _largeur || hauteur != _hauteur) return "taille changée";
      if (niveau != _niveau) return "qualité changée";
      // Example: with the last full image at 10 000 ms, a call at 40 000 ms or later returns "30
      // s".
      if (maintenantMs - _derniereCleMs >= CleMaxMs) return "30 s";
      return null;
    }

    /// <summary>Produit la trame de l'image courante. Null = ecran inchange.</summary>
    public Sortie Produire(int largeur, int hauteur, int niveau, ulong[] empreintes,
        long maintenantMs, Func<byte[]> encoderImage, Func<int, int, int, int, byte[]> encoderTuile) {
      string motif = CleRequise(largeur, hauteur, niveau, maintenantMs);
      // A hash array of another length cannot be compared index by index, so it also forces a full
      // image even when the reported size is the same.
      if (motif == null && empreintes.Length != _empreintes.Length) motif = "taille changée";

      if (motif == null) {
        var sales = new List<int>();
        for (int i = 0; i < empreintes.Length; i++) if (empreintes[i] != _empreintes[i]) sales.Add(i);
        if (sales.Count == 0) return null;
        // Example: 7 of 12 tiles changed gives 14 > 12, so one full image is sent instead of the
        // tiles.
        if (sales.Count * 2 > empreintes.Length) motif = "plus de 50 % des tuiles";
        else {
          var codees = Encoder(largeur, hauteur, sales, encoderTuile);
          if (codees == null) motif = "trame de zones trop grosse";
          else {
            // Only the hashes advance on a zones frame. Size, level and the time of the last full
            // image stay unchanged, so the 30 s interval still counts from the last full image.
            _empreintes = empreintes;
            return new Sortie { Type = TypeZones, Corps = CorpsZones(largeur, hauteur, codees), NbTuiles = codees.Count };
          }
        }
      }

      // Every full image resets the whole baseline and clears any pending request.
      byte[] jpeg = encoderImage();
      _largeur = largeur;
      _hauteur = hauteur;
      _niveau = niveau;
      _empreintes = empreintes;
      _derniereCleMs = maintenantMs;
      _cleDemandee = false;
      return new Sortie { Type = TypeImage, Corps = jpeg, Motif = motif };
    }

    static List<TuileCodee> Encoder(int largeur, int hauteur, List<int> indices,
        Func<int, int, int, int, byte[]> encoderTuile) {
      int nx = TuilesParCote(largeur);
      // The running size starts with both headers. Returning null once it passes 700 KiB drops the
      // tiles already encoded and sends the caller to the full-image path.
      long taille = EnTeteTrame + EnTeteZones;
      var codees = new List<TuileCodee>(indices.Count);
      foreach (int i in indices) {
        int x = i % nx * Tuile;
        int y = i / nx * Tuile;
        // Edge tiles are cut to fit the image: with width 300, the tile at x = 256 gets l = 44.
        int l = Math.Min(Tuile, largeur - x);
        int h = Math.Min(Tuile, hauteur - y);
        byte[] j = encoderTuile(x, y, l, h);
        taille += EnTeteTuile + j.Length;
        if (taille > TailleMaxTrame) return null;
        codees.Add(new TuileCodee(x, y, l, h, j));
      }
      return codees;
    }

    public static byte[] CorpsZones(int largeur, int hauteur, IList<TuileCodee> tuiles) {
      // Layout: width, height and tile count as 16-bit values, then for each tile x, y, l, h as
      // 16-bit values, the JPEG length as 32-bit, and the JPEG bytes. This matches the 6- and
      // 12-byte header sizes.
      int taille = EnTeteZones;
      foreach (TuileCodee t in tuiles) taille += EnTeteTuile + t.Jpeg.Length;
      var c = new byte[taille];
      int p = 0;
      p = U16(c, p, largeur);
      p = U16(c, p, hauteur);
      p = U16(c, p, tuiles.Count);
      foreach (TuileCodee t in tuiles) {
        p = U16(c, p, t.X);
        p = U16(c, p, t.Y);
        p = U16(c, p, t.L);
        p = U16(c, p, t.H);
        p = U32(c, p, (uint)t.Jpeg.Length);
        Buffer.BlockCopy(t.Jpeg, 0, c, p, t.Jpeg.Length);
        p += t.Jpeg.Length;
      }
      return c;
    }

    public static byte[] Trame(byte type, uint numero, byte[] corps) {
      // The 5-byte header is the type byte followed by the frame number as a 32-bit big-endian
      // value at offset 1.
      var o = new byte[EnTeteTrame + corps.Length];
      o[0] = type;
      U32(o, 1, numero);
      Buffer.BlockCopy(corps, 0, o, EnTeteTrame, corps.Length);
      return o;
    }

    /// <summary>
    /// Both helpers write big-endian and return the next write position, so calls can be chained.
    /// </summary>
    static int U16(byte[] b, int p, int v) { b[p] = (byte)(v >> 8); b[p + 1] = (byte)v; return p + 2; }
    static int U32(byte[] b, int p, uint v) { b[p] = (byte)(v >> 24); b[p + 1] = (byte)(v >> 16); b[p + 2] = (byte)(v >> 8); b[p + 3] = (byte)v; return p + 4; }
  }
}
