/*
 * Combines a set of promises into one. All waits for every fulfillment, AllSettled for every
 * settlement, Any for the first fulfillment and Race for the first settlement, and the Sync
 * overloads make one promise follow another. Each combinator copies its input into an array,
 * creates a result promise and attaches Done handlers to every input; these handlers write into
 * arrays and a counter that the closures share. An input that implements IThenable<TValue>
 * contributes its value, while any other input counts only as a settlement and yields
 * default(TValue) or a result without a value. Every fulfill or reject report on a result promise
 * is guarded by a Pending check, so the first settling event wins and later ones are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace gardeVik
{
    internal static class PromiseUtils
    {
        public static IThenable<IEnumerable<TValue>> All<TValue>(IEnumerable<IThenable> promises)
        {
            // ToArray enumerates the input once, so a lazy sequence is not run again, and its
            // length fixes the sizes of the arrays below.
            IThenable[] thenables = promises.ToArray();

            if (thenables.Length == 0) {
                // An empty input fulfills at once with an empty sequence; otherwise no handler
                // would ever run and the result would stay pending.
                return Promise.Resolved<IEnumerable<TValue>>(Enumerable.Empty<TValue>());
            }

            // Slots are indexed by input position, so the fulfilled sequence keeps input order
            // whatever order the inputs finish in; slots of untyped inputs stay default(TValue).
            TValue[] results = new TValue[thenables.Length];
            float[] progresses = new float[thenables.Length];

            var resultPromise = Promise.Create<IEnumerable<TValue>>();
            // Counts down once per fulfillment; reaching zero means every input has fulfilled.
            int remainingCount = thenables.Length;

            for (int i = 0; i < thenables.Length; ++i)
            {
                // Each iteration needs a fresh copy because the lambdas capture variables, and a
                // for loop's counter is one shared variable that may hold a later value, or
                // thenables.Length, when a callback runs.
                int index = i;

                // Inputs that are already fulfilled start at full progress, so the average counts
                // them as done; for example, three inputs at [1, 0.5, 0] report 0.5.
                if (thenables[index].State == PromiseState.Fulfilled) {
                    progresses[index] = 1f;
                }

                // A typed input hands its value to the fulfilled handler; for any other input the
                // value-less Done is used and only the counter advances.
                var thenable = thenables[index] as IThenable<TValue>;

                if (thenable != null)
                {
                    thenable.Done(
                        result =>
                        {
                            results[index] = result;

                            // The last fulfillment fulfills the result; the Pending check drops it
                            // if an earlier rejection has already settled the result.
                            if (--remainingCount <= 0
                                && resultPromise.State == PromiseState.Pending) {
                                resultPromise.ReportFulfilled(results.AsEnumerable());
                            }
                        },
                        reason =>
                        {
                            // The first rejection rejects the whole result with that input's
                            // reason, and later settlements are ignored.
                            if (resultPromise.State == PromiseState.Pending) {
                                resultPromise.ReportRejected(reason);
                            }
                        },
                        progress =>
                        {
                            if (resultPromise.State == PromiseState.Pending) {
                                progresses[index] = progress;
                                // Progress is the mean over all inputs; for example, two inputs at
                                // 0.2 and 0.6 give 0.4.
                                resultPromise.ReportProgress(progresses.Average());
                            }
                        } );
                }
                else
                {
                    thenables[index].Done(
                        () =>
                        {
                            // Same countdown as the typed path, but this input's slot keeps
                            // default(TValue).
                            if (--remainingCount <= 0
                                && resultPromise.State == PromiseState.Pending) {
                                resultPromise.ReportFulfilled(results.AsEnumerable());
                            }
                        },
                        reason =>
                        {
                            if (resultPromise.State == PromiseState.Pending) {
                                resultPromise.ReportRejected(reason);
                            }
                        },
                        progress =>
                        {
                            if (resultPromise.State == PromiseState.Pending) {
                                progresses[index] = progress;
                                resultPromise.ReportProgress(progresses.Average());
                            }
                        } );
                }
            }

            return resultPromise;
        }


        public static IThenable<IEnumerable<IPromiseAllSettledResult>> AllSettled<TValue>(IEnumerable<IThenable> promises)
        {
            IThenable[] thenables = promises.ToArray();

            if (thenables.Length == 0) {
                return Promise.Resolved<IEnumerable<IPromiseAllSettledResult>>(Enumerable.Empty<IPromiseAllSettledResult>());
            }

            IPromiseAllSettledResult[] results = new IPromiseAllSettledResult[thenables.Length];
            float[] progresses = new float[thenables.Length];

            var resultPromise = Promise.Create<IEnumerable<IPromiseAllSettledResult>>();
            // Counts down on every settlement, whether fulfilled or rejected.
            int remainingCount = thenables.Length;

            for (int i = 0; i < thenables.Length; ++i)
            {
                int index = i;

                // Unlike All, an input that has already settled either way starts at full
                // progress, because rejections also count as done here.
                if (thenables[index].State != PromiseState.Pending) {
                    progresses[index] = 1f;
                }

                var thenable = thenables[index] as IThenable<TValue>;

                if (thenable != null)
                {
                    thenable.Done(
                        result =>
                        {
                            // Each slot records how its input ended, at that input's position; the
                            // result itself never rejects.
                            results[index] = new PromiseAllSettledResultFulfilled<TValue>(result);

                            if (--remainingCount <= 0
                                && resultPromise.State == PromiseState.Pending) {
                                resultPromise.ReportFulfilled(results.AsEnumerable());
                            }
                        },
                        reason =>
                        {
                            // A rejection counts toward completion like a fulfillment: it marks
                            // that input's progress as full and reports the new mean before it can
                            // fulfill the result.
                            --remainingCount;
                            results[index] = new PromiseAllSettledResultRejected(reason);
                            progresses[index] = 1f;
                            resultPromise.ReportProgress(progresses.Average());

                            if (remainingCount <= 0
                                && resultPromise.State == PromiseState.Pending) {
                                resultPromise.ReportFulfilled(results.AsEnumerable());
                            }
                        },
                        progress =>
                        {
                            if (resultPromise.State == PromiseState.Pending) {
                                progresses[index] = progress;
                                resultPromise.ReportProgress(progresses.Average());
                            }
                        } );
                }
                else
                {
                    thenables[index].Done(
                        () =>
                        {
                            // An untyped input records a fulfilled outcome with no value.
                            results[index] = new PromiseAllSettledResultFulfilled();

                            if (--remainingCount <= 0
                                && resultPromise.State == PromiseState.Pending) {
                                resultPromise.ReportFulfilled(results.AsEnumerable());
                            }
                        },
                        reason =>
                        {
                            --remainingCount;
                            results[index] = new PromiseAllSettledResultRejected(reason);
                            progresses[index] = 1f;
                            resultPromise.ReportProgress(progresses.Average());

                            if (remainingCount <= 0
                                && resultPromise.State == PromiseState.Pending) {
                                resultPromise.ReportFulfilled(results.AsEnumerable());
                            }
                        },
                        progress =>
                        {
                            if (resultPromise.State == PromiseState.Pending) {
                                progresses[index] = progress;
                                resultPromise.ReportProgress(progresses.Average());
                            }
                        } );
                }
            }

            return resultPromise;
        }


        public static IThenable<TValue> Any<TValue>(IEnumerable<IThenable> promises)
        {
            IThenable[] thenables = promises.ToArray();

            if (thenables.Length == 0) {
                // With no inputs nothing can fulfill, so the result is rejected at once rather
                // than an exception being thrown.
                return Promise.Rejected<TValue>(new PromiseException("No promises."));
            }

            var resultPromise = Promise.Create<TValue>();
            // Counts rejections here, not fulfillments; the result rejects only when every input
            // has rejected.
            int remainingCount = thenables.Length;

            for (int index = 0; index < thenables.Length; ++index)
            {
                var thenable = thenables[index] as IThenable<TValue>;

                if (thenable != null)
                {
                    thenable.Done(
                        value =>
                        {
                            if (resultPromise.State == PromiseState.Pending) {
                                // The first fulfillment wins and its value becomes the result's
                                // value.
                                resultPromise.ReportFulfilled(value);
                            }
                        },
                        reason =>
                        {
                            if (--remainingCount <= 0
                                && resultPromise.State == PromiseState.Pending) {
                                // The individual reasons are not kept, and the result rejects with
                                // one generic PromiseException; for example, three rejecting
                                // inputs take the count 3, 2, 1, 0, and only the third triggers
                                // this.
                                resultPromise.ReportRejected(new PromiseException("All promises were rejected."));
                            }
                        } );
                }
                else
                {
                    thenables[index].Done(
                        () =>
                        {
                            if (resultPromise.State == PromiseState.Pending) {
                                // A value-less input that wins yields default(TValue), for example
                                // null for a reference type or 0 for int.
                                resultPromise.ReportFulfilled(default(TValue));
                            }
                        },
                        reason =>
                        {
                            if (--remainingCount <= 0
                                && resultPromise.State == PromiseState.Pending) {
                                resultPromise.ReportRejected(new PromiseException("All promises were rejected."));
                            }
                        } );
                }
            }

            return resultPromise;
        }


        public static IThenable<TValue> Race<TValue>(IEnumerable<IThenable> promises)
        {
            IThenable[] thenables = promises.ToArray();

            if (thenables.Length == 0) {
                // Unlike Any, an empty input throws synchronously instead of returning a promise
                // that could never settle.
                throw new ArgumentException("Empty enumerable.");
            }

            var resultPromise = Promise.Create<TValue>();

            for (int index = 0; index < thenables.Length; ++index)
            {
                var thenable = thenables[index] as IThenable<TValue>;

                if (thenable != null)
                {
                    thenable.Done(
                        value =>
                        {
                            // Whichever input settles first, fulfilled or rejected, settles the
                            // result; there is no counter and no progress is forwarded.
                            if (resultPromise.State == PromiseState.Pending) {
                                resultPromise.ReportFulfilled(value);
                            }
                        },
                        reason =>
                        {
                            if (resultPromise.State == PromiseState.Pending) {
                                resultPromise.ReportRejected(reason);
                            }
                        } );
                }
                else
                {
                    thenables[index].Done(
                        () =>
                        {
                            if (resultPromise.State == PromiseState.Pending) {
                                resultPromise.ReportFulfilled(default(TValue));
                            }
                        },
                        reason =>
                        {
                            if (resultPromise.State == PromiseState.Pending) {
                                resultPromise.ReportRejected(reason);
                            }
                        } );
                }
            }

            return resultPromise;
        }


        public static void Sync<TValue>(IThenable independent, ISettleablePromise dependent)
        {
            // Optimized sync for two wrappers.
            var independentImplWrapper = independent as IPromiseWrapper;
            // When both sides implement the internal wrapper contract, the dependent links to the
            // independent directly through SyncWith, and no Done handlers are attached.
            if (independentImplWrapper != null)
            {
                var dependentImplWrapper = dependent as IPromiseWrapper;
                if (dependentImplWrapper != null)
                {
                    dependentImplWrapper.SyncWith(independentImplWrapper);
                    return;
                }
            }

            // Otherwise fulfillment, rejection and progress are forwarded one by one; any value
            // the independent carries is not passed on.
            independent.Done(
                () => dependent.ReportFulfilled(),
                reason => dependent.ReportRejected(reason),
                progress => dependent.ReportProgress(progress) );
        }


        public static void Sync<TValue>(IThenable<TValue> independent, ISettleablePromise<TValue> dependent)
        {
            // Optimized sync for two wrappers.
            var independentImplWrapper = independent as IPromiseWrapper;
            if (independentImplWrapper != null)
            {
                var dependentImplWrapper = dependent as IPromiseWrapper;
                if (dependentImplWrapper != null)
                {
                    dependentImplWrapper.SyncWith(independentImplWrapper);
                    return;
                }
            }

            // Forwards the typed value as well as rejection and progress.
            independent.Done(value => dependent.ReportFulfilled(value),
                reason => dependent.ReportRejected(reason), progress => dependent.ReportProgress(progress) );
        }


        /// <summary>
        /// Tries the wrapper link first, then the typed path if the independent carries TValue, and
        /// only then fulfills the dependent with default(TValue).
        /// </summary>
        internal static void Sync<TValue>(IThenable independent, ISettleablePromise<TValue> dependent)
        {
            // Optimized sync for two wrappers.
            IPromiseWrapper independentImplWrapper = independent as IPromiseWrapper;
            if (independentImplWrapper != null)
            {
                IPromiseWrapper dependentImplWrapper = dependent as IPromiseWrapper;
                if (dependentImplWrapper != null)
                {
                    dependentImplWrapper.SyncWith(independentImplWrapper);
                    return;
                }
            }

            var independentConvertible = independent as IThenable<TValue>;
            if (independentConvertible != null)
            {
                // Overload resolution picks Sync(IThenable<TValue>, ISettleablePromise<TValue>) because the
                // argument's static type is the typed interface.
                Sync(independentConvertible, dependent);
                return;
            }

            // Reached only when the two sides are not both wrappers and the independent is not
            // IThenable<TValue>; the dependent then gets default(TValue) on fulfillment.
            independent.Done(
                () => dependent.ReportFulfilled(default(TValue)),
                reason => dependent.ReportRejected(reason),
                progress => dependent.ReportProgress(progress) );
        }
    }
}
