/*
 * Checks that Alea.Entier(n) stays within 0 to n-1 and reaches every value over 2000 draws of 54.
 * Entier(1) must always give 0.
 */
using System.Collections.Generic;
using Xunit;

namespace TordaRa.Tests
{
    public class AleaTests
    {
        [Fact]
        public void EntierTireToutesLesValeursDeZeroAMaxMoinsUn()
        {
            // The alphabet of the suggested password has 54 signs.
            var vus = new HashSet<int>();
            for (int i = 0; i < 2000; i++)
            {
                int v = Alea.Entier(54);
                Assert.InRange(v, 0, 53);
                vus.Add(v);
            }
            Assert.Equal(54, vus.Count);
            Assert.Equal(0, Alea.Entier(1));
        }
    }
}
