/*
 * Exercises hook dispatch on plugins added to the running core. The tests cover argument binding,
 * out parameters, context injection, namespaces, callbacks, async hooks, base hooks, and conflicts
 * between return values. Further tests cover ordering by Defer, matching parameters to arguments,
 * decorators that add hooks and commands to a host plugin, command calls with permission guards,
 * and the HookEvent and HookContext types used directly. Each Loaded scope adds its plugins to the
 * core and removes them afterwards, so later hook calls find no subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using gardeVik.Command;
using gardeVik.Common;
using gardeVik.Plugins;
using gardeVik.Tests.Core;
using Xunit;

namespace gardeVik.Tests.Hooks
{
    [Collection("Core")]
    public class HookTests
    {
        public class Marker
        {
            public string Text;
        }

        public class Alpha : Plugin
        {
            public readonly List<string> Calls = new List<string>();
            public readonly ManualResetEventSlim AsyncRan = new ManualResetEventSlim();
            public int AsyncThread;
            public string Conflicts;

            /// <summary>
            /// A call with one argument fills b from its default value.
            /// </summary>
            [Hook] private string OnJoin(string a, string b = "b") => $"{a}+{b}";

            /// <summary>
            /// The out value is written back into the argument array the caller passed.
            /// </summary>
            [Hook] private void OnOut(string input, out string output) => output = input + "!";

            /// <summary>
            /// Returns nothing, so the value of the OnChain call comes from Beta, which receives
            /// the Marker added here.
            /// </summary>
            [Hook] private void OnChain(HookContext context) => context.AddContext(new Marker { Text = "from Alpha" });

            [Hook("OnSpace")] private void Plain() => Calls.Add("plain");

            /// <summary>
            /// Reachable as "ns.OnSpace" and also by the bare name, as the counts on the OnSpace
            /// calls show.
            /// </summary>
            [Hook("OnSpace", Namespace = "ns")] private void Spaced() => Calls.Add("spaced");

            [Hook("OnCallback", Namespace = "ns")] private void SpacedFirst(string s) => Calls.Add("first");

            [Hook("OnCallback")] private void WithCallback(string s, Action done) => done();

            /// <summary>
            /// Async runs the method off the calling thread, so CallHook returns before the method
            /// sets AsyncRan.
            /// </summary>
            [Hook, Async]
            private void OnAsync()
            {
                AsyncThread = Environment.CurrentManagedThreadId;
                AsyncRan.Set();
            }

            /// <summary>
            /// A name starting with an underscore is registered in BaseHookMethods, keyed by the
            /// name and holding the owning plugin.
            /// </summary>
            [Hook] private void _OnBase() { }

            [Hook]
            private int OnValue(HookContext context)
            {
                // Runs once every plugin has answered. ReturnConflicts lists each plugin whose
                // value differs from the one returned, or is null, which gives "".
                context.OnAfter += (_, e) => Conflicts = string.Join(",", e.context.ReturnConflicts?.Select(x => $"{((Plugin)x.Key).Name}={x.Value}") ?? new string[0]);
                return 1;
            }
        }

        public class Beta : Plugin
        {
            /// <summary>
            /// Public so the test can make Beta agree with Alpha's value of 1.
            /// </summary>
            public int Value = 2;

            /// <summary>
            /// Defer makes this run after Alpha. The Marker parameter is filled from the context,
            /// and its text becomes the hook's result.
            /// </summary>
            [Hook, Defer("Alpha")] private string OnChain(Marker marker) => marker.Text;

            [Hook] private int OnValue() => Value;
        }

        [Fact]
        public void HookCallReachesHookMethodsOfEverySubscribedPlugin()
        {
            Alpha alpha = new Alpha();
            Beta beta = new Beta();
            // Beta is added first, which decides whose OnValue result wins further on.
            using (new Loaded(beta, alpha))
            {
                // Fewer arguments than parameters take the defaults, more are dropped
                Assert.Equal("x+b", Interface.CallHook("OnJoin", "x"));
                // "z" has no parameter to go to and is dropped.
                Assert.Equal("x+y", Interface.CallHook("OnJoin", "x", "y", "z"));

                object[] args = { "in", null };
                // Passing the array itself, rather than spread values, lets the test read the out
                // value from args[1].
                Interface.CallHook("OnOut", args);
                Assert.Equal("in!", args[1]);

                // Beta defers to Alpha, so it runs after it and gets what Alpha put in the context
                Assert.Equal("from Alpha", Interface.CallHook("OnChain"));

                Interface.CallHook("ns.OnSpace");
                // A namespaced call reaches only the method registered in that namespace.
                Assert.Equal("spaced", Loaded.Join(alpha.Calls));
                Interface.CallHook("OnSpace");
                // The bare name runs both methods, so "spaced" now appears twice.
                Assert.Equal("plain,spaced,spaced", Loaded.Join(alpha.Calls));
                // A callback argument ends the scan; a namespaced method matched before it runs once
                alpha.Calls.Clear();
                Interface.CallHook("OnCallback", "x", (Action)(() => alpha.Calls.Add("callback")));
                Assert.Equal("callback,first", Loaded.Join(alpha.Calls));

                Assert.Null(Interface.CallHook("OnAsync"));
                Assert.True(alpha.AsyncRan.Wait(10000));
                // Confirms the async method ran on a different thread from the caller.
                Assert.NotEqual(Environment.CurrentManagedThreadId, alpha.AsyncThread);

                Assert.True(Interface.gardeVik.BaseHookMethods.ContainsKey("_OnBase"));
                // First's _OnBase is refused; removing First leaves Alpha's
                new Loaded(new First()).Dispose();
                // Key holds the plugin that owns the registered method.
                Assert.Same(alpha, Interface.gardeVik.BaseHookMethods["_OnBase"].Key);

                // The first plugin's value (Beta was added first) is returned; a different one is
                // a conflict
                Assert.Equal(2, Interface.CallHook("OnValue"));
                Assert.Equal("Alpha=1", alpha.Conflicts);
                beta.Value = 1;
                // With both plugins returning 1 there is no conflict, so Conflicts is the empty
                // join.
                Assert.Equal(1, Interface.CallHook("OnValue"));
                Assert.Equal("", alpha.Conflicts);
            }

            // Once the scope ends, Alpha's base hook is gone and no plugin answers OnJoin.
            Assert.False(Interface.gardeVik.BaseHookMethods.ContainsKey("_OnBase"));
            Assert.Null(Interface.CallHook("OnJoin", "x"));
        }

        public class Matcher : Plugin
        {
            public readonly List<string> Calls = new List<string>();

            /// <summary>
            /// The data rows give: ("a", 3) runs this one as "extended3"; ("a", "b") skips it
            /// because "b" is not an int; (5) skips it because 5 is not a string.
            /// </summary>
            [Hook("OnMatch")] private void Extended(string s, int n = 7) => Calls.Add("extended" + n);

            /// <summary>
            /// Taken only when both arguments fit as strings, including two nulls; ("a", 3) does
            /// not fit.
            /// </summary>
            [Hook("OnMatch", ParameterMatching = ParameterMatching.EqualOrLess)] private void Strict(string s, string t) => Calls.Add("strict");

            [Hook("OnMatch")] private void Typed(int n) => Calls.Add("typed");
        }

        [Theory]
        [InlineData("strict", "a", "b")]
        [InlineData("extended3", "a", 3)]
        [InlineData("typed", 5)]
        [InlineData("strict", null, null)]
        [InlineData("")]
        public void ParametersMatchArgumentsByCountAndType(string expected, params object[] args)
        {
            Matcher matcher = new Matcher();
            using (new Loaded(matcher))
            {
                Interface.CallHook("OnMatch", args);
                Assert.Equal(expected, Loaded.Join(matcher.Calls));
            }
        }

        public class First : Plugin
        {
            [Hook] private void OnOrder(List<string> log) => log.Add(Name);

            [Hook] private void _OnBase() { }
        }

        public class Second : Plugin
        {
            [Hook, Defer("First")] private void OnOrder(List<string> log) => log.Add(Name);
        }

        public class Third : Plugin
        {
            /// <summary>
            /// "NotLoaded" names no loaded plugin, and the expected order shows it does not hold
            /// Third back.
            /// </summary>
            [Hook, Defer("Second", "NotLoaded")] private void OnOrder(List<string> log) => log.Add(Name);
        }

        [Fact]
        public void DeferredPluginsRunAfterThoseTheyDeferTo()
        {
            List<string> log = new List<string>();
            // Plugins are added in reverse of the expected order, so the result comes from Defer
            // and not from add order.
            using (new Loaded(new Third(), new Second(), new First()))
            {
                Interface.CallHook("OnOrder", log);
            }

            Assert.Equal(new[] { "First", "Second", "Third" }, log);
        }

        public class Decorator : HookDecorator
        {
            public Decorator(Plugin plugin) : base(plugin)
            {
            }

            public string Tag = "decorated";

            /// <summary>
            /// While subscribed, this method answers OnDecorated instead of the host's own method.
            /// </summary>
            [Hook] private string OnDecorated(string s) => $"{Tag} {s}";

            [Command("decor")] private string Decor(string s) => "command " + s;
        }

        public class Host : Plugin
        {
            public Decorator Decorator;

            [Hook] private string OnDecorated(string s) => "host " + s;

            public Host()
            {
                // Runs when Loaded adds the host to the manager, so the decorator is subscribed
                // before any hook call.
                OnAddedToManager.Add((plugin, manager) => (Decorator = new Decorator(this)).Subscribe());
            }
        }

        [Fact]
        public void DecoratorSubscribesAndUnsubscribesItsHooksAndCommands()
        {
            Host host = new Host();
            using (new Loaded(host))
            {
                Assert.Equal("decorated x", Interface.CallHook("OnDecorated", "x"));
                Assert.Equal("command y", Interface.CallCommand("decor", null, "y"));
                // Unsubscribing restores the host's own hook and removes the "decor" command.
                host.Decorator.Unsubscribe();
                Assert.Equal("host x", Interface.CallHook("OnDecorated", "x"));
                Assert.Null(Interface.CallCommand("decor", null, "y"));
                (host.Decorator = new Decorator(host) { Tag = "again" }).Subscribe();
                Assert.Equal("again x", Interface.CallHook("OnDecorated", "x"));
                // Removes the hook name from the host's dispatcher, after which a direct Dispatch
                // call returns null.
                host.Dispatcher.RemoveHookMethod("OnDecorated");
                Assert.Null(host.Dispatcher.Dispatch("OnDecorated", new object[] { "x" }));
            }
        }

        public class Greeter : Plugin
        {
            /// <summary>
            /// The Args parameter receives the call. A null caller prints as "console".
            /// </summary>
            [Command("greet")] private string Greet(string name, Args call) => $"hello {name} from {call.Caller?.Id ?? "console"}";

            /// <summary>
            /// The data shows a null caller passes this guard, while player 7 without the
            /// permission gets null.
            /// </summary>
            [Command("secret"), Allows("greeter.secret")] private string Secret() => "secret";

            /// <summary>
            /// Arguments holds every word given after the command name.
            /// </summary>
            [Command("argsonly")] private string ArgsOnly(Args call) => string.Join(",", call.Arguments);
        }

        [Fact]
        public void CommandRunsItsMethodForTheCaller()
        {
            using (new Loaded(new Greeter()))
            {
                Assert.Equal("hello bob from console", Interface.CallCommand("greet", null, "bob"));
                // Words past the parameters before Args stay in its Arguments only
                Assert.Equal("hello bob from console", Interface.CallCommand("greet", null, "bob", "extra", "words"));
                Assert.Equal("a,b", Interface.CallCommand("argsonly", null, "a", "b"));
                Assert.Equal("hello ann from 7", Interface.CallCommand("greet", new TestPlayer("7"), "ann"));
                Assert.Equal("secret", Interface.CallCommand("secret", null));
                Assert.Null(Interface.CallCommand("secret", new TestPlayer("7")));
                Assert.Equal("secret", Interface.CallCommand("secret", new TestPlayer("8", "greeter.secret")));
                // An unknown command returns null.
                Assert.Null(Interface.CallCommand("nothing", null));
            }
        }

        [Fact]
        public void HookContextInjectsValidatesAndInvokesCallbacksOnce()
        {
            TestPlayer player = new TestPlayer("1");
            HookEvent e = new HookEvent(new object[] { "text", 5 });
            e.context.AddContext("other").AddContext(typeof(IPlayer), player);
            // Expects the argument "text", not the context entry "other".
            Assert.Equal("text", e.context.OfType<string>());
            Assert.True(e.TryInject(typeof(int), out object number));
            Assert.Equal(5, number);
            Assert.True(e.TryInject(typeof(IPlayer), out object injected));
            Assert.Same(player, injected);
            // The player was registered under IPlayer, so asking for the concrete TestPlayer type
            // finds nothing.
            Assert.False(e.TryInject(typeof(TestPlayer), out _));

            Alpha alpha = new Alpha();
            Beta beta = new Beta();
            // Validate passes when every return value equals FinalValue.
            HookContext agreeing = new HookContext("OnValue", new List<Plugin> { alpha, beta }) { FinalValue = 5 };
            agreeing.ReturnValues["Alpha"] = 5;
            agreeing.ReturnValues["Beta"] = 5;
            Assert.True(agreeing.Validate());
            HookContext conflicting = new HookContext("OnValue", new List<Plugin> { alpha, beta }) { FinalValue = 5 };
            conflicting.ReturnValues["Alpha"] = 5;
            conflicting.ReturnValues["Beta"] = 6;
            Assert.False(conflicting.Validate());
            // ReturnConflicts is keyed by plugin and holds the differing value, here Beta with 6.
            Assert.Equal(6, Assert.Single(conflicting.ReturnConflicts, x => x.Key == beta).Value);

            // For each end state, the first Invoke after Start fires Before. The Invoke after the
            // state change fires that state's callback and After. The three extra Invokes fire
            // nothing, so each callback runs exactly once.
            foreach (EventState end in new[] { EventState.Completed, EventState.Canceled, EventState.Failed })
            {
                List<string> calls = new List<string>();
                HookEvent ev = new HookEvent();
                ev.context.OnBefore = (_, _) => calls.Add("Before");
                ev.context.OnCompleted = (_, _) => calls.Add("Completed");
                ev.context.OnCanceled = (_, _) => calls.Add("Canceled");
                ev.context.OnFailed = (_, _) => calls.Add("Failed");
                ev.context.OnAfter = (_, _) => calls.Add("After");
                ev.Start();
                ev.context.Invoke(ev);
                ev.state = end;
                for (int i = 0; i < 3; i++)
                {
                    ev.context.Invoke(ev);
                }

                Assert.Equal(new[] { "Before", end.ToString(), "After" }, calls);
            }
        }
    }
}
