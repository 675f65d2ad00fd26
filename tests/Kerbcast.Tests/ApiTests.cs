/*
 * Checks parts of the public API that need no scene: the world-model builder's records and its
 * kept error, the refusals of assembly reservations, and the guard that tells the main thread from
 * a worker. The assembly attribute runs every test class in this assembly one at a time, since the
 * tests share static game state.
 */
using System;
using System.Linq;
using Kerbcast.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kerbcast.Tests
{
    public class ApiTests
    {
        [Fact]
        public void BuilderKeepsRecordsAndFirstError()
        {
            var b = new WorldModelBuilder(this, 1, 1, 100);
            // Before any Scope call, Listed is refused.
            Assert.Throws<InvalidOperationException>(() => b.Listed(5));
            b.Scope("flight");
            b.Conic(7, 1, 0, 0.1, 700000, 0, 0, 0, 100, 100, 200);
            b.Name("Probe");
            // Name and Alias add no record of their own, so the builder still holds the one conic
            // record.
            b.Alias(8, 7);
            Assert.Null(b.FirstError);
            Assert.Equal(KinematicsKind.Conic, b.Records.Single().Kinematics);

            b.StateVector(9, 1, 100, new Vec3d(0, 0, 0), new Vec3d(1, 0, 0), 100, 200);
            b.Conic(7, 1, 0, 1.0, 700000, 0, 0, 0, 100, 100, 200);
            b.Alias(7, 8);
            // The first of these three calls puts the craft at the zero vector, and the error kept
            // names the body's centre, so the later calls do not replace that first message.
            Assert.Contains("body's centre", b.FirstError);

            Assert.True(b.TryConsume());
            // TryConsume succeeds only once, and after it the builder refuses Listed again.
            Assert.False(b.TryConsume());
            Assert.Throws<InvalidOperationException>(() => b.Listed(10));
        }

        [Theory]
        [InlineData("", "Mod", null, typeof(ArgumentException))]
        [InlineData("me", "Mod\n{", null, typeof(ArgumentException))]
        [InlineData("me", "", null, typeof(ArgumentException))]
        [InlineData("me", "UnityEngine.UI.dll", null, typeof(ArgumentException))]
        [InlineData("me", "Kerbcast.dll", null, typeof(ArgumentException))]
        [InlineData("me", "Mod", "you", typeof(InvalidOperationException))]
        public void ReservationRefusals(string owner, string assembly, string heldBy, Type thrown)
        {
            // Each row is refused for one cause: an empty owner, a name with a line break and
            // brace, an empty name, or a name already in use. A name held by another owner throws
            // InvalidOperationException instead of ArgumentException.
            Assert.Throws(thrown, () => ReservedAssemblies.Check(owner, assembly, heldBy));
        }

        [Fact]
        public void ReservationAcceptsAnOrdinaryMod()
        {
            // A name that only begins with System passes, and so does one already held by the same
            // owner.
            ReservedAssemblies.Check("me", "SystemX.dll", "me");
            Assert.False(ReservedAssemblies.IsReserved("SystemX"));
        }

        [Fact]
        public void WorkerThreadIsRefused()
        {
            var main = new MainThread();
            // The thread that has used the guard so far passes.
            main.Check("here");
            Exception e = null;
            var worker = new System.Threading.Thread(() => e = Record.Exception(() => main.Check("View")));
            worker.Start();
            worker.Join();
            Assert.IsType<InvalidOperationException>(e);
            // The worker's refusal carries the label given to Check.
            Assert.Contains("View", e.Message);
        }

    }
}
