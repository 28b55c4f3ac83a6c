/*
 * Pools promise wrappers per value type and gives each the public promise interfaces by forwarding
 * to a PromiseImplementation. A wrapper comes from PromisePool.Get, is settled through the Report
 * methods or a resolver, and is chained with the Then, Catch, Finally and Done families. The
 * handler forms turn every handler shape into a function returning a promise, the one form the
 * implementation chains on. Dispose resets the implementation and pushes the wrapper back on its
 * pool's stack, and InPool keeps a second Dispose from freeing it again. Callbacks stored with an
 * owner turn their exceptions into that owner's rejection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using gardeVik.Common.Pooling;

namespace gardeVik
{
    /// <summary>
    /// A callback stored on a promise. A handler with an owner rejects the owner when the callback
    /// throws, so an error in a chained handler rejects the promise that handler settles; the
    /// library's own <see cref="PromiseException"/> types pass through.
    /// </summary>
    internal sealed class PromiseCallbackHandler<T> : IPromiseCallbackHandler<T>
    {
        /// <summary>
        /// The promise to reject when the callback throws; null means exceptions are not caught
        /// here.
        /// </summary>
        private readonly IRejectable _owner;
        private readonly Action<T> _callback;

        /// <summary>
        /// With no owner, an exception from the callback propagates to whoever invokes the handler.
        /// </summary>
        public PromiseCallbackHandler(Action<T> callback) : this(null, callback)
        {
        }

        public PromiseCallbackHandler(IRejectable owner, Action<T> callback)
        {
            _owner = owner;
            _callback = callback;
        }

        /// <summary>
        /// With an owner, a PromiseException or a type derived from it still propagates to the
        /// invoker, and any other exception becomes the owner's rejection.
        /// </summary>
        public void Invoke(T value)
        {
            if (_owner == null)
            {
                _callback(value);
                return;
            }

            try
            {
                _callback(value);
            }
            catch (Exception exception) when (!(exception is PromiseException))
            {
                // The exception is not rethrown, so the invoker carries on as if the callback had
                // returned.
                _owner.ReportRejected(exception);
            }
        }
    }

    /// <summary>
    /// The pools of promise wrappers, one per value type.
    /// </summary>
    internal static class Promises<TValue>
    {
        /// <summary>
        /// A static field of a generic class exists once per closed type, so Promise&lt;int&gt; and
        /// Promise&lt;string&gt; never share wrappers.
        /// </summary>
        public static readonly IPool<Promise<TValue>> Pool = new PromisePool<TValue>();
    }

    /// <summary>
    /// A thread-safe pool of promise wrappers. A wrapper comes out reset to pending with no
    /// callbacks, parent or children.
    /// </summary>
    internal sealed class PromisePool<TValue> : IPool<Promise<TValue>>
    {
        /// <summary>
        /// Last in, first out, so the most recently freed wrapper is the next one handed out.
        /// </summary>
        private readonly Stack<Promise<TValue>> _free = new Stack<Promise<TValue>>();

        public Promise<TValue> Get()
        {
            Promise<TValue> promise = null;
            // Only the pop is locked. Once popped, the wrapper belongs to this caller alone, so
            // its reset can run outside the lock.
            lock (_free)
            {
                if (_free.Count > 0)
                {
                    promise = _free.Pop();
                }
            }

            if (promise == null)
            {
                // A new wrapper has InPool false by default and a freshly built implementation, so
                // it needs neither step below.
                return new Promise<TValue>();
            }

            // This is cleared so that a later Dispose frees the wrapper again instead of returning
            // early.
            promise.InPool = false;
            // This reset is what makes a reused wrapper behave like a new one.
            promise.Impl.Init();
            return promise;
        }

        public void Free(Promise<TValue> promise)
        {
            lock (_free)
            {
                // Free does not check for duplicates. Promise.Dispose relies on InPool so that
                // each wrapper is pushed only once per trip.
                _free.Push(promise);
            }
        }
    }

    /// <summary>
    /// The pooled promise: a wrapper over a <see cref="PromiseImplementation{TValue}"/> that gives
    /// it the public promise interfaces. Disposing it, which the chain does once it is done with
    /// the promise, returns it to <see cref="Promises{TValue}.Pool"/>: a promise must not be used
    /// after its chain has ended with Done.
    /// </summary>
    public sealed class Promise<TValue> : ISettleablePromise<TValue>, IPromiseWrapperPoolable<TValue>, IPromiseInternals
    {
        /// <summary>
        /// The implementation is built once per wrapper and survives every trip through the pool,
        /// reset by Init each time.
        /// </summary>
        internal PromiseImplementation<TValue> Impl { get; }

        /// <summary>
        /// True while the wrapper sits in the pool, so that a second Dispose does not free it twice.
        /// </summary>
        internal bool InPool;

        internal Promise()
        {
            // The implementation receives this wrapper, so it can refer back to the object callers
            // hold.
            Impl = new PromiseImplementation<TValue>(this);
        }

        public PromiseState State => Impl.State;

        /// <summary>
        /// Returns the promise to its pool.
        /// </summary>
        public void Dispose()
        {
            // A repeated Dispose returns here, so the wrapper is not pushed a second time.
            if (InPool)
            {
                return;
            }

            // InPool is set before Impl.Dispose and Free, so a Dispose that reaches this wrapper
            // again during them returns early.
            InPool = true;
            Impl.Dispose();
            // Once freed, the next Get of this TValue may hand the same object out, so callers
            // must drop their references.
            Promises<TValue>.Pool.Free(this);
        }

        /// <summary>
        /// Sets state, value and reason on the implementation in a single internal call.
        /// </summary>
        internal void Set(PromiseState state, TValue resolvedValue, Exception rejectionReason)
        {
            Impl.Set(state, resolvedValue, rejectionReason);
        }

        /// <summary>
        /// Adapts a fulfiller that takes only fulfill and reject to the implementation's resolver
        /// form, passing both actions through unchanged.
        /// </summary>
        internal void UseFulfiller(PromiseFulfiller fulfiller)
        {
            Impl.UseResolver((Action fulfill, Action<Exception> reject) => fulfiller(fulfill, reject));
        }

        internal void UseFulfiller(PromiseFulfillerAndProgressor fulfiller)
        {
            Impl.UseResolver((Action fulfill, Action<Exception> reject, Action<float> progress) => fulfiller(fulfill, reject, progress));
        }

        /// <summary>
        /// The resolver gets ResolveWith instead of the resolve action the implementation supplies,
        /// which is never used. This lets a resolver pass another promise or null.
        /// </summary>
        internal void UseResolver(PromiseResolver resolver)
        {
            Impl.UseResolver((Action<TValue> resolve, Action<Exception> reject) => resolver(ResolveWith, reject));
        }

        internal void UseResolver(PromiseResolverAndProgressor resolver)
        {
            Impl.UseResolver((Action<TValue> resolve, Action<Exception> reject, Action<float> progress) => resolver(ResolveWith, reject, progress));
        }

        /// <summary>
        /// The resolvers' resolve: a promise is followed, null gives default(TValue), any other
        /// value must be a TValue.
        /// </summary>
        private void ResolveWith(object value)
        {
            // A promise given as the value is not stored. It is handed to Promise.Sync together
            // with this wrapper.
            if (value is IPromise promise)
            {
                Promise.Sync<TValue>(promise, this);
            }
            else if (value == null || value is TValue)
            {
                // For Promise<int>, resolving with null fulfills with 0.
                Impl.ReportFulfilled(value == null ? default : (TValue)value);
            }
            else
            {
                // For example, a string passed to a Promise<int> resolver throws here. Being a
                // PromiseException, it passes through an owned PromiseCallbackHandler instead of
                // becoming that owner's rejection.
                throw new PromiseTypeException();
            }
        }

        #region Settling

        /// <summary>
        /// Each settling and progress call only forwards; what a second settlement does is decided
        /// by the implementation.
        /// </summary>
        public void ReportProgress(float progress) => Impl.ReportProgress(progress);

        public void ReportFulfilled() => Impl.ReportFulfilled();

        public void ReportFulfilled(TValue value) => Impl.ReportFulfilled(value);

        public void ReportRejected(Exception reason) => Impl.ReportRejected(reason);

        /// <summary>
        /// The obsolete names keep working with exactly the behavior of their replacements.
        /// </summary>
        [Obsolete("Use .ReportFulfilled() instead.")]
        public void Resolve() => ReportFulfilled();

        [Obsolete("Use .ReportFulfilled() instead.")]
        public void Resolve(TValue value) => ReportFulfilled(value);

        [Obsolete("Use .ReportRejected() instead.")]
        public void Reject(Exception reason) => ReportRejected(reason);

        /// <summary>
        /// Blocks until another thread settles the promise; false when the timeout ran out.
        /// </summary>
        public bool Join(int timeout = Timeout.Infinite) => Impl.Join(timeout);

        #endregion

        #region IPromise: the Then family over the PromiseOn* delegates

        /// <summary>
        /// The converters adapt the public delegate types, and Fn then turns them into plain
        /// functions while keeping a missing handler null.
        /// </summary>
        public IPromise Then(PromiseOnFulfillAction onFulfilled, PromiseOnReject onRejected = null,
            Action<float> onProgress = null)
        {
            return (IPromise)Impl.Then(Fn(PromiseCallbackConverter.NonGeneric.Fulfilled.Callback<TValue>(onFulfilled)),
                Fn(PromiseCallbackConverter.NonGeneric.Rejected.Callback(onRejected)), onProgress);
        }

        public IPromise Then(PromiseOnFulfillFunc<IPromise> onFulfilled, PromiseOnReject<IPromise> onRejected = null,
            Action<float> onProgress = null)
        {
            // A rejection handler that already returns a promise needs no converter, only Fn.
            return (IPromise)Impl.Then(Fn(PromiseCallbackConverter.NonGeneric.Fulfilled.Callback<TValue>(onFulfilled)),
                Fn(onRejected), onProgress);
        }

        public IPromise<TConvertedValue> Then<TConvertedValue>(PromiseOnFulfillFunc<TConvertedValue> onFulfilled,
            PromiseOnReject<TConvertedValue> onRejected = null, Action<float> onProgress = null)
        {
            return (IPromise<TConvertedValue>)Impl.Then<TConvertedValue>(
                Fn(PromiseCallbackConverter.Generic.Fulfilled.Callback<TValue, TConvertedValue>(onFulfilled)),
                Fn(PromiseCallbackConverter.Generic.Rejected.Callback<TConvertedValue>(onRejected)), onProgress);
        }

        public IPromise<TConvertedValue> Then<TConvertedValue>(PromiseOnFulfillFunc<IPromise<TConvertedValue>> onFulfilled,
            PromiseOnReject<IPromise<TConvertedValue>> onRejected = null, Action<float> onProgress = null)
        {
            return (IPromise<TConvertedValue>)Impl.Then<TConvertedValue>(
                Fn(PromiseCallbackConverter.Generic.Fulfilled.Callback<TValue, TConvertedValue>(onFulfilled)),
                Fn(onRejected), onProgress);
        }

        #endregion

        #region IThenable and IThenable<TValue>

        /// <summary>
        /// Progress registers the callback and returns this same wrapper, so unlike Then it adds no
        /// step to the chain.
        /// </summary>
        IThenable IThenable.Progress(Action<float> onProgress)
        {
            Impl.Progress(onProgress);
            return this;
        }

        IThenable<TValue> IThenable<TValue>.Progress(Action<float> onProgress)
        {
            Impl.Progress(onProgress);
            return this;
        }

        /// <summary>
        /// Action handlers go through Chain and Recover, so each one answers with a promise that is
        /// already resolved.
        /// </summary>
        IThenable IThenable.Then(Action onFulfilled, Action<Exception> onRejected, Action<float> onProgress)
            => Impl.Then(Chain(onFulfilled), Recover(onRejected), onProgress);

        IThenable IThenable.Then(Func<IThenable> onFulfilled, Action<Exception> onRejected, Action<float> onProgress)
            => Impl.Then(Chain(onFulfilled), Recover(onRejected), onProgress);

        IThenable IThenable.Then(Action onFulfilled, Func<Exception, IThenable> onRejected, Action<float> onProgress)
            => Impl.Then(Chain(onFulfilled), onRejected, onProgress);

        IThenable IThenable.Then(Func<IThenable> onFulfilled, Func<Exception, IThenable> onRejected, Action<float> onProgress)
            => Impl.Then(Chain(onFulfilled), onRejected, onProgress);

        IThenable<TConvertedValue> IThenable.Then<TConvertedValue>(Func<TConvertedValue> onFulfilled,
            Func<Exception, TConvertedValue> onRejected, Action<float> onProgress)
            => Impl.Then<TConvertedValue>(Chain<TConvertedValue>(onFulfilled), Recover<TConvertedValue>(onRejected), onProgress);

        IThenable<TConvertedValue> IThenable.Then<TConvertedValue>(Func<TConvertedValue> onFulfilled,
            Func<Exception, IThenable<TConvertedValue>> onRejected, Action<float> onProgress)
            => Impl.Then<TConvertedValue>(Chain<TConvertedValue>(onFulfilled), onRejected, onProgress);

        IThenable<TConvertedValue> IThenable.Then<TConvertedValue>(Func<IThenable<TConvertedValue>> onFulfilled,
            Func<Exception, TConvertedValue> onRejected, Action<float> onProgress)
            => Impl.Then<TConvertedValue>(Chain<TConvertedValue>(onFulfilled), Recover<TConvertedValue>(onRejected), onProgress);

        IThenable<TConvertedValue> IThenable.Then<TConvertedValue>(Func<IThenable<TConvertedValue>> onFulfilled,
            Func<Exception, IThenable<TConvertedValue>> onRejected, Action<float> onProgress)
            => Impl.Then<TConvertedValue>(Chain<TConvertedValue>(onFulfilled), onRejected, onProgress);

        IThenable IThenable<TValue>.Then(Action<TValue> onFulfilled, Action<Exception> onRejected, Action<float> onProgress)
            => Impl.Then(Chain(onFulfilled), Recover(onRejected), onProgress);

        /// <summary>
        /// A handler that already returns a promise is in the implementation's form and is passed
        /// on as it is.
        /// </summary>
        IThenable IThenable<TValue>.Then(Func<TValue, IThenable> onFulfilled, Action<Exception> onRejected, Action<float> onProgress)
            => Impl.Then(onFulfilled, Recover(onRejected), onProgress);

        IThenable IThenable<TValue>.Then(Action<TValue> onFulfilled, Func<Exception, IThenable> onRejected, Action<float> onProgress)
            => Impl.Then(Chain(onFulfilled), onRejected, onProgress);

        IThenable IThenable<TValue>.Then(Func<TValue, IThenable> onFulfilled, Func<Exception, IThenable> onRejected, Action<float> onProgress)
            => Impl.Then(onFulfilled, onRejected, onProgress);

        IThenable<TConvertedValue> IThenable<TValue>.Then<TConvertedValue>(Func<TValue, TConvertedValue> onFulfilled,
            Func<Exception, TConvertedValue> onRejected, Action<float> onProgress)
            => Impl.Then<TConvertedValue>(Chain<TConvertedValue>(onFulfilled), Recover<TConvertedValue>(onRejected), onProgress);

        IThenable<TConvertedValue> IThenable<TValue>.Then<TConvertedValue>(Func<TValue, TConvertedValue> onFulfilled,
            Func<Exception, IThenable<TConvertedValue>> onRejected, Action<float> onProgress)
            => Impl.Then<TConvertedValue>(Chain<TConvertedValue>(onFulfilled), onRejected, onProgress);

        IThenable<TConvertedValue> IThenable<TValue>.Then<TConvertedValue>(Func<TValue, IThenable<TConvertedValue>> onFulfilled,
            Func<Exception, TConvertedValue> onRejected, Action<float> onProgress)
            => Impl.Then<TConvertedValue>(onFulfilled, Recover<TConvertedValue>(onRejected), onProgress);

        IThenable<TConvertedValue> IThenable<TValue>.Then<TConvertedValue>(Func<TValue, IThenable<TConvertedValue>> onFulfilled,
            Func<Exception, IThenable<TConvertedValue>> onRejected, Action<float> onProgress)
            => Impl.Then<TConvertedValue>(onFulfilled, onRejected, onProgress);

        /// <summary>
        /// Done returns nothing, which ends the chain; the class rule applies that the wrapper must
        /// not be used afterwards.
        /// </summary>
        void IThenable.Done(Action onFulfilled, Action<Exception> onRejected, Action<float> onProgress)
            => Impl.Done(onFulfilled, onRejected, onProgress);

        void IThenable<TValue>.Done(Action<TValue> onFulfilled, Action<Exception> onRejected, Action<float> onProgress)
            => Impl.Done(onFulfilled, onRejected, onProgress);

        /// <summary>
        /// An Action catch handler is wrapped by Recover, so the step after it gets a resolved
        /// untyped promise.
        /// </summary>
        IThenable IThenable.Catch(Action<Exception> onRejected) => Impl.Catch(Recover(onRejected));

        IThenable IThenable.Catch(Func<Exception, IThenable> onRejected) => Impl.Catch(onRejected);

        IThenable<TConvertedValue> IThenable.Catch<TConvertedValue>(Func<Exception, TConvertedValue> onRejected)
            => Impl.Catch<TConvertedValue>(Recover<TConvertedValue>(onRejected));

        IThenable<TConvertedValue> IThenable.Catch<TConvertedValue>(Func<Exception, IThenable<TConvertedValue>> onRejected)
            => Impl.Catch<TConvertedValue>(onRejected);

        /// <summary>
        /// The action is wrapped into a function returning a resolved promise, the same shape as
        /// the Func&lt;IThenable&gt; overload.
        /// </summary>
        IThenable IThenable.Finally(Action onSettled) => Impl.Finally(() =>
        {
            onSettled();
            return Promise.Resolve();
        });

        IThenable IThenable.Finally(Func<IThenable> onSettled) => Impl.Finally(onSettled);

        /// <summary>
        /// onSettled runs only when the implementation invokes the wrapper, and its result becomes
        /// the value of a resolved promise.
        /// </summary>
        IThenable<TConvertedValue> IThenable.Finally<TConvertedValue>(Func<TConvertedValue> onSettled)
            => Impl.Finally<TConvertedValue>(() => Promise.Resolve(onSettled()));

        IThenable<TConvertedValue> IThenable.Finally<TConvertedValue>(Func<IThenable<TConvertedValue>> onSettled)
            => Impl.Finally<TConvertedValue>(onSettled);

        #endregion

        #region Handler forms
        // Each turns a handler into the form the implementation chains on (a function to a
        // promise), keeping a missing handler missing. Actions continue the chain with a resolved
        // untyped promise, values with a promise resolved with them.

        private static Func<T, TResult> Fn<T, TResult>(PromiseOnFulfillFunc<T, TResult> callback)
            => callback == null ? null : value => callback(value);

        /// <summary>
        /// Wrapping a delegate in a lambda changes only its type. Null stays null, so the
        /// implementation can still tell that no handler was given.
        /// </summary>
        private static Func<Exception, TResult> Fn<TResult>(PromiseOnReject<TResult> callback)
            => callback == null ? null : reason => callback(reason);

        /// <summary>
        /// The fulfilled value is ignored, since the action takes none.
        /// </summary>
        private static Func<TValue, IThenable> Chain(Action onFulfilled)
            => onFulfilled == null ? null : value =>
            {
                onFulfilled();
                // This resolved promise is made only after the handler returns. If the handler
                // throws, the exception goes to whatever code in the implementation invoked it.
                return Promise.Resolve();
            };

        private static Func<TValue, IThenable> Chain(Action<TValue> onFulfilled)
            => onFulfilled == null ? null : value =>
            {
                onFulfilled(value);
                return Promise.Resolve();
            };

        /// <summary>
        /// The fulfilled value is dropped and the handler's own promise continues the chain.
        /// </summary>
        private static Func<TValue, IThenable> Chain(Func<IThenable> onFulfilled)
            => onFulfilled == null ? null : value => onFulfilled();

        /// <summary>
        /// A Func&lt;int&gt; returning 7 becomes value =&gt; Promise.Resolve(7), so the next step
        /// sees 7 whatever this promise held.
        /// </summary>
        private static Func<TValue, IThenable<TConvertedValue>> Chain<TConvertedValue>(Func<TConvertedValue> onFulfilled)
            => onFulfilled == null ? null : value => Promise.Resolve(onFulfilled());

        private static Func<TValue, IThenable<TConvertedValue>> Chain<TConvertedValue>(Func<IThenable<TConvertedValue>> onFulfilled)
            => onFulfilled == null ? null : value => onFulfilled();

        /// <summary>
        /// For a handler x =&gt; x * 2 on a promise fulfilled with 3, the next step receives a
        /// promise resolved with 6.
        /// </summary>
        private static Func<TValue, IThenable<TConvertedValue>> Chain<TConvertedValue>(Func<TValue, TConvertedValue> onFulfilled)
            => onFulfilled == null ? null : value => Promise.Resolve(onFulfilled(value));

        /// <summary>
        /// After the handler takes the reason, the step returns a resolved untyped promise instead
        /// of passing the reason along.
        /// </summary>
        private static Func<Exception, IThenable> Recover(Action<Exception> onRejected)
            => onRejected == null ? null : reason =>
            {
                onRejected(reason);
                return Promise.Resolve();
            };

        /// <summary>
        /// The handler's return value becomes the value of a resolved promise, e.g. a fallback of 0
        /// after a failed lookup.
        /// </summary>
        private static Func<Exception, IThenable<TConvertedValue>> Recover<TConvertedValue>(Func<Exception, TConvertedValue> onRejected)
            => onRejected == null ? null : reason => Promise.Resolve(onRejected(reason));

        #endregion

        #region Internal linkage and pooling

        /// <summary>
        /// The typed value is boxed to object for callers that do not know TValue. The lambda
        /// passed on is never null, even when onFulfilled is, because ?. skips the call.
        /// </summary>
        void IPromiseInternals.DoneNonGeneric(Action<object> onFulfilled, Action<Exception> onRejected, Action<float> onProgress)
            => Impl.Done(value => onFulfilled?.Invoke(value), onRejected, onProgress);

        /// <summary>
        /// A callback of another value type (from a promise following this one) gets the value
        /// when it is a T, else default(T), as SyncWith does.
        /// </summary>
        void IPromiseWrapper.AddOnFulfilledCallback<T>(IPromiseCallbackHandler<T> fulfilledCallback)
            => Impl.AddOnFulfilledCallback(fulfilledCallback as IPromiseCallbackHandler<TValue>
                ?? new PromiseCallbackHandler<TValue>(value => fulfilledCallback.Invoke(value is T typed ? typed : default)));

        /// <summary>
        /// Progress and rejection callbacks have fixed types, so they are forwarded without
        /// conversion.
        /// </summary>
        void IPromiseWrapper.AddOnProgressCallback(IPromiseCallbackHandler<float> progressCallback)
            => Impl.AddOnProgressCallback(progressCallback);

        void IPromiseWrapper.AddOnRejectedCallback(IPromiseCallbackHandler<Exception> rejectionCallback)
            => Impl.AddOnRejectedCallback(rejectionCallback);

        void IPromiseWrapper.SyncWith(IPromiseWrapper independent) => Impl.SyncWith(independent);

        /// <summary>
        /// Reading the value as object boxes a value-type TValue.
        /// </summary>
        object IPromiseWrapper.ResolvedValue => Impl.ResolvedValue;

        Exception IPromiseWrapper.RejectionReason => Impl.RejectionReason;

        /// <summary>
        /// Gives typed access to the implementation, for code that knows this wrapper's TValue.
        /// </summary>
        PromiseImplementation<TValue> IPromiseWrapper<TValue>.Impl => Impl;

        /// <summary>
        /// The chain parent is kept on the implementation; InPool is the only state the wrapper
        /// holds itself.
        /// </summary>
        IPromisePoolable IPromisePoolable.ParentInChain
        {
            get => Impl.ParentInChain;
            set => Impl.ParentInChain = value;
        }

        /// <summary>
        /// Tracking of child promises is forwarded too, so pooling bookkeeping stays in the
        /// implementation.
        /// </summary>
        void IPromisePoolable.AddChild(IPromisePoolable child) => Impl.AddChild(child);

        void IPromisePoolable.ReportChildFinished(IPromisePoolable child) => Impl.ReportChildFinished(child);

        #endregion
    }
}
