using System;
using System.Text.RegularExpressions;

namespace TordaRa
{
    /// <summary>
    /// Code d'invitation transmis en argument ou dans le nom du fichier :
    /// RALRENO-Bridge-[inv-xxxxxxxxxxxxxxxx].exe.
    ///
    /// Suffixe " (2)" ajouté par le navigateur en cas de collision : toléré.
    /// </summary>
    internal static class CodeInvitation
    {
        /// <summary>
        /// The code may sit anywhere in the name. It is 16 to 64 hex digits in any case, and
        /// Normaliser lowercases it.
        /// </summary>
        static readonly Regex ReCode = new Regex(
            @"inv-([0-9a-f]{16,64})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex ReSuffixeNavigateur = new Regex(@"\s*\(\d+\)\s*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Lowercase only. Normaliser lowercases before matching.
        /// </summary>
        static readonly Regex ReValide = new Regex(@"^[0-9a-f]{16,64}$", RegexOptions.CultureInvariant);

        /// <summary>Code nettoyé (minuscules, hex), "" si invalide.</summary>
        public static string Normaliser(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant();
            return ReValide.IsMatch(s) ? s : "";
        }

        /// <summary>--invitation CODE ou --invitation=CODE.</summary>
        public static string DepuisArguments(string[] args)
        {
            if (args == null) return "";
            for (var i = 0; i < args.Length; i++)
            {
                var a = args[i] ?? "";
                if (a.Equals("--invitation", StringComparison.OrdinalIgnoreCase))
                    return Normaliser(i + 1 < args.Length ? args[i + 1] : "");
                if (a.StartsWith("--invitation=", StringComparison.OrdinalIgnoreCase))
                    return Normaliser(a.Substring("--invitation=".Length));
            }
            return "";
        }

        /// <summary>Code du nom de fichier : RALRENO-Bridge-[inv-xxxx][ (2)].exe.</summary>
        public static string DepuisNomFichier(string chemin)
        {
            if (string.IsNullOrEmpty(chemin)) return "";
            // With no separator, LastIndexOfAny returns -1, so the whole string is kept.
            var nom = chemin.Substring(chemin.LastIndexOfAny(new[] { '\\', '/' }) + 1).Trim();
            if (nom.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                nom = nom.Substring(0, nom.Length - 4);
            nom = ReSuffixeNavigateur.Replace(nom, ""); // " (2)" ajouté par le navigateur.
            var m = ReCode.Match(nom);
            return m.Success ? Normaliser(m.Groups[1].Value) : "";
        }

        /// <summary>Argument d'abord, sinon nom de fichier.</summary>
        public static string Resoudre(string[] args, string cheminExe)
        {
            var c = DepuisArguments(args);
            // An argument code that fails validation is "", so the file name is used instead.
            return c.Length > 0 ? c : DepuisNomFichier(cheminExe);
        }
    }
}
