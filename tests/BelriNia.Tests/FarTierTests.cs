using BelriNia.EasyBake.Far;
using UnityEngine;
using Xunit;

namespace BelriNia.Tests
{
    public class FarTierTests
    {
        // The far trees are placed on a worker by replaying the game's placement with FarVegRng; the
        // replay only matches the live world while FarVegRng draws the engine generator's sequence.
        [Fact]
        public void FarVegRngDrawsTheEngineSequence()
        {
            Random.InitState(12345);
            FarVegRng rng = FarVegRng.FromSeed(12345);
            for (int i = 0; i < 50; i++)
            {
                Assert.Equal(Random.value, rng.value);
                Assert.Equal(Random.Range(-3f, 7f), rng.Range(-3f, 7f));
                Assert.Equal(Random.Range(0, 9), rng.Range(0, 9));
                Assert.Equal(Random.insideUnitCircle, rng.insideUnitCircle);
            }
            FarVegRngSelfTest.ReadState(out int a, out int b, out int c, out int d);
            Assert.True(rng.SameState(a, b, c, d));
        }
    }
}
