using System;
using System.Collections.Generic;

namespace TordaRa
{
    /// <summary>Pur et sans E/S : l'agent envoie le flux découpé en trames.</summary>
    internal static class Decoupe
    {
        /// <summary>Découpe un texte en morceaux d'AU PLUS max caractères, sans couper au milieu d'un
        /// caractère (paire de substitution) et en préférant un saut de ligne. Texte vide → aucun.</summary>
        public static List<string> Sortie(string texte, int max)
        {
            var morceaux = new List<string>();
            // An empty text or a max below 2 yields no pieces, so stepping back over a high
            // surrogate can never leave an empty piece.
            if (string.IsNullOrEmpty(texte) || max < 2) return morceaux;
            int pos = 0;
            while (pos < texte.Length)
            {
                int reste = texte.Length - pos;
                if (reste <= max) { morceaux.Add(texte.Substring(pos)); break; }
                int lim = pos + max;
                // Only the last max/2 characters are searched for a newline. With max=10 from pos
                // 0 that is indices 9 down to 5, so a piece cut at a newline holds 6 to 10
                // characters.
                int sautDeLigne = texte.LastIndexOf('\n', lim - 1, max / 2);
                int fin;
                if (sautDeLigne >= 0) fin = sautDeLigne + 1;
                else
                {
                    // Without a newline a piece is max characters, or max-1 when its last one is a
                    // high surrogate, which then opens the next piece.
                    fin = lim;
                    // ne pas couper une paire de substitution en deux
                    if (char.IsHighSurrogate(texte[fin - 1])) fin--;
                }
                morceaux.Add(texte.Substring(pos, fin - pos));
                pos = fin;
            }
            return morceaux;
        }
    }

    /// <summary>Limiteur de débit par compte à jetons : n'autorise jamais plus de parSeconde caractères
    /// soutenus, avec une rafale de rafale. Reserver() retourne le délai à attendre avant d'envoyer
    /// ces n caractères (0 = envoyer tout de suite). Pur : le temps est fourni par l'appelant.</summary>
    internal sealed class LimiteDebit
    {
        private readonly double _parSeconde;
        private readonly double _rafale;
        private double _jetons;
        private long _dernierMs;
        private bool _amorce;
        public LimiteDebit(int parSeconde, int rafale)
        {
            _parSeconde = Math.Max(1, parSeconde);
            _rafale = Math.Max(1, rafale);
            _jetons = _rafale;
        }
        public int Reserver(int n, long maintenantMs)
        {
            lock (this)
            {
                // The first call only sets the time base, so it draws on the full burst with no
                // refill.
                if (!_amorce) { _amorce = true; _dernierMs = maintenantMs; }
                // A clock that goes backwards gives no refill rather than removing tokens.
                double ecoule = Math.Max(0, maintenantMs - _dernierMs);
                _dernierMs = maintenantMs;
                _jetons = Math.Min(_rafale, _jetons + ecoule * _parSeconde / 1000.0);
                // Tokens may go negative, and that debt delays later callers too. With 64000/s and
                // a burst of 64000, reserving 70000 at once leaves -6000, a wait of ceil(93.75) =
                // 94 ms.
                _jetons -= n;
                if (_jetons >= 0) return 0;
                return (int)Math.Ceiling(-_jetons * 1000.0 / _parSeconde);
            }
        }
    }
}
