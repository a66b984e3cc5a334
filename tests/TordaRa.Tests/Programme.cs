using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Tests share the process environment (XDG_DATA_HOME) and start servers and programs: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TordaRa.Tests
{
    /// <summary>
    /// Le programme tel que le README le démarre : bin/bundle/TordaRa.exe (empaqueter.sh), chaque
    /// lancement avec son propre HOME, donc son propre Journal.Dossier et son propre registre Mono.
    /// </summary>
    public static class Programme
    {
        static readonly object Verrou = new object();
        static bool _empaquete;

        public static string Racine
        {
            get
            {
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (d != null && !File.Exists(Path.Combine(d, "TordaRa.csproj"))) d = Path.GetDirectoryName(d);
                return d;
            }
        }

        public static string Chemin
        {
            get
            {
                lock (Verrou)
                {
                    if (!_empaquete)
                    {
                        Executer("/bin/sh", Path.Combine(Racine, "empaqueter.sh"), 300000);
                        _empaquete = true;
                    }
                }
                return Path.Combine(Racine, "bin", "bundle", "TordaRa.exe");
            }
        }

        /// <summary>Un HOME neuf pour un lancement.</summary>
        public static string NouvelleMaison()
        {
            string d = Path.Combine(Path.GetTempPath(), "tordara-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Points Journal.Dossier of this test process at a new empty folder (Mono reads
        /// XDG_DATA_HOME on every call) and returns it.
        /// </summary>
        public static string DossierIsole()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(NouvelleMaison(), "donnees"));
            return TordaRa.Journal.Dossier;
        }

        public static string Dossier(string maison) { return Path.Combine(maison, ".local", "share", "TordaRa"); }

        public static string JournalDe(string maison)
        {
            string f = Path.Combine(Dossier(maison), "agent.log");
            try { return File.Exists(f) ? File.ReadAllText(f) : ""; } catch (IOException) { return ""; }
        }

        /// <summary>Démarre exe (le paquet par défaut) avec ce HOME et le cmd.exe de stubs/cmd sur le PATH.</summary>
        public static Process Lancer(string arguments, string maison, IDictionary<string, string> env = null, string exe = null)
        {
            var psi = new ProcessStartInfo(exe ?? Chemin, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["HOME"] = maison;
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            psi.EnvironmentVariables["PATH"] = Path.Combine(Racine, "stubs", "cmd") + ":" + Environment.GetEnvironmentVariable("PATH");
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            var p = Process.Start(psi);
            p.OutputDataReceived += delegate { };
            p.ErrorDataReceived += delegate { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        /// <summary>Arrête les programmes lancés depuis ce dossier (la copie installée qu'un mode a démarrée).</summary>
        public static void ArreterCopiesDe(string dossier)
        {
            foreach (var p in Process.GetProcesses())
                try
                {
                    if (File.ReadAllText("/proc/" + p.Id + "/cmdline").StartsWith(dossier)) p.Kill();
                }
                catch (SystemException) { }
        }

        /// <summary>Attend qu'une condition devienne vraie ; faux au bout du délai.</summary>
        public static bool Attendre(Func<bool> condition, int delaiMs = 20000)
        {
            var chrono = Stopwatch.StartNew();
            while (chrono.ElapsedMilliseconds < delaiMs)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        public static string Executer(string fichier, string arguments, int delaiMs)
        {
            var psi = new ProcessStartInfo(fichier, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                string err = "";
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) err += e.Data + "\n"; };
                p.BeginErrorReadLine();
                string sortie = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(delaiMs)) { p.Kill(); throw new TimeoutException(fichier + " " + arguments); }
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(fichier + " " + arguments + " : code " + p.ExitCode + "\n" + sortie + err);
                return sortie;
            }
        }
    }
}
