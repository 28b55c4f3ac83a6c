using System;

namespace gardeVik
{
    /// <summary>
    /// The state of a promise. A promise starts pending and settles once, as fulfilled or rejected.
    /// </summary>
    public enum PromiseState
    {
        Pending,
        Fulfilled,
        Rejected
    }

    /// <summary>
    /// How one input of AllSettled settled.
    /// </summary>
    public enum PromiseAllSettledResultStatus
    {
        Fulfilled,
        Rejected
    }

    /// <summary>
    /// A fulfilled handler that ignores the value.
    /// </summary>
    public delegate void PromiseOnFulfillAction();

    /// <summary>
    /// A fulfilled handler that receives the value.
    /// </summary>
    public delegate void PromiseOnFulfillAction<T>(T value);

    /// <summary>
    /// A fulfilled handler that ignores the value and returns a result to chain on.
    /// </summary>
    public delegate TResult PromiseOnFulfillFunc<TResult>();

    /// <summary>
    /// A fulfilled handler that receives the value and returns a result to chain on.
    /// </summary>
    public delegate TResult PromiseOnFulfillFunc<T, TResult>(T value);

    /// <summary>
    /// A rejected handler that receives the reason.
    /// </summary>
    public delegate void PromiseOnReject(Exception reason);

    /// <summary>
    /// A rejected handler that receives the reason and returns a result to chain on.
    /// </summary>
    public delegate TResult PromiseOnReject<TResult>(Exception reason);

    /// <summary>
    /// A handler that runs whichever way the promise settles.
    /// </summary>
    public delegate void PromiseOnSettled();

    /// <summary>
    /// A handler that runs whichever way the promise settles and returns a result to chain on.
    /// </summary>
    public delegate TResult PromiseOnSettled<TResult>();

    /// <summary>
    /// Settles an untyped promise: fulfill takes no value.
    /// </summary>
    public delegate void PromiseFulfiller(Action fulfill, Action<Exception> reject);

    /// <summary>
    /// Settles an untyped promise and reports its progress in 0..1.
    /// </summary>
    public delegate void PromiseFulfillerAndProgressor(Action fulfill, Action<Exception> reject, Action<float> progress);

    /// <summary>
    /// Settles a typed promise. A promise passed to resolve is followed instead of being stored.
    /// </summary>
    public delegate void PromiseResolver(Action<object> resolve, Action<Exception> reject);

    /// <summary>
    /// Settles a typed promise and reports its progress in 0..1. A promise passed to resolve is
    /// followed instead of being stored.
    /// </summary>
    public delegate void PromiseResolverAndProgressor(Action<object> resolve, Action<Exception> reject, Action<float> progress);
}
