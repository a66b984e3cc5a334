using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace TordaRa
{
    /// <summary>Bureau à distance SANS mot de passe Windows.
    /// L'agent ouvre un tunnel WebSocket "aller-retour" (comme le contrôle à
    /// distance) ; le localhost des deux côtés fait le pont avec le service RDP
    /// Windows. Le poste n'a donc JAMAIS besoin du compte ni du mot de passe de
    /// l'utilisateur, et n'accepte aucune connexion entrante.
    ///  - poste : pont local ws -> tcp 127.0.0.1:3389 (service RDP de Windows).
    ///  - technicien : mstsc.exe est lancé sur un port local auto-alloué, relayé
    ///    vers le tunnel — transparent pour mstsc.
    /// Aucun crédential n'est saisi, mémorisé ni transmis.</summary>
    internal static class TunnelRdp
    {
        private const int Tampon = 32 * 1024;
        /// <summary>Port du service RDP local ; les tests le pointent sur leur propre écoute.</summary>
        internal static int PortRdp = 3389;

        // =============== Poste cible : ws -> localhost:3389 ===============
        public static void OuvrirAgent(string serveur, string jeton)
        {
            if (string.IsNullOrEmpty(jeton)) return;
            Task.Run((Func<Task>)async delegate
            {
                // A session lasts at most 8 hours, after which the timeout cancels both pumps.
                var arret = new CancellationTokenSource(TimeSpan.FromHours(8));
                try
                {
                    using (var tcp = new TcpClient())
                    {
                        // The local RDP service is reached before the relay, so if it is not
                        // listening, no WebSocket is opened.
                        await tcp.ConnectAsync(IPAddress.Loopback, PortRdp);
                        tcp.NoDelay = true;
                        using (var ws = new ClientWebSocket())
                        {
                            await ws.ConnectAsync(UrlTunnel(serveur, jeton), arret.Token);
                            await Relier(ws, tcp.GetStream(), arret);
                        }
                    }
                }
                catch (Exception e) { Journal.Ecrire("tunnel RDP (poste) : " + e.GetType().Name); }
                finally { arret.Cancel(); }
            });
        }

        // ===================== Technicien : localhost <-> ws =====================
        public static void OuvrirViewer(string serveur, string jeton, string titre)
        {
            if (string.IsNullOrEmpty(jeton)) return;
            Task.Run((Func<Task>)async delegate
            {
                var arret = new CancellationTokenSource(TimeSpan.FromHours(8));
                TcpListener ecoute = null;
                try
                {
                    // Closing the listener is how the 25-second timeout ends a pending accept. The
                    // delegate captures ecoute, which is assigned on the next line, before the
                    // timeout is registered.
                    Action fermer = delegate { try { ecoute.Stop(); } catch { } };
                    ecoute = new TcpListener(IPAddress.Loopback, 0); ecoute.Start();
                    // Port 0 lets Windows pick a free port, which is read back and passed to
                    // mstsc.
                    int port = ((IPEndPoint)ecoute.LocalEndpoint).Port;

                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mstsc.exe", "/v:127.0.0.1:" + port) { UseShellExecute = true }); }
                    catch (Exception e) { Journal.Ecrire("mstsc introuvable : " + e.Message); ecoute.Stop(); return; }

                    using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25)))
                    using (timeout.Token.Register(fermer))
                    {
                        TcpClient client;
                        // If mstsc has not connected within 25 seconds, the listener is stopped
                        // and this accept throws, which ends the attempt.
                        try { client = await ecoute.AcceptTcpClientAsync(); }
                        catch { Journal.Ecrire("tunnel RDP : mstsc ne s'est pas connecté"); return; }
                        using (var tcp = client)
                        {
                            tcp.NoDelay = true;
                            // Only the first connection is relayed. The listener stops so nothing
                            // else can reach the tunnel through this port.
                            try { ecoute.Stop(); } catch { }
                            using (var ws = new ClientWebSocket())
                            {
                                await ws.ConnectAsync(UrlTunnel(serveur, jeton), arret.Token);
                                await Relier(ws, tcp.GetStream(), arret);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Journal.Ecrire("tunnel RDP (technicien) : " + e.GetType().Name);
                }
                finally
                {
                    try { if (ecoute != null) ecoute.Stop(); } catch { }
                    arret.Cancel();
                }
            });
        }

        private static Uri UrlTunnel(string serveur, string jeton)
        {
            // A trailing slash is dropped and http or https becomes ws or wss before the path is
            // appended.
            string b = serveur.TrimEnd('/').Replace("https://", "wss://").Replace("http://", "ws://");
            // The token is escaped so that characters such as & or + cannot change the query.
            return new Uri(b + "/ws/tunnel?jeton=" + Uri.EscapeDataString(jeton));
        }

        /// <summary>Relie le WebSocket au flux TCP dans les deux sens, jusqu'à la fin de l'un des deux.</summary>
        private static async Task Relier(ClientWebSocket ws, NetworkStream tcp, CancellationTokenSource arret)
        {
            var a = PomperWsVersTcp(ws, tcp, arret);
            var b = PomperTcpVersWs(tcp, ws, arret);
            // Whichever direction ends first cancels the other. WhenAll then waits for both, so
            // the streams are not disposed under a running pump.
            await Task.WhenAny(a, b);
            arret.Cancel();
            try { await Task.WhenAll(a, b); } catch { }
            // arret is already cancelled here, so the close uses a token that is never cancelled.
            try { if (ws.State == WebSocketState.Open) await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "fin", CancellationToken.None); } catch { }
        }

        private static async Task PomperWsVersTcp(ClientWebSocket ws, NetworkStream tcp, CancellationTokenSource arret)
        {
            var buffer = new byte[Tampon];
            try
            {
                while (!arret.IsCancellationRequested)
                {
                    var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), arret.Token);
                    // Messages are not reassembled. Each received fragment is written to TCP as it
                    // arrives, which suits a byte stream.
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    if (r.Count > 0) await tcp.WriteAsync(buffer, 0, r.Count, arret.Token);
                }
            }
            catch { } finally { arret.Cancel(); }
        }

        private static async Task PomperTcpVersWs(NetworkStream tcp, ClientWebSocket ws, CancellationTokenSource arret)
        {
            var buffer = new byte[Tampon];
            try
            {
                while (!arret.IsCancellationRequested)
                {
                    int n = await tcp.ReadAsync(buffer, 0, buffer.Length, arret.Token);
                    // Zero means the local peer closed its side of the connection.
                    if (n <= 0) break;
                    await ws.SendAsync(new ArraySegment<byte>(buffer, 0, n), WebSocketMessageType.Binary, true, arret.Token);
                }
            }
            catch { } finally { arret.Cancel(); }
        }
    }
}
