/*
 * Runs the stub server as a separate dotnet process for as long as the instance lives. The build
 * happens once per test run under a lock, and a free loopback port is found by briefly binding
 * port 0. The server is launched with --urls and optional --reglages, and its stdout and stderr
 * are gathered. The constructor polls /op/modes until the server answers or exits. Appeler makes
 * HTTP calls that return the body even for error statuses, and Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TordaRa.Tests
{
    /// <summary>
    /// La doublure du serveur Bridge (stubs/Bridge) : construite une fois par lancement des tests,
    /// démarrée sur un port libre de la boucle locale avec ses réglages (ceux de stubs/Bridge, ou un
    /// fichier du test), arrêtée par Dispose. Base = http://127.0.0.1:PORT/postes.
    /// </summary>
    public sealed class PontBridge : IDisposable
    {
        /// <summary>
        /// Static and shared by every instance, so concurrent constructors wait for a single build.
        /// </summary>
        static readonly object Verrou = new object();
        static string _dll;
        readonly Process _processus;
        readonly StringBuilder _sortie = new StringBuilder();

        public string Base { get; private set; }

        public PontBridge() : this(null) { }

        public PontBridge(string reglages)
        {
            // What the classes under test keep in Journal.Dossier (session, config) starts empty.
            Programme.DossierIsole();
            // Builds before choosing the port, so the build time does not widen the gap between
            // freeing the port and the server taking it.
            string dll = Construire();
            // Port 0 lets the system pick a free port, which is read back and released for the
            // server to use.
            var ecoute = new TcpListener(IPAddress.Loopback, 0);
            ecoute.Start();
            int port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
            ecoute.Stop();
            Base = "http://127.0.0.1:" + port + "/postes";
            string arguments = "\"" + dll + "\" --urls http://127.0.0.1:" + port
                + (reglages != null ? " --reglages \"" + reglages + "\"" : "");
            var psi = new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            _processus = Process.Start(psi);
            // The handlers run on other threads, so they append under a lock. The text is kept
            // only for the error message below.
            _processus.OutputDataReceived += (s, e) => { lock (_sortie) _sortie.AppendLine(e.Data); };
            _processus.ErrorDataReceived += (s, e) => { lock (_sortie) _sortie.AppendLine(e.Data); };
            _processus.BeginOutputReadLine();
            _processus.BeginErrorReadLine();
            // Polling stops early if the process exits. A timeout or an exit both lead to cleanup
            // and an exception holding the captured output.
            if (!Programme.Attendre(() => _processus.HasExited || Repond(), 30000) || _processus.HasExited)
            {
                Dispose();
                lock (_sortie) throw new InvalidOperationException("la doublure du serveur Bridge ne répond pas :\n" + _sortie);
            }
        }

        static string Construire()
        {
            lock (Verrou)
            {
                if (_dll == null)
                {
                    string sortie = Path.Combine(Programme.Racine, "bin", "bridge");
                    // Built quietly into bin/bridge with five minutes allowed. Executer throws on
                    // failure, leaving _dll null so the next constructor tries again.
                    Programme.Executer("dotnet", "build \"" + Path.Combine(Programme.Racine, "stubs", "Bridge", "Bridge.csproj")
                        + "\" -c Release -nologo -v q -o \"" + sortie + "\"", 300000);
                    _dll = Path.Combine(sortie, "Bridge.dll");
                }
                return _dll;
            }
        }

        bool Repond()
        {
            // Any HTTP answer counts, since Appeler turns error statuses into bodies. Only a
            // WebException without a response, such as a refused connection, reaches the catch.
            try { Appeler("GET", "/op/modes"); return true; }
            catch (WebException) { return false; }
        }

        /// <summary>Un appel à la doublure (les appels /test/ surtout) : le corps de la réponse, même d'une erreur HTTP.</summary>
        public string Appeler(string methode, string chemin, string corps = null)
        {
            var requete = (HttpWebRequest)WebRequest.Create(Base + chemin);
            requete.Method = methode;
            // Fifteen seconds per request, so a hung server fails the test instead of blocking it.
            requete.Timeout = 15000;
            if (corps != null)
            {
                byte[] octets = Encoding.UTF8.GetBytes(corps);
                requete.ContentType = "application/json";
                using (var flux = requete.GetRequestStream()) flux.Write(octets, 0, octets.Length);
            }
            WebResponse reponse;
            try { reponse = requete.GetResponse(); }
            catch (WebException e) when (e.Response != null) { reponse = e.Response; }
            using (reponse)
            using (var lecteur = new StreamReader(reponse.GetResponseStream(), Encoding.UTF8))
                return lecteur.ReadToEnd();
        }

        public void Dispose()
        {
            try
            {
                // HasExited or Kill can throw InvalidOperationException when the process is
                // already gone; it is ignored.
                if (!_processus.HasExited) _processus.Kill();
                _processus.WaitForExit(5000);
            }
            catch (InvalidOperationException) { }
            _processus.Dispose();
        }
    }
}
