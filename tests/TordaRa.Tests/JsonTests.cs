using System.Collections.Generic;
using Xunit;

namespace TordaRa.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ClesAbsentesDonnentDesValeursNeutres()
        {
            var d = Json.Lire("{\"a\":null,\"n\":\"x\"}");
            Assert.Equal("", Json.Chaine(d, "absente"));
            Assert.Equal("", Json.Chaine(d, "a"));
            Assert.Equal(0, Json.Nombre(d, "absente"));
            Assert.Equal(0, Json.Nombre(d, "n"));
            Assert.False(Json.Booleen(d, "absente"));
            Assert.False(Json.Booleen(null, "ok"));
            Assert.Null(Json.Lire("[1,2]"));
        }
    }
}
