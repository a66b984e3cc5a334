/*
 * Gives the administration tools their view of this machine: its processes (with working-set
 * memory and a CPU share measured over a half-second sample), killing a process by pid, its
 * Windows services with stop, start and restart, and an interactive cmd.exe session. The process
 * and service-action calls turn expected platform errors into empty values or a ResultatOutil
 * failure. Services instead lets a missing service manager reach its caller. The terminal runs
 * cmd.exe with redirected streams. Two reader threads push its output in raw chunks, and a third
 * thread reports the exit code once that output has drained.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace TordaRa
{
    /// <summary>Ce poste-ci pour les outils d'administration : ses processus, ses services Windows et
    /// son invite de commandes (cmd.exe).</summary>
    internal sealed class PosteLocal : IPoste
    {
        /// <summary>Intervalle entre les deux relevés de temps processeur (CalculCpu).</summary>
        public const int EchantillonCpuMs = 500;
        /// <summary>
        /// Seconds ActionService waits for each state change (Stopped, then Running), so a restart
        /// can wait up to twice this before the timeout message is returned.
        /// </summary>
        public const int AttenteServiceS = 30;
        /// <summary>ERROR_CALL_NOT_IMPLEMENTED : ce que rend un poste sans gestionnaire de services (Mono).</summary>
        private const int AppelNonGere = 120;

        /// <summary>
        /// Blocks for about EchantillonCpuMs. Only processes still readable at the second snapshot
        /// are listed. One absent from the first snapshot, or whose CPU time could not be read both
        /// times, keeps its default CpuCentiemes.
        /// </summary>
        public List<InfoProcessus> Processus()
        {
            // Deux relevés du temps processeur de chaque processus, à EchantillonCpuMs d'écart.
            var avant = new Dictionary<int, double>();
            foreach (Process p in Process.GetProcesses())
            {
                using (p) { double ms; if (TempsCpu(p, out ms)) avant[p.Id] = ms; }
            }
            // The real elapsed wall time is measured rather than assumed to be EchantillonCpuMs,
            // because the sleep and the second enumeration can run longer. For example,
            // CalculCpu.Centiemes may receive 12 ms of CPU over 512 ms elapsed, plus the processor
            // count.
            var mur = Stopwatch.StartNew();
            Thread.Sleep(EchantillonCpuMs);
            Process[] apres = Process.GetProcesses();
            double ecoule = mur.Elapsed.TotalMilliseconds;
            var liste = new List<InfoProcessus>();
            foreach (Process p in apres)
            {
                // using releases each Process handle, including those whose properties throw
                // below.
                using (p)
                {
                    try
                    {
                        var info = new InfoProcessus { Pid = p.Id, Nom = p.ProcessName, MemOctets = p.WorkingSet64 };
                        double a, b;
                        // The two snapshots are matched by pid; the CPU delta is the second
                        // reading minus the first.
                        if (avant.TryGetValue(p.Id, out a) && TempsCpu(p, out b))
                            info.CpuCentiemes = CalculCpu.Centiemes(b - a, ecoule, Environment.ProcessorCount);
                        liste.Add(info);
                    }
                    // Parti entre-temps, ou illisible : il n'est pas listé.
                    catch (InvalidOperationException) { }
                    catch (Win32Exception) { }
                }
            }
            return liste;
        }

        /// <summary>
        /// On any read failure it returns false with ms set to 0, so the caller leaves the CPU
        /// figure out instead of failing.
        /// </summary>
        private static bool TempsCpu(Process p, out double ms)
        {
            // Les processus protégés refusent la lecture de leur temps processeur.
            try { ms = p.TotalProcessorTime.TotalMilliseconds; return true; }
            catch (Exception) { ms = 0; return false; }
        }

        /// <summary>
        /// Returns "" when the pid no longer exists or its name cannot be read.
        /// </summary>
        public string NomProcessus(int pid)
        {
            try { using (Process p = Process.GetProcessById(pid)) return p.ProcessName; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// GetProcessById throws ArgumentException for an unknown pid, and Kill throws
        /// Win32Exception when access is denied. WaitForExit gives the process up to 5 s to go
        /// before the success message is returned.
        /// </summary>
        public ResultatOutil TuerProcessus(int pid)
        {
            try
            {
                using (Process p = Process.GetProcessById(pid))
                {
                    string nom = p.ProcessName;
                    p.Kill();
                    p.WaitForExit(5000);
                    return ResultatOutil.Reussi("Processus « " + nom + " » (" + pid + ") arrêté.");
                }
            }
            catch (ArgumentException) { return ResultatOutil.Echec("Le processus " + pid + " n'existe plus."); }
            catch (InvalidOperationException) { return ResultatOutil.Echec("Le processus " + pid + " s'est déjà terminé."); }
            catch (Win32Exception ex) { return ResultatOutil.Echec("Arrêt refusé : " + ex.Message); }
        }

        /// <summary>
        /// Each ServiceController is disposed as soon as its four values are copied.
        /// </summary>
        public List<InfoService> Services()
        {
            // Sous Mono, GetServices lève : OutilsAgent en fait un outil_resultat.
            var liste = new List<InfoService>();
            foreach (ServiceController s in ServiceController.GetServices())
            {
                using (s)
                {
                    liste.Add(new InfoService { Nom = s.ServiceName, Libelle = s.DisplayName, Etat = s.Status.ToString(), Demarrage = Demarrage(s) });
                }
            }
            return liste;
        }

        /// <summary>À part : Mono n'a pas StartType, et c'est GetServices qui doit y échouer, pas la compilation de Services.</summary>
        private static string Demarrage(ServiceController s) { return s.StartType.ToString(); }

        /// <summary>
        /// action is "start", "stop" or "restart"; a restart runs both blocks below in order, stop
        /// first. Exceptions are turned into the text that ErreurService.Message gives for the
        /// Windows code, with 1053 used for a state not reached within AttenteServiceS.
        /// </summary>
        public ResultatOutil ActionService(string nom, string action)
        {
            try
            {
                using (var s = new ServiceController(nom))
                {
                    var attente = TimeSpan.FromSeconds(AttenteServiceS);
                    if (action == "stop" || action == "restart")
                    {
                        // Un service déjà arrêté se redémarre sans erreur 1062.
                        if (action == "stop" || s.Status != ServiceControllerStatus.Stopped)
                        {
                            s.Stop();
                            s.WaitForStatus(ServiceControllerStatus.Stopped, attente);
                        }
                    }
                    if (action == "start" || action == "restart")
                    {
                        s.Start();
                        s.WaitForStatus(ServiceControllerStatus.Running, attente);
                    }
                    string fait = action == "start" ? "démarré" : action == "stop" ? "arrêté" : "redémarré";
                    return ResultatOutil.Reussi("Service « " + nom + " » " + fait + ".");
                }
            }
            catch (System.ServiceProcess.TimeoutException) { return ResultatOutil.Echec(ErreurService.Message(1053)); }
            catch (InvalidOperationException ex)
            {
                // Le gestionnaire de services donne son code Windows dans l'exception interne.
                var w = ex.InnerException as Win32Exception;
                // Without an inner Win32Exception, the exception's own message is returned as is.
                return ResultatOutil.Echec(w != null ? ErreurService.Message(w.NativeErrorCode) : ex.Message);
            }
            catch (Win32Exception ex) { return ResultatOutil.Echec(ErreurService.Message(ex.NativeErrorCode)); }
            catch (NotImplementedException) { return ResultatOutil.Echec(ErreurService.Message(AppelNonGere)); }
        }

        /// <summary>
        /// Each call gives a new terminal that has not been started. Demarrer must run before
        /// Ecrire, because _p is only set there.
        /// </summary>
        public ITerminal OuvrirTerminal() { return new Terminal(); }

        /// <summary>cmd.exe aux entrées et sorties redirigées ; la sortie part par morceaux au fil de
        /// l'eau (une invite « C:\&gt; » n'a pas de fin de ligne).</summary>
        private sealed class Terminal : ITerminal
        {
            /// <summary>
            /// Null until Demarrer; Tuer tolerates that.
            /// </summary>
            private Process _p;

            /// <summary>
            /// Stream name ("out" or "err") and a chunk of text. Raised on the reader threads, not
            /// on the caller's thread.
            /// </summary>
            public event Action<string, string> Sortie;
            /// <summary>
            /// cmd.exe's exit code, raised once from the background waiting thread after the
            /// readers had up to a second each to finish.
            /// </summary>
            public event Action<int> Termine;

            public void Demarrer()
            {
                Encoding oem;
                // cmd.exe writes in the OEM code page of the current culture, and reading with it
                // keeps accented output intact. UTF-8 is used when that code page cannot be
                // obtained.
                try { oem = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
                catch (Exception) { oem = Encoding.UTF8; }
                // /Q turns command echo off, so typed commands are not repeated in the output.
                var psi = new ProcessStartInfo("cmd.exe", "/Q")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = oem,
                    StandardErrorEncoding = oem,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                };
                _p = Process.Start(psi);
                Thread sortie = Lire(_p.StandardOutput, "out");
                Thread erreurs = Lire(_p.StandardError, "err");
                // Every thread here is a background thread, so none of them keeps the agent
                // process alive.
                var fin = new Thread(() =>
                {
                    _p.WaitForExit();
                    // Ce qui reste dans les tuyaux part avant la fin ; un programme lancé par cmd et
                    // encore vivant ne la retarde pas.
                    sortie.Join(1000);
                    erreurs.Join(1000);
                    var a = Termine;
                    if (a != null) a(_p.ExitCode);
                }) { IsBackground = true };
                fin.Start();
            }

            private Thread Lire(StreamReader flux, string nom)
            {
                var t = new Thread(() =>
                {
                    // Read returns whatever is available, up to 4096 chars, without waiting for a
                    // newline. This is how a prompt with no line end still reaches the viewer.
                    var tampon = new char[4096];
                    try
                    {
                        int n;
                        // Read returns 0 at end of stream, once cmd.exe closes it. An exception,
                        // such as a disposed stream, also ends the thread quietly.
                        while ((n = flux.Read(tampon, 0, tampon.Length)) > 0)
                        {
                            var a = Sortie;
                            if (a != null) a(nom, new string(tampon, 0, n));
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true };
                t.Start();
                return t;
            }

            /// <summary>
            /// Flushed at once so cmd.exe sees the input without waiting for the buffer to fill.
            /// The caller supplies any line ending.
            /// </summary>
            public void Ecrire(string texte)
            {
                _p.StandardInput.Write(texte);
                _p.StandardInput.Flush();
            }

            public void Tuer()
            {
                // The catch covers a process that exits between the HasExited check and Kill.
                try { if (_p != null && !_p.HasExited) _p.Kill(); }
                catch (InvalidOperationException) { }
            }
        }
    }
}
