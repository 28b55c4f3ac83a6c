/*
 * Declares the promise contracts: a producer side that reports progress and fulfillment, a
 * consumer side that chains handlers with Then, Catch, Finally and Done or blocks with Join, and
 * an internal wrapper side for registering callbacks and linking two promises. PromiseUtils
 * reaches the wrapper contract by casting: it calls SyncWith on the dependent promise with the
 * independent one, and otherwise falls back to Done on the public contract. The typed interfaces
 * extend the untyped ones, so a typed promise can also be handled as one without a value.
 */
using System;
using System.Threading;

namespace gardeVik
{
    public interface IFulfillable : IPromiseNode
    {
        void ReportProgress(float progress);
        void ReportFulfilled();

        /// <summary>
        /// The Obsolete attribute makes the compiler warn callers of Resolve and point them to
        /// ReportFulfilled, but implementers must still provide it.
        /// </summary>
        [Obsolete("Use .ReportFulfilled() instead.")]
        void Resolve();
    }


    /// <summary>
    /// TValue is contravariant, so an IFulfillable&lt;object&gt; can be passed where an
    /// IFulfillable&lt;string&gt; is expected, because the value only flows into the fulfillable.
    /// </summary>
    public interface IFulfillable<in TValue> : IFulfillable, IPromiseNode
    {
        void ReportFulfilled(TValue value);

        [Obsolete("Use .ReportFulfilled() instead.")]
        void Resolve(TValue value);
    }


    internal interface IPromiseWrapper : IRejectable, IPromiseNode
    {
        void AddOnFulfilledCallback<TValue>(IPromiseCallbackHandler<TValue> fulfilledCallback);
        void AddOnProgressCallback(IPromiseCallbackHandler<float> progressCallback);
        void AddOnRejectedCallback(IPromiseCallbackHandler<Exception> rejectionCallback);

        /// <summary>
        /// Called on the dependent wrapper with the independent one as argument, as
        /// PromiseUtils.Sync does, so the direction of the call matters.
        /// </summary>
        void SyncWith(IPromiseWrapper independent);

        /// <summary>
        /// Typed as object so the value can be read without knowing the wrapper's type argument.
        /// </summary>
        object ResolvedValue { get; }

        Exception RejectionReason { get; }
    }


    internal interface IPromiseWrapper<TValue> : IPromiseWrapper
    {
        PromiseImplementation<TValue> Impl { get; }
    }

    public interface IThenable : IPromiseNode
    {
        IThenable Progress(Action<float> onProgress);

        IThenable Then(Action onFulfilled, Action<Exception> onRejected, Action<float>
            onProgress = null);


        IThenable Then(Func<IThenable> onFulfilled, Action<Exception> onRejected,
            Action<float> onProgress = null);


        /// <summary>
        /// onRejected has no default in the overloads above, so a call that passes only onFulfilled
        /// can bind only to overloads like this one, where it is optional.
        /// </summary>
        IThenable Then(Action onFulfilled, Func<Exception, IThenable> onRejected = null,
            Action<float> onProgress = null);


        IThenable Then(Func<IThenable> onFulfilled, Func<Exception, IThenable> onRejected = null,
            Action<float> onProgress = null);


        IThenable<TConvertedValue> Then<TConvertedValue>(Func<TConvertedValue> onFulfilled,
            Func<Exception, TConvertedValue> onRejected, Action<float> onProgress = null);


        IThenable<TConvertedValue> Then<TConvertedValue>(Func<TConvertedValue>
            onFulfilled, Func<Exception, IThenable<TConvertedValue>> onRejected = null,
            Action<float> onProgress = null);


        IThenable<TConvertedValue> Then<TConvertedValue>(Func<IThenable<TConvertedValue>>
            onFulfilled, Func<Exception, TConvertedValue> onRejected, Action<float>
            onProgress = null);


        IThenable<TConvertedValue> Then<TConvertedValue>(Func<IThenable<TConvertedValue>>
            onFulfilled, Func<Exception, IThenable<TConvertedValue>> onRejected = null,
            Action<float> onProgress = null);


        /// <summary>
        /// Returns void, so nothing can be chained after it; PromiseUtils uses it to attach its
        /// handlers to each input.
        /// </summary>
        void Done(Action onFulfilled = null, Action<Exception> onRejected = null, Action<float>
            onProgress = null);

        IThenable Catch(Action<Exception> onRejected);

        IThenable Catch(Func<Exception, IThenable> onRejected);


        IThenable<TConvertedValue> Catch<TConvertedValue>(Func<Exception, TConvertedValue>
            onRejected);


        IThenable<TConvertedValue> Catch<TConvertedValue>(
            Func<Exception, IThenable<TConvertedValue>> onRejected);

        IThenable Finally(Action onSettled);

        IThenable Finally(Func<IThenable> onSettled);


        IThenable<TConvertedValue> Finally<TConvertedValue>(Func<TConvertedValue> onSettled);


        IThenable<TConvertedValue> Finally<TConvertedValue>(
            Func<IThenable<TConvertedValue>> onSettled);

        /// <summary>
        /// Blocks the caller until settlement, or until the timeout in milliseconds runs out, which
        /// returns false. The default, <see cref="Timeout.Infinite"/>, waits without limit.
        /// </summary>
        bool Join(int timeout = Timeout.Infinite);
    }


    public interface IThenable<TValue> : IThenable
    {
        /// <summary>
        /// Hides the base Progress so that chaining on a typed promise keeps the value type.
        /// </summary>
        new IThenable<TValue> Progress(Action<float> onProgress);

        IThenable Then(Action<TValue> onFulfilled, Action<Exception> onRejected,
            Action<float> onProgress = null);


        IThenable Then(Func<TValue, IThenable> onFulfilled, Action<Exception> onRejected,
            Action<float> onProgress = null);


        IThenable Then(Action<TValue> onFulfilled, Func<Exception, IThenable> onRejected = null,
            Action<float> onProgress = null);


        IThenable Then(Func<TValue, IThenable> onFulfilled,
            Func<Exception, IThenable> onRejected = null, Action<float> onProgress = null);


        IThenable<TConvertedValue> Then<TConvertedValue>(Func<TValue, TConvertedValue>
            onFulfilled, Func<Exception, TConvertedValue> onRejected, Action<float> onProgress = null);


        IThenable<TConvertedValue> Then<TConvertedValue>(Func<TValue, TConvertedValue>
            onFulfilled, Func<Exception, IThenable<TConvertedValue>> onRejected = null, Action<float>
            onProgress = null);


        IThenable<TConvertedValue> Then<TConvertedValue>(Func<TValue, IThenable<TConvertedValue>>
            onFulfilled, Func<Exception, TConvertedValue> onRejected, Action<float> onProgress = null);


        IThenable<TConvertedValue> Then<TConvertedValue>(Func<TValue, IThenable<TConvertedValue>>
            onFulfilled, Func<Exception, IThenable<TConvertedValue>> onRejected = null, Action<float>
            onProgress = null);


        /// <summary>
        /// The value-less Done is also inherited; PromiseUtils calls this one only after casting an
        /// input to IThenable&lt;TValue&gt;.
        /// </summary>
        void Done(Action<TValue> onFulfilled = null, Action<Exception> onRejected = null,
            Action<float> onProgress = null);
    }
}
