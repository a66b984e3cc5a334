/*
 * Drives OutilsAgent in-process against a fake workstation and a fake terminal. Each test builds a
 * ContexteOutils whose Envoyer records every outgoing message and whose clock is virtual. Attendre
 * advances _temps instead of sleeping, so throttling shows up in _attentes at no real cost. Orders
 * are fed as JSON through Traiter, and the assertions read the last recorded message of a given
 * type.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace TordaRa.Tests
{
    public class OutilsAgentTests
    {
        /// <summary>
        /// Ecrire only records text, and Sortir lets the test push output as if the process
        /// produced it. Tuer raises Termine with code 1 at once, which is where the closing code 1
        /// checked below comes from.
        /// </summary>
        sealed class FauxTerminal : ITerminal
        {
            public event Action<string, string> Sortie;
            public event Action<int> Termine;
            public readonly List<string> Ecrit = new List<string>();
            public void Demarrer() { }
            public void Ecrire(string texte) { Ecrit.Add(texte); }
            public void Tuer() { Termine(1); }
            public void Sortir(string flux, string texte) { Sortie(flux, texte); }
        }

        /// <summary>
        /// Returns one service with a mixed-case state and start mode, fails every service action,
        /// and hands back the same FauxTerminal so tests can inspect what was written to it.
        /// </summary>
        sealed class FauxPoste : IPoste
        {
            public FauxTerminal Terminal = new FauxTerminal();
            public List<InfoProcessus> Processus() { return new List<InfoProcessus>(); }
            public string NomProcessus(int pid) { return ""; }
            public ResultatOutil TuerProcessus(int pid) { return ResultatOutil.Reussi(""); }
            public List<InfoService> Services()
            {
                return new List<InfoService> { new InfoService { Nom = "Spooler", Libelle = "Spouleur", Etat = "StartPending", Demarrage = "Automatic" } };
            }
            public ResultatOutil ActionService(string nom, string action) { return ResultatOutil.Echec(ErreurService.Message(1056)); }
            public ITerminal OuvrirTerminal() { return Terminal; }
        }

        readonly List<Dictionary<string, object>> _envoyes = new List<Dictionary<string, object>>();
        readonly List<int> _attentes = new List<int>();
        readonly FauxPoste _poste = new FauxPoste();
        /// <summary>
        /// Starts at 1000 and only moves when Attendre adds the requested milliseconds.
        /// </summary>
        long _temps = 1000;

        /// <summary>
        /// One value sets both the rate and the burst of terminal output.
        /// </summary>
        OutilsAgent Outils(int debit = 64000)
        {
            var c = new ContexteOutils
            {
                Poste = _poste,
                PidAgent = 77,
                RedemarrageAutorise = () => true,
                OutilsAutorise = () => true,
                Envoyer = m => _envoyes.Add(m),
                Maintenant = () => _temps,
                Attendre = ms => { _attentes.Add(ms); _temps += ms; },
                DebitTerminalParSeconde = debit,
                RafaleTerminal = debit,
            };
            return new OutilsAgent(c);
        }

        static Dictionary<string, object> M(string json) { return Json.Lire(json); }

        /// <summary>
        /// FindLast gives null when no message of that type was sent.
        /// </summary>
        Dictionary<string, object> Dernier(string type) { return _envoyes.FindLast(m => Json.Chaine(m, "t") == type); }

        [Fact]
        public void InviteDeCommandesEntreeSortieEtFermeture()
        {
            // A small rate, so two chunks of output exceed the burst and force at least one
            // Attendre.
            var o = Outils(debit: 1000);
            o.Traiter("a", "Jo", M("{\"t\":\"term_ouvre\"}"));
            Assert.Equal("ouvert", Json.Chaine(Dernier("term_etat"), "etat"));
            o.Traiter("a", "Jo", M("{\"t\":\"term_entree\",\"texte\":\"dir\\n\"}"));
            // A bare newline from the viewer reaches the terminal as a CRLF pair.
            Assert.Equal(new[] { "dir\r\n" }, _poste.Terminal.Ecrit);
            // Au-delà de la rafale, les morceaux attendent leur tour au débit de l'invite.
            _poste.Terminal.Sortir("err", new string('x', 2 * OutilsAgent.MorceauTerminal));
            var sorties = _envoyes.FindAll(m => Json.Chaine(m, "t") == "term_sortie");
            // Output of exactly twice MorceauTerminal characters goes out as two term_sortie
            // messages, each tagged with the viewer and the stream name.
            Assert.Equal(2, sorties.Count);
            Assert.All(sorties, m => { Assert.Equal("a", Json.Chaine(m, "sp")); Assert.Equal("err", Json.Chaine(m, "flux")); });
            Assert.NotEmpty(_attentes);
            o.Traiter("a", "Jo", M("{\"t\":\"term_ferme\"}"));
            Assert.Equal("ferme", Json.Chaine(Dernier("term_etat"), "etat"));
            // The code is the 1 raised by FauxTerminal.Tuer.
            Assert.Equal(1, Json.Nombre(Dernier("term_etat"), "code"));
            o.Traiter("a", "Jo", M("{\"t\":\"term_entree\",\"texte\":\"dir\"}"));
            // With the terminal closed, input is answered with a failed outil_resultat instead of
            // being written.
            Assert.False(Json.Booleen(Dernier("outil_resultat"), "ok"));
        }

        /// <summary>
        /// Accepts every prompt and counts Fermer calls, so the test can see the restart screen
        /// being closed.
        /// </summary>
        sealed class Ecran : IRedemarrageEffets
        {
            public int Fermetures;
            public bool SessionVisible() { return true; }
            public bool DemanderAccord(string qui, int delaiS) { return true; }
            public bool AfficherCompteARebours(string qui, int secondes) { return true; }
            public void Fermer() { Fermetures++; }
            public void Redemarrer(string qui) { }
            public void Annoncer(string sp, string etat, int secondes, string message) { }
        }

        [Fact]
        public void LaVisionneuseQuiPartFermeSonInviteEtAbandonneSaDemande()
        {
            var o = Outils();
            var ecran = new Ecran();
            o.BrancherRedemarrage(ecran);
            o.Traiter("a", "Jo", M("{\"t\":\"redemarrer\"}"));
            o.Traiter("a", "Jo", M("{\"t\":\"term_ouvre\"}"));
            int avant = _envoyes.Count;
            // Viewer b owns nothing, so its departure changes nothing. Viewer a's departure sends
            // no message, closes the screen once, and leaves room for a new term_ouvre.
            o.Quitte("b");
            Assert.Equal(0, ecran.Fermetures);
            o.Quitte("a");
            Assert.Equal(avant, _envoyes.Count);
            Assert.Equal(1, ecran.Fermetures);
            o.Traiter("a", "Jo", M("{\"t\":\"term_ouvre\"}"));
            Assert.Equal("ouvert", Json.Chaine(Dernier("term_etat"), "etat"));
        }

        [Fact]
        public void EtatEtDemarrageDesServicesEnMinuscules()
        {
            Outils().Traiter("a", "Jo", M("{\"t\":\"svc_demande\"}"));
            // After the JSON round trip, liste is a List<object> of dictionaries.
            var s = (Dictionary<string, object>)((List<object>)Dernier("svc_liste")["liste"])[0];
            Assert.Equal("startpending", s["etat"]);
            Assert.Equal("automatic", s["demarrage"]);
        }

        [Fact]
        public void OrdresInvalidesRefusesSansAgir()
        {
            var o = Outils();
            o.Traiter("a", "Jo", M("{\"t\":\"proc_tue\",\"pid\":\"x\"}"));
            Assert.Equal("Numéro de processus invalide.", Json.Chaine(Dernier("outil_resultat"), "message"));
            // The C# literal gives JSON a\\b, so the name holds a backslash and the order is
            // refused.
            o.Traiter("a", "Jo", M("{\"t\":\"svc_action\",\"nom\":\"a\\\\b\",\"action\":\"start\"}"));
            Assert.Equal("Ordre de service invalide.", Json.Chaine(Dernier("outil_resultat"), "message"));
            // An unsupported action still gets an outil_resultat labelled svc_action.
            o.Traiter("a", "Jo", M("{\"t\":\"svc_action\",\"nom\":\"Spooler\",\"action\":\"pause\"}"));
            Assert.Equal("svc_action", Json.Chaine(Dernier("outil_resultat"), "outil"));
            // Traiter returns false for a message type it does not handle.
            Assert.False(o.Traiter("a", "Jo", M("{\"t\":\"chat\"}")));
        }
    }
}
