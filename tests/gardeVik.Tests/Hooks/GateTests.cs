/*
 * Checks that permission attributes on hook methods decide which methods run for a caller. Guarded
 * has one OnGate method per guard form, plus one method with two guards and one with none. Each
 * method records its name in Ran. The theory loads the plugin, calls the hook with a player
 * holding the listed permissions, and compares the sorted names with the expected set.
 */
using System.Collections.Generic;
using gardeVik.Common;
using gardeVik.Plugins;
using Xunit;

namespace gardeVik.Tests.Hooks
{
    /// <summary>
    /// Tests in one xUnit collection do not run in parallel, so these tests share the running core
    /// without interfering.
    /// </summary>
    [Collection("Core")]
    public class GateTests
    {
        /// <summary>
        /// A gate resolved from the application container: allows "x" to anyone
        /// </summary>
        public class OnlyXGate : IGate
        {
            /// <summary>
            /// Looks only at the permission name and ignores the player, so method G passes for
            /// every caller, including a null one.
            /// </summary>
            public bool Allows(string permission, params object[] arguments) => permission == "x";
            public bool Denies(string permission, params object[] arguments) => permission != "x";
            /// <summary>
            /// The three set checks on this gate always return false; only Allows is used with it
            /// here.
            /// </summary>
            public bool Any(string[] permissions, params object[] arguments) => false;
            public bool All(string[] permissions, params object[] arguments) => false;
            public bool None(string[] permissions, params object[] arguments) => false;
        }

        /// <summary>
        /// A gate the application container cannot create
        /// </summary>
        public abstract class UnbuiltGate : OnlyXGate
        {
        }

        public class Guarded : Plugin
        {
            public readonly List<string> Ran = new List<string>();

            [Hook("OnGate"), Allows("p")] private void A(IPlayer player) => Ran.Add("allows");

            [Hook("OnGate"), Denies("p")] private void D(IPlayer player) => Ran.Add("denies");

            [Hook("OnGate"), Any("p", "q")] private void Y(IPlayer player) => Ran.Add("any");

            [Hook("OnGate"), All("p", "q")] private void L(IPlayer player) => Ran.Add("all");

            [Hook("OnGate"), None("p", "q")] private void N(IPlayer player) => Ran.Add("none");

            [Hook("OnGate"), Allows("x", GateType = typeof(OnlyXGate))] private void G(IPlayer player) => Ran.Add("gate");

            /// <summary>
            /// UnbuiltGate is abstract. No data row expects "unbuilt", not even the "" row, where a
            /// plain None("p") passes: a guard whose gate cannot be created keeps the method from
            /// running.
            /// </summary>
            [Hook("OnGate"), None("p", GateType = typeof(UnbuiltGate))] private void U(IPlayer player) => Ran.Add("unbuilt");

            /// <summary>
            /// Both guards must pass. The "p" row runs it, while "p,q" does not because q is held.
            /// </summary>
            [Hook("OnGate"), Allows("p"), Denies("q")] private void B(IPlayer player) => Ran.Add("both");

            [Hook("OnGate")] private void O(IPlayer player) => Ran.Add("open");
        }

        /// <summary>
        /// The "" row gives a player with no permissions, and the null row gives no player at all.
        /// </summary>
        [Theory]
        [InlineData("", "denies,gate,none,open")]
        [InlineData("p", "allows,any,both,gate,open")]
        [InlineData("p,q", "all,allows,any,gate,open")]
        [InlineData("q", "any,denies,gate,open")]
        [InlineData(null, "gate,open")]
        public void GatedHookRunsOnlyForAPlayerWhoPasses(string perms, string expected)
        {
            Guarded guarded = new Guarded();
            using (new Loaded(guarded))
            {
                // RemoveEmptyEntries makes "" an empty permission set instead of a set holding one
                // empty name.
                TestPlayer player = perms == null ? null : new TestPlayer("1", perms.Split(',', System.StringSplitOptions.RemoveEmptyEntries));
                Interface.CallHook("OnGate", player);
                // Join sorts the names, so the order in which the hook methods ran does not
                // matter.
                Assert.Equal(expected, Loaded.Join(guarded.Ran));
            }
        }
    }
}
