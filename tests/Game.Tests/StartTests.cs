/*
 * Smoke tests of the first screen: with no stored session Start stops at the login card with the
 * base scene off; with a token from Guest it goes straight to that player's base.
 */
using UnityEngine.UIElements;
using Xunit;
using static KeelToOrbit.Tests.Harness;

namespace KeelToOrbit.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartReachesLoginScreen()
        {
            Reset();
            Start();
            Assert.True(Until(() => App.I.Root.Q<TextField>() != null), "no login card");
            Assert.False(App.I.Scene3D.gameObject.activeSelf);
        }

        [Fact]
        public void StoredTokenReachesBase()
        {
            Reset();
            var id = Guest();
            Start();
            Assert.True(Until(() => App.I.Scene3D.gameObject.activeSelf && Session.PlayerId == id));
        }
    }
}
