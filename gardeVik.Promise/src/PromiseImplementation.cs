using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace gardeVik
{
    /// <summary>
    /// A promise container, containing functions for retrieving promise details,
    /// actions for chaining more promises and <see cref="IPromisePoolable"/> specific functions.
    /// </summary>
    internal sealed class PromiseImplementation<TValue> : IRejectable, IPromiseNode
    {
        internal TValue ResolvedValue;
        internal Exception RejectionReason;

        /// <summary>
        /// Read through the State property, so it throws ObjectDisposedException once Dispose has
        /// run; inside this class the field itself is read only by the property.
        /// </summary>
        private PromiseState _State;
        /// <summary>
        /// Set only by SyncWith while the other promise is still pending. While it is set, the
        /// public ReportFulfilled and ReportRejected throw, so only the callbacks registered on the
        /// other promise can settle this one.
        /// </summary>
        private bool Synced;
        /// <summary>
        /// True once every chained child has reported finished, or once a Done-style handler has
        /// run. CleanUp checks it, and that every chained child has finished, after settling to
        /// decide whether the wrapper is disposed right away.
        /// </summary>
        private bool FinishedWith;
        private bool Disposed;

        private IPromisePoolable _ParentInChain;
        /// <summary>
        /// Maps each chained child to whether it has reported finished. It is created lazily by
        /// AddChild and set to null again by Dispose.
        /// </summary>
        private Dictionary<IPromisePoolable, bool> ChildrenInChainFinished;

        /// <summary>
        /// Gets whether every chained child has reported finished (true when there are none)
        /// </summary>
        private bool AllChildrenFinished => ChildrenInChainFinished == null || ChildrenInChainFinished.Values.All(finishedWith => finishedWith);
        private IList<IPromiseCallbackHandler<TValue>> _fulfillCallbacks;
        private IList<IPromiseCallbackHandler<float>> _progressCallbacks;
        private IList<IPromiseCallbackHandler<Exception>> _rejectionCallbacks;
        /// <summary>
        /// Disposables owned by this promise, such as subresults hooked in through HandleSubresult.
        /// They are disposed together with the promise.
        /// </summary>
        private HashSet<IDisposable> _nodes;
        /// <summary>
        /// Created lazily, and only by Join. It is a manual-reset handle, so a waiter that arrives
        /// after Set returns at once.
        /// </summary>
        private EventWaitHandle _event;

        private readonly IPromiseWrapperPoolable<TValue> PoolableWrapper;

        /// <summary>
        /// Creates an instance of <see cref="PromiseImplementation{TValue}"/> with a <see cref="IPromiseWrapperPoolable{TValue}"/> wrapper.
        /// </summary>
        /// <param name="wrapper">The poolable wrapper owning this implementation.</param>
        public PromiseImplementation(IPromiseWrapperPoolable<TValue> wrapper = null)
        {
            PoolableWrapper = wrapper;
            Init();
        }

        /// <summary>
        /// Gets the state of the Promise.
        /// </summary>
        /// <value>
        /// The state of the Promise.
        /// </value>
        public PromiseState State
        {
            get
            {
                if (Disposed)
                {
                    throw new ObjectDisposedException("Promise");
                }
                return _State;
            }
            private set
            {
                // A full fence, so a settle on one thread and Join on another never both miss
                // each other's write
                Interlocked.Exchange(ref _State, value);
            }
        }

        /// <summary>
        /// The parent node in the promise chain.
        /// </summary>
        /// <value>
        /// The parent node in the promise chain.
        /// </value>
        internal IPromisePoolable ParentInChain
        {
            get
            {
                return _ParentInChain;
            }
            // The setter also registers this promise's wrapper as a child of the new parent.
            // Assigning twice therefore calls AddChild twice with the same key, and Dictionary.Add
            // throws ArgumentException on a duplicate key.
            set
            {
                // Only set the ParentInChain when using a promise that belongs to a pool.
                if (PoolableWrapper != null)
                {
                    _ParentInChain = value;
                    // The value must not be null here, because AddChild is called on it directly.
                    value.AddChild(PoolableWrapper);
                }
            }
        }

        /// <summary>
        /// Adds an <see cref="IDisposable"/> container that will be disposed when the Promise is too.
        /// </summary>
        /// <remarks>
        /// Used to free up resources in a promise chain.
        /// </remarks>
        /// <param name="node">The container to dispose with the Promise.</param>
        public void AddNode(IDisposable node)
        {
            if (node == null)
            {
                return;
            }

            if (_nodes == null)
            {
                _nodes = new HashSet<IDisposable>();
            }
            _nodes.Add(node);
        }

        /// <summary>
        /// Prepares the Promise for use.
        /// </summary>
        public void Init()
        {
            // Init resets only the flags. Callback lists and values are cleared by Dispose, so a
            // pooled instance needs Dispose followed by Init before it can be reused.
            State = PromiseState.Pending;
            Synced = false;
            FinishedWith = false;
            Disposed = false;
        }

        /// <summary>
        /// Disposes the Promise and clears all resources.
        /// </summary>
        public void Dispose()
        {
            // ResolvedValue is not reset here. It keeps its old value until Set or the next
            // fulfillment overwrites it.
            RejectionReason = default;

            _rejectionCallbacks?.Clear();
            _fulfillCallbacks?.Clear();
            _progressCallbacks?.Clear();
            // Close releases the OS handle. A thread still inside Join gets
            // ObjectDisposedException from WaitOne, and Join turns that into a false return.
            _event?.Close();
            _rejectionCallbacks = null;
            _fulfillCallbacks = null;
            _progressCallbacks = null;
            _event = null;

            if (_nodes != null)
            {
                foreach (IDisposable node in _nodes)
                {
                    node.Dispose();
                }
                _nodes.Clear();
            }
            _nodes = null;
            // The parent is told after this promise has released its own nodes. That report may
            // dispose the parent in turn, so disposal runs up the chain one level at a time.
            if (ParentInChain != null && PoolableWrapper != null)
            {
                ParentInChain.ReportChildFinished(PoolableWrapper);
            }
            _ParentInChain = null;
            ChildrenInChainFinished?.Clear();
            ChildrenInChainFinished = null;
            // Disposed is set last, so the ParentInChain and State reads above still work during
            // teardown.
            Disposed = true;
        }

        /// <summary>
        /// Adds a child to the list of children in the promise chain.
        /// </summary>
        /// <param name="child">The child to add.</param>
        public void AddChild(IPromisePoolable child)
        {
            if (ChildrenInChainFinished == null)
            {
                ChildrenInChainFinished = new Dictionary<IPromisePoolable, bool>();
            }
            // Dictionary.Add throws ArgumentException if the same child is added twice.
            ChildrenInChainFinished.Add(child, false);
        }

        /// <summary>
        /// Called by a child of the promise when it is finished.
        /// </summary>
        /// <remarks>
        /// This is used to check if the promise is ready to be disposed.
        /// </remarks>
        /// <param name="child">The child that reports being finished with.</param>
        public void ReportChildFinished(IPromisePoolable child)
        {
            // The indexer assigns, so a child that was never added through AddChild is simply
            // inserted as finished instead of throwing. If AddChild never ran, the dictionary is
            // still null and this throws NullReferenceException.
            ChildrenInChainFinished[child] = true;
            // All() over the values: one unfinished child keeps FinishedWith false. With a single
            // child, its report makes FinishedWith true.
            FinishedWith = AllChildrenFinished;

            // If none of the Then functions are doing anything, and we are finished with all of them, then clean up.
            if (FinishedWith && _fulfillCallbacks == null && _rejectionCallbacks == null)
            {
                PoolableWrapper.Dispose();
            }
        }

        /// <summary>
        /// Adds a callback <see cref="IPromiseCallbackHandler{TValue}"/> for when the promise is fulfilled.
        /// </summary>
        /// <param name="fulfilledCallback">The handler to run on fulfilled promises.</param>
        public void AddOnFulfilledCallback(IPromiseCallbackHandler<TValue> fulfilledCallback)
        {
            if (_fulfillCallbacks == null)
            {
                _fulfillCallbacks = new List<IPromiseCallbackHandler<TValue>>();
            }
            _fulfillCallbacks.Add(fulfilledCallback);
        }

        /// <summary>
        /// Adds a callback <see cref="IPromiseCallbackHandler{Float}"/> for when reporting progress on a promise.
        /// </summary>
        /// <param name="progressCallback">The handler to run when reporting promise progress.</param>
        public void AddOnProgressCallback(IPromiseCallbackHandler<float> progressCallback)
        {
            if (_progressCallbacks == null)
            {
                _progressCallbacks = new List<IPromiseCallbackHandler<float>>();
            }
            _progressCallbacks.Add(progressCallback);
        }

        /// <summary>
        /// Adds a callback <see cref="IPromiseCallbackHandler{Exception}"/> for when the promise is rejected.
        /// </summary>
        /// <param name="rejectionCallback">The handler to run on rejected promises.</param>
        public void AddOnRejectedCallback(IPromiseCallbackHandler<Exception> rejectionCallback)
        {
            if (_rejectionCallbacks == null)
            {
                _rejectionCallbacks = new List<IPromiseCallbackHandler<Exception>>();
            }
            _rejectionCallbacks.Add(rejectionCallback);
        }

        /// <summary>
        /// Runs finishing actions when the promise either rejects or resolves.
        /// </summary>
        private void CleanUp()
        {
            // The lists are set to null, not cleared, because ReportChildFinished tests for null
            // to tell that settlement has happened.
            _rejectionCallbacks = null;
            _fulfillCallbacks = null;
            _progressCallbacks = null;
            // If every child already finished before this promise settled, no later
            // ReportChildFinished call will arrive, so the wrapper has to be disposed here. A child
            // still running disposes it through ReportChildFinished once it finishes.
            if (FinishedWith && AllChildrenFinished)
            {
                // Not running then-callbacks, disposing.
                PoolableWrapper?.Dispose();
            }
        }

        /// <summary>
        /// Explicitly adds a progress action to the promise for when it reports progress.
        /// </summary>
        /// <param name="onProgress">The progress callback.</param>
        public void Progress(Action<float> onProgress)
        {
            if (Disposed)
            {
                throw new ObjectDisposedException("Promise");
            }

            // After settlement a progress callback could never fire, so it is dropped instead of
            // stored.
            if (State == PromiseState.Pending && onProgress != null)
            {
                AddOnProgressCallback(new PromiseCallbackHandler<float>(this, onProgress));
            }
        }

        /// <summary>
        /// Creates a new promise, chained from the calling promise.
        /// </summary>
        /// <param name="onFulfilled">The callback which runs on success, returning a new <see cref="IThenable"/>.</param>
        /// <param name="onRejected">The callback which runs on error, returning a new <see cref="IThenable"/>.</param>
        /// <param name="onProgress">The callback which runs on progress, returning a ratio of progression.</param>
        /// <returns>A new promise, chained from the calling promise.</returns>
        public IThenable Then(
            Func<TValue, IThenable> onFulfilled,
            Func<Exception, IThenable> onRejected = null,
            Action<float> onProgress = null)
        {
            return Invoke<TValue>(onFulfilled, onRejected, onProgress);
        }

        /// <summary>
        /// Creates a new promise, chained from the calling promise.
        /// </summary>
        /// <typeparam name="TConvertedValue">The type of the converted value.</typeparam>
        /// <param name="onFulfilled">The callback which runs on success, returning a new <see cref="IThenable{TConvertedValue}"/>.</param>
        /// <param name="onRejected">The callback which runs on error, returning a new <see cref="IThenable{TConvertedValue}"/>.</param>
        /// <param name="onProgress">The callback which runs on progress, returning a ratio of progression.</param>
        /// <returns>A new promise, chained from the calling promise.</returns>
        public IThenable<TConvertedValue> Then<TConvertedValue>(
            Func<TValue, IThenable<TConvertedValue>> onFulfilled,
            Func<Exception, IThenable<TConvertedValue>> onRejected = null,
            Action<float> onProgress = null)
        {
            return Invoke(onFulfilled, onRejected, onProgress);
        }

        /// <summary>
        /// Finish a promise by adding callbacks which handle fulfillment, or rejection, ignoring the fulfilled value.
        /// No further promises will be chained.
        /// </summary>
        /// <param name="onFulfilled">Callback to invoke for promise fulfillment.</param>
        /// <param name="onRejected">Callback to invoke for promise rejection.</param>
        /// <param name="onProgress">Callback to invoke for promise progression.</param>
        public void Done(
            Action onFulfilled,
            Action<Exception> onRejected = null,
            Action<float> onProgress = null)
        {
            // The parameterless action is wrapped so it fits the Action<TValue> overload, which
            // discards the value.
            Invoke(value => onFulfilled?.Invoke(), onRejected, onProgress);
        }

        /// <summary>
        /// Finish a promise by adding callbacks which handle fulfillment, or rejection.
        /// No further promises will be chained.
        /// </summary>
        /// <param name="onFulfilled">Callback to invoke for promise fulfillment.</param>
        /// <param name="onRejected">Callback to invoke for promise rejection.</param>
        /// <param name="onProgress">Callback to invoke for promise progression.</param>
        public void Done(
            Action<TValue> onFulfilled,
            Action<Exception> onRejected = null,
            Action<float> onProgress = null)
        {
            Invoke(onFulfilled, onRejected, onProgress);
        }

        /// <summary>
        /// Creates a new promise, chained from the calling promise.
        /// Will only invoke the given delegate <paramref name="onRejected"/> if there is an error in the calling chain,
        /// which returns a new <see cref="IThenable"/>.
        /// </summary>
        /// <param name="onRejected">The callback which runs on error, returning a new <see cref="IThenable"/>.</param>
        /// <returns>A new promise, chained from the calling promise.</returns>
        public IThenable Catch(Func<Exception, IThenable> onRejected)
        {
            return Invoke<TValue>(null, onRejected, null);
        }

        /// <summary>
        /// Creates a new promise, chained from the calling promise.
        /// Will only invoke the given delegate <paramref name="onRejected"/> if there is an error in the calling chain,
        /// which returns a new <see cref="IThenable"/>.
        /// </summary>
        /// <typeparam name="TConvertedValue">The type of the converted value.</typeparam>
        /// <param name="onRejected">The callback which runs on error, returning a new <see cref="IThenable{TConvertedValue}"/>.</param>
        /// <returns>A new promise, chained from the calling promise.</returns>
        public IThenable<TConvertedValue> Catch<TConvertedValue>(Func<Exception, IThenable<TConvertedValue>> onRejected)
        {
            return Invoke(null, onRejected, null);
        }

        /// <summary>
        /// Creates a new promise, chained from the calling promise.
        /// Will invoke the given onSettled delegate regardless of the state of the calling promise.
        /// </summary>
        /// <param name="onSettled">The callback which runs regardless of error state, returning a new <see cref="IThenable"/>.</param>
        /// <returns>A new promise, chained from the calling promise.</returns>
        public IThenable Finally(Func<IThenable> onSettled)
        {
            return Invoke<TValue>(
                value => onSettled(),
                reason => onSettled(),
                null);
        }

        /// <summary>
        /// Creates a new promise, chained from the calling promise.
        /// Will invoke the given onSettled delegate regardless of the state of the calling promise.
        /// </summary>
        /// <typeparam name="TConvertedValue">The type of the converted value.</typeparam>
        /// <param name="onSettled">The callback which runs regardless of error state, returning a new <see cref="IThenable{TConvertedValue}"/>.</param>
        /// <returns>A new promise, chained from the calling promise.</returns>
        public IThenable<TConvertedValue> Finally<TConvertedValue>(Func<IThenable<TConvertedValue>> onSettled)
        {
            return Invoke<TConvertedValue>(
                value => onSettled(),
                reason => onSettled(),
                null);
        }

        /// <summary>
        /// Creates a new promise that will resolve/reject after all chained promises are resolved.
        /// </summary>
        /// <remarks>
        /// Chained promises are all given the value of the calling promise, potentially creating side effects.
        /// </remarks>
        /// <param name="chain">The callback to create promises from.</param>
        /// <returns>A new promise, chained from the calling promise.</returns>
        public IThenable ThenAll(Func<TValue, IEnumerable<IThenable>> chain)
        {
            // Each IThenable is collected as object. The combined promise then resolves to
            // IEnumerable<object> in the order PromiseUtils.All produces.
            return Then<IEnumerable<object>>(
                (value) => { return PromiseUtils.All<object>(chain(value)); });
        }

        /// <summary>
        /// Creates a new promise that will resolve/reject after all chained promises are resolved.
        /// </summary>
        /// <remarks>
        /// Chained promises are all given the value of the calling promise, potentially creating side effects.
        /// </remarks>
        /// <typeparam name="TConvertedValue">The type of the converted value.</typeparam>
        /// <param name="chain">The callback to create promises from.</param>
        /// <returns>A new promise, chained from the calling promise.</returns>
        public IThenable<IEnumerable<TConvertedValue>> ThenAll<TConvertedValue>(
            Func<TValue, IEnumerable<IThenable<TConvertedValue>>> chain)
        {
            return Then<IEnumerable<TConvertedValue>>(
                (value) => { return PromiseUtils.All<TConvertedValue>(chain(value)); });
        }

        /// <summary>
        /// Invokes a fulfilled resolution or error resolution.
        /// Returns a new promise for chaining.
        /// </summary>
        /// <typeparam name="TConvertedValue">The type of the converted value.</typeparam>
        /// <param name="onFulfilled">The callback to invoke for fulfillment, returning a new <see cref="IThenable{TConvertedValue}"/>.</param>
        /// <param name="onRejected">The callback to invoke for error, returning a new <see cref="IThenable{TConvertedValue}"/>.</param>
        /// <param name="onProgress">The callback to invoke for progress made.</param>
        /// <returns>A new promise.</returns>
        public IThenable<TConvertedValue> Invoke<TConvertedValue>(
            Func<TValue, IThenable<TConvertedValue>> onFulfilled,
            Func<Exception, IThenable<TConvertedValue>> onRejected,
            Action<float> onProgress)
        {
            // The delegates are re-wrapped as non-generic IThenable-returning ones so both generic
            // forms share one implementation. The cast back relies on the returned object also
            // implementing IThenable<TConvertedValue>.
            return (IThenable<TConvertedValue>)Invoke<TConvertedValue>(
                (onFulfilled == null)
                    ? (Func<TValue, IThenable>)null
                    : value => { return onFulfilled(value); },
                (onRejected == null)
                    ? (Func<Exception, IThenable>)null
                    : reason => { return onRejected(reason); },
                onProgress);
        }

        /// <summary>
        /// Invokes a fulfilled resolution or error resolution.
        /// Returns a new promise for chaining.
        /// </summary>
        /// <typeparam name="TConvertedValue">The type of the converted value.</typeparam>
        /// <param name="onFulfilled">The callback to invoke for fulfillment, returning a new <see cref="IThenable"/>.</param>
        /// <param name="onRejected">The callback to invoke for error, returning a new <see cref="IThenable"/>.</param>
        /// <param name="onProgress">The callback to invoke for progress made.</param>
        /// <returns>A new promise.</returns>
        public IThenable Invoke<TConvertedValue>(
            Func<TValue, IThenable> onFulfilled,
            Func<Exception, IThenable> onRejected,
            Action<float> onProgress)
        {
            if (Disposed)
            {
                throw new ObjectDisposedException("Promise");
            }

            switch (State)
            {
                case PromiseState.Rejected:
                {
                    try
                    {
                        // A null handler, or one that returns null, passes the rejection down the
                        // chain, as the pending branch below does.
                        IThenable p = onRejected?.Invoke(RejectionReason) ?? Promise.Reject<TConvertedValue>(RejectionReason);

                        // Only pooled promises track children. For non-pooled ones, the
                        // ParentInChain setter would ignore the assignment anyway.
                        if (PoolableWrapper != null)
                        {
                            // DeepChaining a promise since we are using a Poolable promise.
                            if (p is IPromisePoolable chainedPromise)
                            {
                                chainedPromise.ParentInChain = PoolableWrapper;
                            }
                        }

                        return p;
                    }
                    catch (Exception exception)
                    {
                        // A handler that throws becomes a rejected promise, so chained callers
                        // never see the exception directly.
                        return Promise.Rejected<TConvertedValue>(exception);
                    }
                }

                case PromiseState.Fulfilled:
                {
                    try
                    {
                        IThenable p = onFulfilled?.Invoke(ResolvedValue) ?? Promise.Resolve<TConvertedValue>();

                        if (PoolableWrapper != null)
                        {
                            // DeepChaining a promise since we are using a Poolable promise.
                            if (p is IPromisePoolable chainedPromise)
                            {
                                chainedPromise.ParentInChain = PoolableWrapper;
                            }
                        }

                        return p;
                    }
                    catch (Exception exception)
                    {
                        return Promise.Rejected<TConvertedValue>(exception);
                    }
                }

                // Pending: the result is returned now, and a callback registered for each outcome
                // settles it later.
                default:
                {
                    // Once the promise is resolved, all invokes past this point will call
                    // the respective callers, therefore needing a new promise to chain from.
                    Promise<TConvertedValue> result = Promises<TConvertedValue>.Pool.Get();

                    // Linking the result as a child holds off disposal of this promise until the
                    // result reports finished.
                    if (PoolableWrapper != null)
                    {
                        ((IPromisePoolable)result).ParentInChain = PoolableWrapper;
                    }

                    if (onProgress != null)
                    {
                        // Progress handlers are tied to result.Impl, so the progress reported here
                        // is the parent's, not the child's.
                        AddOnProgressCallback(new PromiseCallbackHandler<float>(result.Impl, onProgress));
                    }

                    AddOnFulfilledCallback(new PromiseCallbackHandler<TValue>(result.Impl, (value) =>
                    {
                        if (onFulfilled == null)
                        {
                            // The check guards against settling twice: the result may already have
                            // been settled through a sync. With no fulfill handler it resolves
                            // with default, not with the parent's value.
                            if (result.State == PromiseState.Pending)
                            {
                                result.ReportFulfilled(default);
                            }

                            return;
                        }

                        HandleSubresult(result, onFulfilled(value));
                    }));

                    AddOnRejectedCallback(new PromiseCallbackHandler<Exception>(result.Impl, (reason) =>
                    {
                        if (onRejected == null)
                        {
                            // With no rejection handler, the reason is passed along unchanged, so
                            // a later Catch still sees it.
                            if (result.State == PromiseState.Pending)
                            {
                                result.ReportRejected(reason);
                            }

                            return;
                        }

                        HandleSubresult(result, onRejected(reason));
                    }));

                    return result;
                }
            }
        }

        /// <summary>
        /// Invokes a fulfilled resolution or error resolution, but defers to
        /// either fulfilled or rejected callbacks if either already handled the promise.
        /// </summary>
        /// <param name="onFulfilled">The callback to invoke for fulfillment.</param>
        /// <param name="onRejected">The callback to invoke for error.</param>
        /// <param name="onProgress">The callback to invoke for progress made.</param>
        public void Invoke(Action<TValue> onFulfilled, Action<Exception> onRejected, Action<float> onProgress)
        {
            if (Disposed)
            {
                throw new ObjectDisposedException("Promise");
            }

            switch (State)
            {
                case PromiseState.Rejected:
                {
                    // Done without a rejection handler on an already rejected promise throws right
                    // away, instead of silently dropping the error.
                    if (onRejected == null)
                    {
                        throw new PromiseUnhandledException(RejectionReason);
                    }

                    try
                    {
                        onRejected(RejectionReason);
                        // FinishedWith is set before CleanUp, so the same Done call both marks
                        // this promise finished and releases it once its children have finished.
                        FinishedWith = true;
                        CleanUp();
                    }
                    catch (Exception exception)
                    {
                        // Every exception from a user handler is wrapped, so Done callers always
                        // see PromiseUnhandledException.
                        throw new PromiseUnhandledException(exception);
                    }

                    break;
                }

                case PromiseState.Fulfilled:
                {
                    try
                    {
                        onFulfilled?.Invoke(ResolvedValue);
                        FinishedWith = true;
                        CleanUp();
                    }
                    catch (Exception exception)
                    {
                        throw new PromiseUnhandledException(exception);
                    }

                    break;
                }

                default:
                {
                    // Once the promise is resolved, the respective callbacks will be called.
                    if (onProgress != null)
                    {
                        AddOnProgressCallback(new PromiseCallbackHandler<float>(onProgress));
                    }

                    if (onFulfilled == null)
                    {
                        // Even without a handler, settling has to set FinishedWith so that CleanUp
                        // can dispose the wrapper.
                        AddOnFulfilledCallback(new PromiseCallbackHandler<TValue>((value) => { FinishedWith = true; }));
                    }
                    else
                    {
                        AddOnFulfilledCallback(new PromiseCallbackHandler<TValue>((value) =>
                        {
                            onFulfilled(value);
                            FinishedWith = true;
                        }));
                    }

                    if (onRejected == null)
                    {
                        AddOnRejectedCallback(new PromiseCallbackHandler<Exception>((unhandled) =>
                        {
                            // This throw happens inside the rejection callbacks.
                            // InvokeRejectCallbacks does not catch it, so it reaches whoever
                            // settled the promise.
                            throw new PromiseUnhandledException(unhandled);
                        }));
                    }
                    else
                    {
                        AddOnRejectedCallback(new PromiseCallbackHandler<Exception>((reason) =>
                        {
                            onRejected(reason);
                            FinishedWith = true;
                        }));
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Handles subsequent promise chaining for rejected or fulfilled callbacks.
        /// </summary>
        /// <typeparam name="TConvertedValue">The type of the converted value.</typeparam>
        /// <param name="result">An <see cref="IPromise{TConvertedValue}"/> to chain to.</param>
        /// <param name="subresult">The <see cref="IThenable"/> to hook into.</param>
        private void HandleSubresult<TConvertedValue>(Promise<TConvertedValue> result, IThenable subresult)
        {
            // If the subresult wants to be attached to another instance, then we need
            // to dispose that caller too. Else, the instance will never be cleaned up.
            if (subresult is IDisposable subresultAsDisposable)
            {
                // The subresult is added as a node of the result, so disposing the result also
                // disposes the subresult.
                result.Impl.AddNode(subresultAsDisposable);
            }

            try
            {
                // Sync may settle the result at once or register callbacks. PromiseException types
                // are rethrown so state errors are not turned into rejections.
                PromiseUtils.Sync<TConvertedValue>(subresult, result);
            }
            catch (PromiseException)
            {
                // We shall not catch our own type. And since SyncWith does not throw user exceptions, we will not have
                // anything more to add here.
                throw;
            }
            catch (Exception exception)
            {
                // Since we are subscribing as a callback to the subresult, and we can't return a result from a delegate,
                // we'll just manually signal the promise that it has been rejected.
                result.ReportRejected(exception);
            }
        }

        /// <summary>
        /// Joins the calling thread with the calling promise, waiting for them to finish.
        /// </summary>
        /// <remarks>
        /// Returns true if the operation succeeded, or false if the timeout elapsed.
        /// </remarks>
        /// <param name="timeout">The time in milliseconds to wait before giving up.</param>
        /// <returns>True if the operation succeeded, false if the timeout elapsed.</returns>
        public bool Join(int timeout = Timeout.Infinite)
        {
            // A promise that has already settled needs no wait.
            if (State != PromiseState.Pending)
            {
                return true;
            }

            if (Synced)
            {
                throw new PromiseStateException("Cannot join resolved promise");
            }

            if (_event == null)
            {
                // One event for every joining thread; the exchange is a full fence before the
                // state is read again below
                Interlocked.CompareExchange(ref _event, new EventWaitHandle(false, EventResetMode.ManualReset), null);
            }

            if (timeout < 0)
            {
                // Any negative timeout, for example -5, becomes Timeout.Infinite (-1), so the wait
                // never times out.
                timeout = Timeout.Infinite;
            }

            try
            {
                // A settle that ran before the event existed did not set it
                return State != PromiseState.Pending || _event.WaitOne(timeout);
            }
            catch (Exception exception) when (
                exception is ObjectDisposedException or
                AbandonedMutexException or
                InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves a promise with a fulfilling value.
        /// </summary>
        /// <param name="value">The value the promise is fulfilled with.</param>
        /// <exception cref="PromiseStateException">Thrown when the promise is synced or no longer pending.</exception>
        public void ReportFulfilled(TValue value = default)
        {
            if (Synced)
            {
                throw new PromiseStateException("Cannot fulfill resolved promise");
            }

            DoReportFulfilled(value);
        }

        /// <summary>
        /// This private path skips the Synced check. SyncWith's callbacks use it to settle a synced
        /// promise.
        /// </summary>
        private void DoReportFulfilled(TValue value)
        {
            if (State != PromiseState.Pending)
            {
                throw new PromiseStateException(
                    $"Cannot fulfill a promise in state ({State}), must be ({PromiseState.Pending})");
            }

            // Progress 1.0 is reported before the state changes, because ReportProgress and
            // pending-only handlers expect the promise to still be pending.
            InvokeProgressCallbacks(1.0f);

            ResolvedValue = value;
            State = PromiseState.Fulfilled;
            // Waiters are released before the callbacks run, so a joined thread can resume while
            // the callbacks are still executing.
            _event?.Set();

            InvokeFulfilledCallbacks(ResolvedValue);
            // CleanUp runs after the callbacks, because it sets the lists they use to null.
            CleanUp();
        }

        void IRejectable.Reject(Exception reason)
        {
            ReportRejected(reason);
        }

        /// <summary>
        /// Resolves a promise with a rejection reason.
        /// </summary>
        /// <param name="reason">The <see cref="Exception"/> the promise rejected with.</param>
        /// <exception cref="PromiseStateException">Thrown when the promise is synced or no longer pending.</exception>
        public void ReportRejected(Exception reason)
        {
            if (Synced)
            {
                throw new PromiseStateException("Cannot reject resolved promise");
            }
            DoReportRejected(reason);
        }

        private void DoReportRejected(Exception reason)
        {
            if (State != PromiseState.Pending)
            {
                throw new PromiseStateException(
                    $"Cannot reject a promise in state ({State}), must be ({PromiseState.Pending})", reason);
            }

            RejectionReason = reason;
            State = PromiseState.Rejected;
            _event?.Set();

            InvokeRejectCallbacks(reason);
            CleanUp();
        }

        /// <summary>
        /// Reports progress for a Promise.
        /// </summary>
        /// <param name="progress">The progress ratio, from 0.0 to 1.0.</param>
        /// <exception cref="PromiseStateException">Thrown when the promise is no longer pending.</exception>
        public void ReportProgress(float progress)
        {
            if (State != PromiseState.Pending)
            {
                throw new PromiseStateException(
                    $"Cannot report progress on a promise in state ({State}), must be ({PromiseState.Pending})");
            }

            InvokeProgressCallbacks(progress);
        }

        /// <summary>
        /// Invokes fulfillment callbacks
        /// </summary>
        /// <param name="value">The value of the fulfillment of a promise.</param>
        private void InvokeFulfilledCallbacks(TValue value)
        {
            try
            {
                if (_fulfillCallbacks != null)
                {
                    for (int i = 0; i < _fulfillCallbacks.Count; i++)
                    {
                        _fulfillCallbacks[i].Invoke(value);
                    }
                }
            }
            catch (PromiseException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // A fulfill callback that throws a non-promise exception triggers the rejection
                // callbacks on the same promise, which is already marked Fulfilled. The State
                // field is not changed.
                InvokeRejectCallbacks(exception);
            }
        }

        /// <summary>
        /// Invokes rejection callbacks.
        /// </summary>
        /// <param name="reason">The value of the reason of the rejection of a promise.</param>
        private void InvokeRejectCallbacks(Exception reason)
        {
            if (_rejectionCallbacks != null)
            {
                for (int i = 0; i < _rejectionCallbacks.Count; i++)
                {
                    _rejectionCallbacks[i].Invoke(reason);
                }
            }
        }

        /// <summary>
        /// Invokes callbacks for when a promise makes progress.
        /// </summary>
        /// <param name="progress">The progress ratio, from 0.0 to 1.0.</param>
        private void InvokeProgressCallbacks(float progress)
        {
            if (_progressCallbacks != null)
            {
                for (int i = 0; i < _progressCallbacks.Count; i++)
                {
                    _progressCallbacks[i].Invoke(progress);
                }
            }
        }

        /// <summary>
        /// Assigns the state of the Promise.
        /// </summary>
        /// <param name="state">The <see cref="PromiseState"/> to assign.</param>
        /// <param name="resolvedValue">The value to assign for fulfilled promises.</param>
        /// <param name="rejectionReason">The value to assign for rejected promises.</param>
        public void Set(PromiseState state, TValue resolvedValue = default, Exception rejectionReason = null)
        {
            // Set writes state and values directly. It does not run callbacks, set the event or
            // check whether the promise is pending.
            State = state;
            ResolvedValue = resolvedValue;
            RejectionReason = rejectionReason;
        }

        /// <summary>
        /// Synchronizes the state of the current promise with another promise.
        /// </summary>
        /// <param name="other">The promise to sync with.</param>
        public void SyncWith(IPromiseWrapper other)
        {
            switch (other.State)
            {
                case PromiseState.Rejected:
                {
                    ReportRejected(other.RejectionReason);
                    break;
                }

                case PromiseState.Fulfilled:
                {
                    // If the other promise's value is not a TValue, this promise is fulfilled with
                    // default instead of throwing.
                    object value = other.ResolvedValue;
                    if (value is TValue resolvedValue)
                    {
                        ReportFulfilled(resolvedValue);
                    }
                    else
                    {
                        ReportFulfilled();
                    }
                    break;
                }

                default:
                {
                    // Mark that we are synced, meaning we dont allow the caller to become resolved,
                    // before our callback says we can.
                    Synced = true;
                    other.AddOnProgressCallback(new PromiseCallbackHandler<float>(this, (progress) =>
                    {
                        // Progress goes through ReportProgress, which throws once this promise is
                        // no longer pending.
                        ReportProgress(progress);
                    }));
                    other.AddOnFulfilledCallback<TValue>(new PromiseCallbackHandler<TValue>(this, (value) =>
                    {
                        DoReportFulfilled(value);
                    }));
                    other.AddOnRejectedCallback(new PromiseCallbackHandler<Exception>(this, (reason) =>
                    {
                        DoReportRejected(reason);
                    }));
                    break;
                }
            }
        }

        /// <summary>
        /// Uses a method for resolving value and errors.
        /// </summary>
        /// <param name="resolver">The resolver method to use for resolving value and error.</param>
        public void UseResolver(Action<Action, Action<Exception>> resolver)
        {
            UseResolver((resolve, reject, progress) => resolver(() => resolve(default), reject));
        }

        /// <summary>
        /// Uses a method for resolving value and errors with a fulfilled value.
        /// </summary>
        /// <param name="resolver">The resolver method to use for resolving value and error.</param>
        public void UseResolver(Action<Action<TValue>, Action<Exception>> resolver)
        {
            UseResolver((resolve, reject, progress) => resolver(resolve, reject));
        }

        /// <summary>
        /// Uses a method for resolving value, errors and progression.
        /// </summary>
        /// <param name="resolver">The resolver method to use for resolving value, error and progression.</param>
        public void UseResolver(Action<Action, Action<Exception>, Action<float>> resolver)
        {
            UseResolver((resolve, reject, progress) => resolver(() => resolve(default), reject, progress));
        }

        /// <summary>
        /// Uses a method for resolving value, errors and progression.
        /// </summary>
        /// <param name="resolver">The resolver method to use for resolving value, error and progression.</param>
        public void UseResolver(Action<Action<TValue>, Action<Exception>, Action<float>> resolver)
        {
            // On a promise that is no longer pending, the resolver is never called.
            if (State == PromiseState.Pending)
            {
                try
                {
                    resolver(ReportFulfilled, ReportRejected, ReportProgress);
                }
                catch (Exception exception)
                {
                    // If the resolver throws after it has already settled the promise,
                    // ReportRejected throws PromiseStateException out of this catch.
                    ReportRejected(exception);
                }
            }
        }
    }
}
