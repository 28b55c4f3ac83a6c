using System;

namespace gardeVik
{
    /// <summary>
    /// Anything in a promise chain that has a settlement state.
    /// </summary>
    public interface IPromiseNode
    {
        PromiseState State { get; }
    }

    /// <summary>
    /// The producer side of a promise: reporting rejection.
    /// </summary>
    public interface IRejectable : IPromiseNode
    {
        void ReportRejected(Exception reason);

        [Obsolete("Use .ReportRejected() instead.")]
        void Reject(Exception reason);
    }

    /// <summary>
    /// An untyped promise. Its Then family takes the PromiseOn* delegates and returns promises, so
    /// a handler returning a value gives an <see cref="IPromise{TConvertedValue}"/> and a handler
    /// returning a promise is followed.
    /// </summary>
    public interface IPromise : IThenable
    {
        IPromise Then(PromiseOnFulfillAction onFulfilled, PromiseOnReject onRejected = null,
            Action<float> onProgress = null);

        IPromise Then(PromiseOnFulfillFunc<IPromise> onFulfilled, PromiseOnReject<IPromise> onRejected = null,
            Action<float> onProgress = null);

        IPromise<TConvertedValue> Then<TConvertedValue>(PromiseOnFulfillFunc<TConvertedValue> onFulfilled,
            PromiseOnReject<TConvertedValue> onRejected = null, Action<float> onProgress = null);

        IPromise<TConvertedValue> Then<TConvertedValue>(PromiseOnFulfillFunc<IPromise<TConvertedValue>> onFulfilled,
            PromiseOnReject<IPromise<TConvertedValue>> onRejected = null, Action<float> onProgress = null);
    }

    /// <summary>
    /// A promise of a value of type TValue.
    /// </summary>
    public interface IPromise<TValue> : IPromise, IThenable<TValue>
    {
    }

    /// <summary>
    /// An untyped promise that its holder settles.
    /// </summary>
    public interface ISettleablePromise : IPromise, IFulfillable, IRejectable
    {
    }

    /// <summary>
    /// A typed promise that its holder settles.
    /// </summary>
    public interface ISettleablePromise<TValue> : ISettleablePromise, IPromise<TValue>, IFulfillable<TValue>
    {
    }

    /// <summary>
    /// The record AllSettled gives for each input.
    /// </summary>
    public interface IPromiseAllSettledResult
    {
        PromiseAllSettledResultStatus Status { get; }
    }

    /// <summary>
    /// A callback stored on a promise until it settles or reports progress.
    /// </summary>
    internal interface IPromiseCallbackHandler<T>
    {
        void Invoke(T value);
    }

    /// <summary>
    /// A pooled promise in a chain. A child reports finished to its parent; a parent that is
    /// settled and finished with by all its children is disposed, which returns it to its pool.
    /// </summary>
    internal interface IPromisePoolable : IDisposable
    {
        IPromisePoolable ParentInChain { get; set; }

        void AddChild(IPromisePoolable child);

        void ReportChildFinished(IPromisePoolable child);
    }

    /// <summary>
    /// The pooled wrapper that owns a <see cref="PromiseImplementation{TValue}"/>.
    /// </summary>
    internal interface IPromiseWrapperPoolable<TValue> : IPromisePoolable, IPromiseWrapper<TValue>
    {
    }

    /// <summary>
    /// What the combinators and Sync use on the library's own promises: a Done that gives the
    /// value as object, whatever the promise's value type, and direct linking through SyncWith.
    /// </summary>
    internal interface IPromiseInternals : IPromiseWrapper
    {
        void DoneNonGeneric(Action<object> onFulfilled, Action<Exception> onRejected, Action<float> onProgress);
    }
}
