/*
 * Tests the promise library through its public API: creating and settling promises, following
 * other promises, chaining, combining, blocking waits, and reuse of pooled instances. The helpers
 * read results by attaching Done handlers and checking straight afterwards, so they expect
 * handlers on a settled promise to run before Done returns. Attach runs a test's setup either
 * before or after the promise settles, so each theory checks both orders with the same assertions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using gardeVik;
using Xunit;

namespace gardeVik.Tests.Promises
{
    /// <summary>
    /// The promise library through its public API: create and settle, chain, combine, wait.
    /// </summary>
    public class PromiseTests
    {
        /// <summary>
        /// One shared instance lets the assertions use Assert.Same to prove the reason passed
        /// through unchanged.
        /// </summary>
        private static readonly Exception Boom = new InvalidOperationException("boom");

        /// <summary>
        /// The value a settled promise ends its chain with (fails when it is still pending).
        /// </summary>
        private static T ValueOf<T>(IThenable<T> promise)
        {
            // Stays default and unflagged while the promise is pending, so the assertion below
            // fails instead of returning a false default.
            T value = default;
            bool fulfilled = false;
            promise.Done(v =>
            {
                value = v;
                fulfilled = true;
            }, reason => throw new Xunit.Sdk.XunitException("rejected: " + reason));
            Assert.True(fulfilled, "promise is not fulfilled");
            return value;
        }

        /// <summary>
        /// The reason a settled promise was rejected with, or null when it is not rejected.
        /// </summary>
        private static Exception ReasonOf(IThenable promise)
        {
            Exception reason = null;
            // No fulfillment handler is given, so a fulfilled or still pending promise leaves
            // reason null.
            promise.Done(null, r => reason = r);
            return reason;
        }

        /// <summary>
        /// Attaches handlers before or after the promise settles, as the theories ask.
        /// </summary>
        private static T Attach<T>(bool settleFirst, Action settle, Func<T> attach)
        {
            if (settleFirst)
            {
                settle();
            }
            // The setup runs between the two possible settle points; its result is what the theory
            // inspects.
            T attached = attach();
            if (!settleFirst)
            {
                settle();
            }
            return attached;
        }

        [Fact]
        public void CreateAndSettle()
        {
            var reported = new List<float>();
            ISettleablePromise<int> created = Promise.Create<int>();
            // Progress returns a promise that follows created, and reported collects every
            // progress value along the way.
            IThenable<int> observed = ((IThenable<int>)created).Progress(reported.Add);
            created.ReportProgress(0.5f);
            Assert.Equal(PromiseState.Pending, created.State);
            created.ReportFulfilled(3);
            // Fulfilling adds a final progress of 1 after the reported 0.5.
            Assert.Equal(new[] { 0.5f, 1f }, reported);
            Assert.Equal(3, ValueOf(observed));

            ISettleablePromise<int> rejected = Promise.Create<int>();
            rejected.ReportRejected(Boom);
            Assert.Same(Boom, ReasonOf(rejected));

            Assert.Equal("x", ValueOf(Promise.Create<string>((resolve, reject) => resolve("x"))));
            Assert.Same(Boom, ReasonOf(Promise.Create<string>((resolve, reject) => reject(Boom))));
            // A resolver that throws rejects the promise with the thrown exception.
            Assert.Same(Boom, ReasonOf(Promise.Create<string>((resolve, reject) => throw Boom)));
            Assert.Equal(PromiseState.Fulfilled, Promise.Create((fulfill, reject) => fulfill()).State);

            Assert.Equal(5, ValueOf(Promise.Resolve(5)));
            Assert.Equal(PromiseState.Fulfilled, Promise.Resolve().State);
            Assert.Same(Boom, ReasonOf(Promise.Reject<int>(Boom)));
        }

        [Fact]
        public void ResolveWithAPromiseFollowsIt()
        {
            ISettleablePromise<int> inner = Promise.Create<int>();
            // Resolving with a promise follows it, so both stay pending until inner settles.
            IPromise<int> viaResolve = Promise.Resolve<int>(inner);
            IPromise<object> viaResolver = Promise.Create<object>((resolve, reject) => resolve(inner));
            Assert.Equal(PromiseState.Pending, viaResolve.State);
            Assert.Equal(PromiseState.Pending, viaResolver.State);

            inner.ReportFulfilled(7);

            Assert.Equal(7, ValueOf(viaResolve));
            Assert.Equal(7, ValueOf(viaResolver));
        }

        [Fact]
        public void Chain()
        {
            var steps = new List<string>();
            ISettleablePromise<int> start = Promise.Create<int>();
            // With 20: doubled to 40, then 41 through a resolved promise. The next handler logs
            // "then 41", after which the handler's throw skips to Catch. Finally runs, and the
            // chain ends fulfilled with "end".
            IThenable<string> chain = start
                .Then(v => v * 2)
                .Then<int>(v => Promise.Resolve(v + 1))
                .Then(v => steps.Add("then " + v))
                .Then(() => throw Boom)
                .Catch(reason => steps.Add("catch " + reason.Message))
                .Finally(() => steps.Add("finally"))
                .Then(() => "end");

            start.ReportFulfilled(20);

            Assert.Equal("end", ValueOf(chain));
            Assert.Equal(new[] { "then 41", "catch boom", "finally" }, steps);
        }

        [Fact]
        public void IPromiseThenGivesTypedPromises()
        {
            // The forms the core uses: Then(() => value) and Then(() => promise) on an IPromise.
            IPromise untyped = Promise.Resolve();
            // A value-returning handler on an untyped promise gives a typed promise.
            IPromise<string> typed = untyped.Then(() => "loaded");
            Assert.Equal("loaded", ValueOf(typed));

            ISettleablePromise<int> later = Promise.Create<int>();
            // The cast selects the form that follows the returned promise, so followed waits for
            // later.
            IPromise followed = Promise.Resolve().Then(() => (IPromise)later);
            Assert.Equal(PromiseState.Pending, followed.State);
            later.ReportFulfilled(1);
            Assert.Equal(PromiseState.Fulfilled, followed.State);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RejectionPassesDownToTheFirstCatch(bool settleFirst)
        {
            ISettleablePromise<int> start = Promise.Create<int>();
            var passed = new List<string>();
            Exception caught = null;
            // The rejection skips both Then handlers and is taken by the first Catch. Because that
            // Catch recovered, the second one is skipped and the chain ends with 1.
            IThenable<int> chain = Attach(settleFirst, () => start.ReportRejected(Boom), () => start
                .Then(v => passed.Add("then"))
                .Then(() => passed.Add("then again"))
                .Catch(reason => caught = reason)
                .Catch(reason => passed.Add("second catch"))
                .Then(() => 1));

            Assert.Same(Boom, caught);
            Assert.Empty(passed);
            Assert.Equal(1, ValueOf(chain));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ThrowingHandlerRejectsItsOwnResultOnly(bool settleFirst)
        {
            ISettleablePromise<int> start = Promise.Create<int>();
            IThenable<int> failing = null;
            IThenable<int> sibling = Attach(settleFirst, () => start.ReportFulfilled(1), () =>
            {
                // Throws for 1, which start holds. The sibling built on the same start still gets
                // 1 + 1 = 2.
                failing = start.Then(v => v == 1 ? throw Boom : v);
                return start.Then(v => v + 1);
            });

            Assert.Same(Boom, ReasonOf(failing));
            Assert.Equal(2, ValueOf(sibling));
        }

        [Fact]
        public void DoneWithoutRejectionHandlerThrowsUnhandled()
        {
            ISettleablePromise<int> pending = Promise.Create<int>();
            // Done without a rejection handler makes the later ReportRejected call itself throw.
            pending.Done();
            var thrown = Assert.Throws<PromiseUnhandledException>(() => pending.ReportRejected(Boom));
            Assert.Same(Boom, thrown.InnerException);

            // On an already rejected promise, Done throws at once.
            thrown = Assert.Throws<PromiseUnhandledException>(() => Promise.Reject(Boom).Done());
            Assert.Same(Boom, thrown.InnerException);
        }

        [Fact]
        public void SettlingTwiceIsRefused()
        {
            ISettleablePromise<int> promise = Promise.Create<int>();
            promise.ReportFulfilled(1);
            // Both late settle calls throw, and the value stays the first one.
            Assert.Throws<PromiseStateException>(() => promise.ReportFulfilled(2));
            Assert.Throws<PromiseStateException>(() => promise.ReportRejected(Boom));
            Assert.Equal(1, ValueOf(promise));
        }

        [Fact]
        public void Combine()
        {
            ISettleablePromise<int> first = Promise.Create<int>();
            ISettleablePromise<int> second = Promise.Create<int>();
            ISettleablePromise<int> third = Promise.Create<int>();
            ISettleablePromise<int> fourth = Promise.Create<int>();
            // Values come back in input order, [1, 2], even though the resolved one settled first.
            IPromise<int[]> all = Promise.All<int>(first, Promise.Resolve(2));
            // Each result is typed by its outcome: a fulfilled value or a rejection reason.
            IPromise<IPromiseAllSettledResult[]> settled = Promise.AllSettled<int>(second, Promise.Reject<int>(Boom));
            // Any ignores the rejected input and waits for third.
            IPromise<int> any = Promise.Any<int>(Promise.Reject<int>(Boom), third);
            // Race settles with the first input to settle; its second input never settles.
            IPromise<int> race = Promise.Race<int>(fourth, Promise.Create<int>());
            Assert.All(new IPromise[] { all, settled, any, race }, p => Assert.Equal(PromiseState.Pending, p.State));

            first.ReportFulfilled(1);
            second.ReportFulfilled(3);
            third.ReportFulfilled(4);
            fourth.ReportRejected(Boom);

            Assert.Equal(new[] { 1, 2 }, ValueOf(all));
            IPromiseAllSettledResult[] results = ValueOf(settled);
            Assert.Equal(3, Assert.IsType<PromiseAllSettledResultFulfilled<int>>(results[0]).Value);
            Assert.Same(Boom, Assert.IsType<PromiseAllSettledResultRejected>(results[1]).Reason);
            Assert.Equal(4, ValueOf(any));
            Assert.Same(Boom, ReasonOf(race));
        }

        [Fact]
        public void CombineRejections()
        {
            Exception other = new Exception("other");
            ISettleablePromise<int> pending = Promise.Create<int>();
            Assert.Same(Boom, ReasonOf(Promise.All<int>(pending, Promise.Reject<int>(Boom))));
            // When every input of Any rejects, it rejects with a PromiseException rather than one
            // of the reasons.
            Assert.IsType<PromiseException>(ReasonOf(Promise.Any<int>(Promise.Reject<int>(Boom), Promise.Reject<int>(other))));
        }

        [Fact]
        public void CombineEmptyInput()
        {
            // Empty input: All and AllSettled fulfill with empty arrays, Any rejects, and Race
            // throws at the call.
            Assert.Empty(ValueOf(Promise.All<int>(new IPromise<int>[0])));
            Assert.Empty(ValueOf(Promise.AllSettled<int>(new IPromise<int>[0])));
            Assert.IsType<PromiseException>(ReasonOf(Promise.Any<int>(new IPromise<int>[0])));
            Assert.Throws<ArgumentException>(() => Promise.Race<int>(new IPromise<int>[0]));
        }

        [Fact]
        public void JoinWaitsForAnotherThreadOrTheTimeout()
        {
            ISettleablePromise<int> settledElsewhere = Promise.Create<int>();
            var thread = new Thread(() =>
            {
                // The one second delay makes Join really block before the promise settles.
                Thread.Sleep(1000);
                settledElsewhere.ReportFulfilled(9);
            });
            thread.Start();
            Assert.True(settledElsewhere.Join(10000));
            Assert.Equal(PromiseState.Fulfilled, settledElsewhere.State);
            thread.Join();
            // Once settled, Join(0) returns true without waiting.
            Assert.True(settledElsewhere.Join(0));

            Assert.False(Promise.Create<int>().Join(50));

            // A settle on another thread while Join sets up its wait is never missed
            for (int i = 0; i < 10000; i++)
            {
                ISettleablePromise<int> racing = Promise.Create<int>();
                using Barrier barrier = new Barrier(2);
                var settler = new Thread(() =>
                {
                    barrier.SignalAndWait();
                    racing.ReportFulfilled(1);
                });
                settler.Start();
                barrier.SignalAndWait();
                Assert.True(racing.Join(1000), $"Join missed the settle of try {i}");
                settler.Join();
            }
        }

        /// <summary>
        /// A value type of its own, so no other test takes wrappers from this pool.
        /// </summary>
        private sealed class Pooled
        {
        }

        /// <summary>
        /// Each Done handler counts one call: inner's, start's and chained's, for three in all.
        /// Once inner fulfills, all three have run. Then four new promises are created, and the
        /// test expects them to reuse start, inner and chained, with no wrapper handed out twice.
        /// Each reused promise must come back pending and work normally, while the old handlers
        /// stay silent, so the count stays at 3.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WrappersReturnToThePoolWhenTheChainIsDoneAndComeOutReset(bool settleFirst)
        {
            // The handler returns a promise that ends its own chain too, so the chain is done with
            // it twice: it must still go back to the pool once. Start's own Done must not pool it
            // while its Then child still waits on inner.
            ISettleablePromise<Pooled> start = Promise.Create<Pooled>();
            ISettleablePromise<Pooled> inner = Promise.Create<Pooled>();
            int oldCalls = 0;
            inner.Done(v => oldCalls++);
            IThenable<Pooled> chained = Attach(settleFirst, () => start.ReportFulfilled(new Pooled()), () =>
            {
                // The handler returns inner, so this Then waits on inner even after start has
                // settled.
                IThenable<Pooled> then = start.Then<Pooled>(v => inner);
                start.Done(v => oldCalls++);
                return then;
            });
            chained.Done(v => oldCalls++);
            inner.ReportFulfilled(new Pooled());
            Assert.Equal(3, oldCalls);

            // Four creates take the wrappers that were just released; Distinct checks that none
            // was handed out twice.
            var reused = Enumerable.Range(0, 4).Select(i => Promise.Create<Pooled>()).ToArray();
            Assert.Equal(reused.Length, reused.Distinct().Count());
            Assert.Contains(start, reused);
            Assert.Contains(inner, reused);
            Assert.Contains((ISettleablePromise<Pooled>)chained, reused);

            var value = new Pooled();
            foreach (ISettleablePromise<Pooled> promise in reused)
            {
                Assert.Equal(PromiseState.Pending, promise.State);
                IThenable<Pooled> result = promise.Then(v => v).Then(v => value);
                // Settling a reused promise must run only the handlers attached after reuse.
                promise.ReportFulfilled(value);
                Assert.Same(value, ValueOf(result));
            }
            Assert.Equal(3, oldCalls);
        }
    }
}
