/*
 * Checks the subclassing calls on real forms. SubclassWindow's returned reference must be at least
 * 1 and match the one written through its pointer. UnsubclassWindow gives 0 once and -1 for a
 * reference it no longer knows. KillSubClassing removes every manager, so neither reference can be
 * found or released afterwards.
 */
using System.Windows.Forms;
using Xunit;

namespace CyleDor.Tests
{
    public unsafe class SubclassTests
    {
        [Fact]
        public void SubclassWindowHandsOutAReferenceThatUnsubclassReleases()
        {
            using (Form chart = new Form())
            {
                int res;
                int reference = Module1.SubclassWindow(chart.Handle.ToInt32(), &res);
                Assert.True(reference >= 1);
                Assert.Equal(reference, res);
                Assert.Equal(0, Module1.UnsubclassWindow(reference));
                Assert.Equal(-1, Module1.UnsubclassWindow(reference));
            }
        }

        [Fact]
        public void KillSubClassingDropsEveryWindow()
        {
            using (Form chart = new Form())
            using (Form other = new Form())
            {
                int res;
                int first = Module1.SubclassWindow(chart.Handle.ToInt32(), &res);
                // Reusing res is harmless because only the returned references are kept.
                int second = Module1.SubclassWindow(other.Handle.ToInt32(), &res);
                Module1.KillSubClassing();
                Assert.Null(ManagedHookManager.GetByRef(first));
                Assert.Null(ManagedHookManager.GetByRef(second));
                Assert.Equal(-1, Module1.UnsubclassWindow(first));
            }
        }
    }
}
