/*
 * Checks that Options.Lire turns command-line arguments into flags and values. Switches match
 * whatever their case, and the server address is trimmed. After --maj-finir, the pid and target
 * are taken, and the remaining arguments are kept as one replay string instead of being applied.
 */
using Xunit;

namespace TordaRa.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void LesInterrupteursEtLeServeurSontLus()
        {
            var o = Options.Lire(new[] { "--console", "--serveur", " http://127.0.0.1:8/postes ", "--sans-run", "--SANS-UI", "--marque", "acme" });
            Assert.True(o.Console);
            Assert.Equal("http://127.0.0.1:8/postes", o.Serveur);
            Assert.True(o.SansRun && o.SansUi);
            Assert.False(o.Silencieux || o.DesinstallerTout || o.Background);
            Assert.Equal(0, o.MajPid);
        }

        [Fact]
        public void MajFinirGardeLesArgumentsARejouer()
        {
            // As Maj.Appliquer writes it: pid, target, then the replayed arguments.
            var o = Options.Lire(new[] { "--maj-finir", "42", "/c/TordaRa.exe", "--console", "--serveur", "http://x/a b" });
            Assert.Equal(42, o.MajPid);
            Assert.Equal("/c/TordaRa.exe", o.MajCible);
            Assert.Equal("--console --serveur \"http://x/a b\"", o.MajArguments);
            Assert.False(o.Console);
            // A pid that is not a number leaves MajPid at 0.
            Assert.Equal(0, Options.Lire(new[] { "--maj-finir", "x", "/c" }).MajPid);
        }
    }
}
