using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace TordaRa
{
    /// <summary>
    /// Journal de l'agent (agent.log, l'ancien dans agent.log.1) et dossier d'installation de
    /// l'utilisateur : TordaRa.exe, config.json, la marque, profil\ et session-op.bin.
    /// </summary>
    internal static class Journal
    {
        /// <summary>
        /// Past this size the log moves to agent.log.1, which replaces the previous one.
        /// </summary>
        private const long TailleMax = 1024 * 1024;
        private static readonly object Verrou = new object();

        public static string Dossier
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TordaRa"); }
        }

        /// <summary>Nom de l'exécutable en cours, sans extension.</summary>
        public static string Nom
        {
            get { return Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName); }
        }

        /// <summary>
        /// A log that cannot be written is silently skipped: logging never stops the agent.
        /// </summary>
        public static void Ecrire(string texte)
        {
            try
            {
                lock (Verrou)
                {
                    Directory.CreateDirectory(Dossier);
                    string chemin = Path.Combine(Dossier, "agent.log");
                    FileInfo fi = new FileInfo(chemin);
                    if (fi.Exists && fi.Length > TailleMax)
                    {
                        string ancien = chemin + ".1";
                        if (File.Exists(ancien)) File.Delete(ancien);
                        File.Move(chemin, ancien);
                    }
                    File.AppendAllText(chemin, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + texte + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }
}
