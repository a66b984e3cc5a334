/*
 * Checks that the Json helpers return neutral values ("", 0, false) for missing keys, nulls, wrong
 * types or a null object. It also checks that writing keeps insertion order, so equal dictionaries
 * give the same Inventaire.Empreinte and a changed value gives another.
 */
using System.Collections.Generic;
using Xunit;

namespace TordaRa.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ClesAbsentesDonnentDesValeursNeutres()
        {
            var d = Json.Lire("{\"a\":null,\"n\":\"x\",\"b\":\"true\"}");
            Assert.Equal("", Json.Chaine(d, "absente"));
            Assert.Equal("", Json.Chaine(d, "a"));
            Assert.Equal(0, Json.Nombre(d, "absente"));
            Assert.Equal(0, Json.Nombre(d, "n"));
            Assert.False(Json.Booleen(d, "absente"));
            // The string "true" does not count as a boolean.
            Assert.False(Json.Booleen(d, "b"));
            Assert.False(Json.Booleen(null, "ok"));
            // A top-level array is not an object, so Lire gives null; LireTableau reads it
            // instead.
            Assert.Null(Json.Lire("[1,2]"));
            Assert.Equal(2, Json.LireTableau("[1,{\"x\":2}]").Length);
        }

        [Fact]
        public void LaMemeEntreeDonneLeMemeTexte()
        {
            var m = new Dictionary<string, object> { { "t", "inventaire" }, { "ramGo", 8 }, { "logiciels", new List<object> { "a", "b" } } };
            var copie = new Dictionary<string, object> { { "t", "inventaire" }, { "ramGo", 8 }, { "logiciels", new List<object> { "a", "b" } } };
            Assert.Equal("{\"t\":\"inventaire\",\"ramGo\":8,\"logiciels\":[\"a\",\"b\"]}", Json.Ecrire(m));
            Assert.Equal(Inventaire.Empreinte(m), Inventaire.Empreinte(copie));
            copie["ramGo"] = 16;
            Assert.NotEqual(Inventaire.Empreinte(m), Inventaire.Empreinte(copie));
        }
    }
}
