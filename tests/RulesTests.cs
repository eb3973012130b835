/*
 * Tests the timing rules directly with hand-picked times: the ring lease, swing detection, the
 * pulse gate, pulse ordering, request freshness and the hop pose curves.
 */
using Xunit;

namespace ZombieTransportation.Tests
{
    public sealed class RulesTests
    {
        [Fact]
        public void RingLeaseIsKeptByItsHolderAndTakenByAnotherOnlyAfterExpiry()
        {
            var lease = new RingLease();
            // Holder 1 still holds at 0.2, so holder 2's renewal is refused. After 1 renews at
            // 0.3, a release by 2 changes nothing. Holder 2 takes over at 0.75, so the lease
            // lapses between 0.4 and 0.45 seconds after the last renewal.
            lease.Renew(1, 0.0);
            lease.Renew(2, 0.2);
            Assert.True(lease.IsActive(1, 0.2));
            Assert.False(lease.IsActive(2, 0.2));
            lease.Renew(1, 0.3);
            lease.Release(2);
            Assert.True(lease.IsActive(1, 0.7));
            lease.Renew(2, 0.75);
            Assert.True(lease.IsActive(2, 0.8));
            Assert.False(lease.IsActive(1, 0.8));
            lease.Release(2);
            Assert.False(lease.IsActive(2, 0.8));
        }

        [Fact]
        public void SwingDetectorPulsesOnAFastCrossingAfterArmingAndCooldown()
        {
            var detector = new SwingDetector();
            float strength = 0f;
            bool Pulse(float position, double now) => detector.TryPulse(position, 0.1f, now, 0.1f, 0.55f, 0.14f, out strength);
            // Crossings before 0.5 pulse nothing. The 0.01 to 0.12 crossing at 0.5 pulses with
            // strength 0.5, and a crossing 0.05 later is refused. The faster -0.12 to 0.2 crossing
            // at 0.7 reaches strength 1.
            Assert.False(Pulse(0f, 0.0));
            Assert.False(Pulse(0.2f, 0.1));
            Assert.False(Pulse(-0.05f, 0.2));
            Assert.False(Pulse(-0.1f, 0.3));
            Assert.False(Pulse(0.01f, 0.4));
            Assert.True(Pulse(0.12f, 0.5));
            Assert.Equal(0.5f, strength, 3);
            Assert.False(Pulse(-0.12f, 0.55));
            Assert.True(Pulse(0.2f, 0.7));
            Assert.Equal(1f, strength);
        }

        [Fact]
        public void PulseGateRejectsBadHoldersStaleFutureAndReplayedRequestsAndSharesItsCooldown()
        {
            var gate = new BellPulseGate();
            // Holder 0 is refused, as are sent times 0.8 behind or 0.2 ahead of now. After 10.0 is
            // accepted, 10.05 is refused both at 10.05 and at 10.2, and so is a replay of 10.0,
            // while 10.1 at 10.2 passes.
            Assert.False(gate.TryAccept(0, 10.0, 10.0, 0.14));
            Assert.False(gate.TryAccept(1, 9.2, 10.0, 0.14));
            Assert.False(gate.TryAccept(1, 10.2, 10.0, 0.14));
            Assert.True(gate.TryAccept(1, 10.0, 10.0, 0.14));
            Assert.False(gate.TryAccept(2, 10.05, 10.05, 0.14));
            Assert.False(gate.TryAccept(2, 10.05, 10.2, 0.14));
            Assert.False(gate.TryAccept(1, 10.0, 10.2, 0.14));
            Assert.True(gate.TryAccept(2, 10.1, 10.2, 0.14));
        }

        [Fact]
        public void PulseStateOrderDropsOlderNegativeAndEarlierEqualStates()
        {
            var order = new PulseStateOrder();
            // Negative sequences and NaN times are refused. A lower sequence loses even with a
            // later time, and an equal sequence needs an equal or later time.
            Assert.False(order.TryApply(-1, 1.0));
            Assert.True(order.TryApply(2, 5.0));
            Assert.False(order.TryApply(1, 6.0));
            Assert.False(order.TryApply(2, 4.9));
            Assert.True(order.TryApply(2, 5.0));
            Assert.False(order.TryApply(3, double.NaN));
        }

        [Fact]
        public void FreshRequestsAreAtMostATenthAheadAndThreeQuartersOld()
        {
            // Both bounds are inclusive: 0.1 ahead and 0.75 behind now pass, while anything beyond
            // them, or NaN, does not.
            Assert.True(NetworkRules.IsFresh(10.1, 10.0));
            Assert.False(NetworkRules.IsFresh(10.11, 10.0));
            Assert.True(NetworkRules.IsFresh(9.25, 10.0));
            Assert.False(NetworkRules.IsFresh(9.24, 10.0));
            Assert.False(NetworkRules.IsFresh(double.NaN, 10.0));
        }

        [Fact]
        public void HopStaysGroundedForAFifthOfTheCycleThenRisesAsTheWaistBends()
        {
            Assert.Equal(0f, HopPose.Height(0.1f));
            Assert.Equal(1f, HopPose.Height(1.6f), 4);
            Assert.Equal(4.5f, HopPose.Waist(0.1f), 4);
            Assert.Equal(-7.5f, HopPose.Waist(0.6f), 4);
        }
    }
}
