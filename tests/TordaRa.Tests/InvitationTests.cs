/*
 * Exercises the invitation flow against a fresh bridge stub in each test. An operator session
 * creates an invitation, and the code is cut from the end of its link. Invitation.Infos resolves
 * that code, and the program run with --invitation enrolls and installs the station. The operator
 * session then finds the station supervised under the invitation's client name.
 */
using System;
using System.IO;
using Xunit;

namespace TordaRa.Tests
{
    /// <summary>
    /// La mise sous supervision par un lien d'invitation : le code que le compte opérateur a créé,
    /// lu par Invitation.Infos, puis suivi par le programme (--invitation CODE --serveur BASE).
    /// </summary>
    public class InvitationTests
    {
        /// <summary>
        /// The expected space name, taken from the operator test settings.
        /// </summary>
        static string Espace { get { return Json.Chaine(SessionOperateurTests.Reglages, "espace"); } }

        static string CodeDe(InfoInvitation inv)
        {
            // The code is the last path segment of the link, normalized the way the program
            // expects it.
            return CodeInvitation.Normaliser(inv.Lien.Substring(inv.Lien.LastIndexOf('/') + 1));
        }

        [Fact]
        public void InfosLitUnCodeQueLeServeurAFrappe()
        {
            using (var b = new PontBridge())
            {
                var inv = SessionOperateurTests.Connecter(b).CreerInvitation("Boulangerie Durand", "");
                Assert.True(inv.Ok);
                Assert.Equal(Espace, inv.Espace);
                Assert.NotEqual("", CodeDe(inv));

                Assert.Equal(Espace, Json.Chaine(Invitation.Infos(b.Base, CodeDe(inv)), "espace"));
                // A well-formed code the server never issued gives null.
                Assert.Null(Invitation.Infos(b.Base, "0123456789abcdef"));
            }
        }

        [Fact]
        public void LeProgrammeMetLePosteSousSupervision()
        {
            using (var b = new PontBridge())
            {
                var s = SessionOperateurTests.Connecter(b);
                string code = CodeDe(s.CreerInvitation("Boulangerie Durand", ""));
                string maison = Programme.NouvelleMaison();
                string dossier = Programme.Dossier(maison);
                try
                {
                    // Un code que le serveur n'a pas frappé : rien n'est installé.
                    var p = Programme.Lancer("--invitation 0123456789abcdef --serveur " + b.Base + " --silencieux", maison);
                    Assert.True(p.WaitForExit(60000));
                    // A refused code exits with 1 and writes no config.json.
                    Assert.Equal(1, p.ExitCode);
                    Assert.Contains("invitation : lien invalide ou injoignable", Programme.JournalDe(maison));
                    Assert.False(File.Exists(Path.Combine(dossier, "config.json")));

                    p = Programme.Lancer("--invitation " + code + " --serveur " + b.Base + " --silencieux", maison);
                    Assert.True(p.WaitForExit(60000));
                    Assert.Equal(0, p.ExitCode);
                    // The config.json written at enrollment holds the server base and a non-empty
                    // secret. Its station id is checked against both the log and the operator's
                    // list.
                    var config = Json.Lire(File.ReadAllText(Path.Combine(dossier, "config.json")));
                    string id = Json.Chaine(config, "id");
                    Assert.Equal(b.Base, Json.Chaine(config, "serveur"));
                    Assert.NotEqual("", Json.Chaine(config, "secret"));
                    Assert.True(File.Exists(Path.Combine(dossier, "TordaRa.exe")));
                    string journal = Programme.JournalDe(maison);
                    Assert.Contains("poste mis en service (" + id + ")", journal);
                    Assert.Contains("invitation : poste mis sous supervision (" + Espace + ")", journal);

                    // The operator must see exactly one station, with the same id, marked
                    // supervised and bearing the client name given to the invitation.
                    var poste = Assert.Single(s.Postes());
                    Assert.Equal(id, poste.Id);
                    Assert.True(poste.Supervise);
                    Assert.Equal("Boulangerie Durand", poste.Client);
                }
                finally
                {
                    // La copie installée, que Enroler a démarrée en tâche de fond.
                    Programme.ArreterCopiesDe(dossier);
                }
            }
        }
    }
}
