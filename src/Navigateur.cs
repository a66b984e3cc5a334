using System;
using System.IO;

namespace TordaRa
{
    internal static class Navigateur
    {
        /// <summary>Chemin de msedge.exe, ou null : la console s'ouvre alors dans le navigateur par défaut.</summary>
        public static string TrouverEdge()
        {
            foreach (var dossier in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.LocalApplicationData })
            {
                string racine = Environment.GetFolderPath(dossier);
                if (racine.Length == 0) continue;
                string chemin = Path.Combine(racine, "Microsoft", "Edge", "Application", "msedge.exe");
                if (File.Exists(chemin)) return chemin;
            }
            return null;
        }
    }
}
