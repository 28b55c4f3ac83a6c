 /*
  * Provides static factories and combinators for promises, plus adapters that turn many callback
  * shapes into one promise-returning form. Each factory gets a settleable promise from
  * Promises<TValue>.Pool.Get() and then does one of three things: sets its state directly,
  * attaches a fulfiller or resolver, or ties it to another promise through Sync. All, AllSettled,
  * Any and Race copy their inputs into an array and build one promise whose resolver subscribes to
  * every input. State shared by those closures decides when the combined promise settles and makes
  * later callbacks do nothing: a remaining count, per-input slots and a completion flag. The
  * converter classes return null for a null callback and otherwise wrap it so its result becomes a
  * promise.
  */
 using System;
 using System.Collections.Generic;
 using System.Linq;
 
 namespace gardeVik
 {
     /// <summary>
     /// Groups static adapters that reshape the callback forms accepted by promise methods into one
     /// form: a function from the fulfilled value, or from the rejection reason, to a promise. Each
     /// adapter returns null when given null, so an omitted callback stays omitted instead of
     /// becoming a wrapper around nothing.
     /// </summary>
     internal sealed class PromiseCallbackConverter
     {
         /// <summary>
         /// Adapters whose output is a promise that carries a converted value of type
         /// TConvertedValue.
         /// </summary>
         public static class Generic
         {
             /// <summary>
             /// Every overload produces PromiseOnFulfillFunc&lt;TValue,
             /// IPromise&lt;TConvertedValue&gt;&gt;, so code continuing a fulfilled promise can
             /// call any variant the same way, passing the incoming value.
             /// </summary>
             public static class Fulfilled
             {
                 // convert a generic IPromise callback into an IPromise<TConvertedValue> callback
                 public static PromiseOnFulfillFunc<TValue, IPromise<TConvertedValue>> Callback<TValue, TConvertedValue>(PromiseOnFulfillFunc<IPromise<TConvertedValue>> onFulfilled)
                 {
                     if (onFulfilled == null) return null;
                     // The incoming value is dropped, because the callback takes no argument and
                     // already yields the promise to continue with.
                     return value => onFulfilled();
                 }
                 // convert a generic return value into an IPromise<TConvertedValue> callback
                 public static PromiseOnFulfillFunc<TValue, IPromise<TConvertedValue>> Callback<TValue, TConvertedValue>(PromiseOnFulfillFunc<TConvertedValue> onFulfilled)
                 {
                     if (onFulfilled == null) return null;
                     // A plain return value is wrapped with Promise.Resolve. If that value is an
                     // IPromise at runtime, Resolve syncs to it instead of fulfilling with the
                     // promise object.
                     return value => gardeVik.Promise.Resolve(onFulfilled());
                 }
                 // convert a value returning function into an IPromise<TConvertedValue> callback
                 public static PromiseOnFulfillFunc<TValue, IPromise<TConvertedValue>> Callback<TValue, TConvertedValue>(PromiseOnFulfillFunc<TValue, IPromise<TConvertedValue>> onFulfilled)
                 {
                     if (onFulfilled == null) return null;
                     // The input already has the output's delegate shape, so the wrapper only
                     // forwards the value; the null check still keeps a null input as null.
                     return value => onFulfilled(value);
                 }
                 // convert a value returning function into an IPromise<TConvertedValue> callback
                 public static PromiseOnFulfillFunc<TValue, IPromise<TConvertedValue>> Callback<TValue, TConvertedValue>(PromiseOnFulfillFunc<TValue, TConvertedValue> onFulfilled)
                 {
                     if (onFulfilled == null) return null;
                     // Example: a callback mapping 3 to "3" gives a wrapper that, given 3, returns
                     // Promise.Resolve("3"), a promise already fulfilled with "3".
                     return value => gardeVik.Promise.Resolve(onFulfilled(value));
                 }
                 // convert an action into a function that returns IPromise<TConvertedValue>
                 public static PromiseOnFulfillFunc<TValue, IPromise<TConvertedValue>> Callback<TValue, TConvertedValue>(PromiseOnSettled<TConvertedValue> onSettled)
                 {
                     if (onSettled == null) return null;
                     // The callback is called without the fulfilled value and whatever it returns
                     // is not used. The chain continues with a promise fulfilled with
                     // default(TConvertedValue), for example null for a reference type or 0 for
                     // int.
                     return value =>
                     {
                         onSettled();
                         return gardeVik.Promise.Resolve(default(TConvertedValue));
                     };
                 }
                 // convert an action into a function that returns IPromise<TConvertedValue>
                 public static PromiseOnFulfillFunc<TValue, IPromise<TConvertedValue>> Callback<TValue, TConvertedValue>(PromiseOnSettled<IPromise<TConvertedValue>> onSettled)
                 {
                     if (onSettled == null) return null;
                     // The settled callback already returns the next promise, so its result is
                     // passed through and the fulfilled value is ignored.
                     return value => onSettled();
                 }
             }
 
             /// <summary>
             /// Adapters for the rejection path: each produced delegate receives the rejection
             /// reason and returns a promise of TConvertedValue, so a handler can recover the chain
             /// with a value.
             /// </summary>
             public static class Rejected
             {
                 // convert a rejected action into a function that returns IPromise<TValue>
                 public static PromiseOnReject<IPromise<TConvertedValue>> Callback<TConvertedValue>(PromiseOnReject<TConvertedValue> onRejected)
                 {
                     if (onRejected == null) return null;
                     // The handler's return value becomes the fulfilled value of a new promise, so
                     // a handled rejection turns into a fulfilment when the handler returns
                     // normally.
                     return reason => gardeVik.Promise.Resolve(onRejected(reason));
                 }
                 // convert a rejected function into a function that returns IPromise<TValue>
                 public static PromiseOnReject<IPromise<TConvertedValue>> Callback<TConvertedValue>(PromiseOnSettled<TConvertedValue> onSettled)
                 {
                     if (onSettled == null) return null;
                     // The reason is not passed to the settled callback, its result is discarded,
                     // and the chain continues with a promise fulfilled with
                     // default(TConvertedValue).
                     return reason =>
                     {
                         onSettled();
                         return gardeVik.Promise.Resolve(default(TConvertedValue));
                     };
                 }
                 // convert a rejected function into a function that returns IPromise<TValue>
                 public static PromiseOnReject<IPromise<TConvertedValue>> Callback<TConvertedValue>(PromiseOnSettled<IPromise<TConvertedValue>> onSettled)
                 {
                     if (onSettled == null) return null;
                     // The reason is ignored and the promise returned by the settled callback is
                     // used as it is.
                     return reason => onSettled();
                 }
             }
         }
 
         /// <summary>
         /// Adapters whose output is a promise with no declared value type, for chains that
         /// continue without a typed result.
         /// </summary>
         public static class NonGeneric
         {
             public static class Fulfilled
             {
                 // convert a action into a function that returns IPromise
                 public static PromiseOnFulfillFunc<TValue, IPromise> Callback<TValue>(PromiseOnFulfillAction onFulfilled)
                 {
                     if (onFulfilled == null) return null;
                     // An action gives back nothing to continue with, so after it runs the wrapper
                     // returns Promise.Resolve(), which is fulfilled with a null object value.
                     return value =>
                     {
                         onFulfilled();
                         return gardeVik.Promise.Resolve();
                     };
                 }
                 // convert a action into a function that returns IPromise
                 public static PromiseOnFulfillFunc<TValue, IPromise> Callback<TValue>(PromiseOnFulfillAction<TValue> onFulfilled)
                 {
                     if (onFulfilled == null) return null;
                     // The fulfilled value is passed to the action first; after that, a fulfilled
                     // untyped promise is returned as above.
                     return value =>
                     {
                         onFulfilled(value);
                         return gardeVik.Promise.Resolve();
                     };
                 }
                 // convert a action into a function that returns IPromise
                 public static PromiseOnFulfillFunc<TValue, IPromise> Callback<TValue>(PromiseOnFulfillFunc<IPromise> onFulfilled)
                 {
                     if (onFulfilled == null) return null;
                     return value => onFulfilled();
                 }
                 // convert a action into a function that returns IPromise
                 public static PromiseOnFulfillFunc<TValue, IPromise> Callback<TValue>(PromiseOnFulfillFunc<TValue, IPromise> onFulfilled)
                 {
                     if (onFulfilled == null) return null;
                     // Same shape as the output, so the value is forwarded and the callback's
                     // promise is returned unchanged.
                     return value => onFulfilled(value);
                 }
                 // convert an action into a function that returns IPromise
                 public static PromiseOnFulfillFunc<TValue, IPromise> Callback<TValue>(PromiseOnSettled onSettled)
                 {
                     if (onSettled == null) return null;
                     // Settled callbacks take no arguments, so the fulfilled value is dropped and
                     // the wrapper continues with Promise.Resolve().
                     return value =>
                     {
                         onSettled();
                         return gardeVik.Promise.Resolve();
                     };
                 }
                 // convert an action into a function that returns IPromise
                 public static PromiseOnFulfillFunc<TValue, IPromise> Callback<TValue>(PromiseOnSettled<IPromise> onSettled)
                 {
                     if (onSettled == null) return null;
                     return value => onSettled();
                 }
             }
 
             /// <summary>
             /// Rejection adapters that produce PromiseOnReject&lt;IPromise&gt;; each overload
             /// turns its handler into a function from the reason to a promise.
             /// </summary>
             public static class Rejected
             {
                 // convert a rejected action into a function that returns IPromise
                 public static PromiseOnReject<IPromise> Callback(PromiseOnReject onRejected)
                 {
                     if (onRejected == null) return null;
                     // Running the handler counts as handling the rejection. The wrapper returns a
                     // fulfilled promise, so the chain continues on its fulfilled path.
                     return reason =>
                     {
                         onRejected(reason);
                         return gardeVik.Promise.Resolve();
                     };
                 }
                 // convert a rejected action into a function that returns IPromise
                 public static PromiseOnReject<IPromise> Callback(PromiseOnSettled onSettled)
                 {
                     if (onSettled == null) return null;
                     // The reason is dropped and the settled action runs as it would on
                     // fulfilment, again followed by an already fulfilled promise.
                     return reason =>
                     {
                         onSettled();
                         return gardeVik.Promise.Resolve();
                     };
                 }
                 // convert a rejected function into a function that returns IPromise
                 public static PromiseOnReject<IPromise> Callback(PromiseOnSettled<IPromise> onSettled)
                 {
                     if (onSettled == null) return null;
                     return reason => onSettled();
                 }
             }
 
             /// <summary>
             /// Adapters that keep the result as an action rather than a promise-returning
             /// function; only the parameter list is reshaped.
             /// </summary>
             public static class Leaf
             {
                 // convert an action into an action that ignores the fulfilled value
                 public static PromiseOnFulfillAction<TValue> FulfilledCallback<TValue>(PromiseOnFulfillAction onFulfilled)
                 {
                     if (onFulfilled == null) return null;
                     // The fulfilled value is received and discarded, so a parameterless action
                     // fits PromiseOnFulfillAction<TValue>.
                     return value => onFulfilled();
                 }
                 // convert a settled action into an action that ignores the fulfilled value
                 public static PromiseOnFulfillAction<TValue> FulfilledCallback<TValue>(PromiseOnSettled onSettled)
                 {
                     if (onSettled == null) return null;
                     return value => onSettled();
                 }
                 // convert a settled action into an action that ignores the rejection reason
                 public static PromiseOnReject RejectedCallback(PromiseOnSettled onSettled)
                 {
                     if (onSettled == null) return null;
                     // The reason is discarded, so the same settled action can be attached to both
                     // the fulfilled and the rejected path.
                     return reason => onSettled();
                 }
             }
         }
     }
 
     /// <summary>
     /// Static entry points for creating promises, building already settled ones, combining several
     /// promises and tying one promise to another. Each promise made here comes from
     /// Promises&lt;TValue&gt;.Pool.Get().
     /// </summary>
     public static class Promise
     {
         public static ISettleablePromise Create()
         {
             // An untyped settleable promise is the object-typed one taken from
             // Promises<object>.Pool.
             return Create<object>();
         }
 
         public static ISettleablePromise<TValue> Create<TValue>()
         {
             // The promise is returned unsettled; the caller settles it later through the
             // ISettleablePromise members.
             return Promises<TValue>.Pool.Get();
         }
 
         public static IPromise Create(PromiseFulfiller fulfiller)
         {
             var promise = Promises<object>.Pool.Get();
             // The fulfiller is attached before the promise is returned, so callers receive a
             // promise that already has its fulfiller.
             promise.UseFulfiller(fulfiller);
             return promise;
         }
 
         public static IPromise Create(PromiseFulfillerAndProgressor fulfiller)
         {
             var promise = Promises<object>.Pool.Get();
             promise.UseFulfiller(fulfiller);
             return promise;
         }
 
         public static IPromise<TValue> Create<TValue>(PromiseResolver resolver)
         {
             // Unlike the PromiseResolverAndProgressor overload below, this overload makes no
             // check on TValue.
             var promise = Promises<TValue>.Pool.Get();
             promise.UseResolver(resolver);
             return promise;
         }
 
         public static IPromise<TValue> Create<TValue>(PromiseResolverAndProgressor resolver)
         {
             // A value type that is itself a promise is refused. For example,
             // Create<IPromise>(...) throws PromiseException before any promise is taken from the
             // pool. The message points to Resolve, which syncs to nested promises instead.
             if (typeof(IPromise).IsAssignableFrom(typeof(TValue)))
             {
                 throw new PromiseException("Trying to create a promise with a IPromise return type. Use Promise.Resolve() instead.");
             }
 
             var promise = Promises<TValue>.Pool.Get();
             promise.UseResolver(resolver);
             return promise;
         }
 
         /// <summary>
         /// The obsolete Resolved and Rejected members forward to the Resolve or Reject overload of
         /// the same shape and add no behaviour.
         /// </summary>
         [Obsolete("Use Promise.Resolve() instead.")]
         public static IPromise Resolved()
         {
             return Resolve();
         }
         
         public static IPromise Resolve()
         {
             // The promise is fulfilled with a null object. The cast picks the value overload of
             // Resolve rather than one of the overloads that take a promise.
             return Resolve<object>((object)null);
         }
         
         [Obsolete("Use Promise.Resolve() instead.")]
         public static IPromise<TValue> Resolved<TValue>(TValue resolvedValue = default(TValue))
         {
             return Resolve(resolvedValue);
         }
         
         public static IPromise<TValue> Resolve<TValue>(TValue resolvedValue = default(TValue))
         {
             // The runtime check lets a TValue such as object carry a promise. When the value is a
             // promise, the result follows it through Sync instead of being fulfilled with the
             // promise object itself.
             IPromise resolvedPromise = resolvedValue as IPromise;
             if (resolvedPromise != null)
             {
                 return ResolveWithPromise<TValue>(resolvedPromise);
             }
 
             var promise = Promises<TValue>.Pool.Get();
             // Otherwise the promise is given state Fulfilled, the value and no exception, so it
             // is settled before the caller sees it.
             promise.Set(PromiseState.Fulfilled, resolvedValue, null);
             return promise;
         }
 
         [Obsolete("Use Promise.Resolve() instead.")]
         public static IPromise Resolved(IPromise syncWith)
         {
             return Resolve(syncWith);
         }
         
         public static IPromise Resolve(IPromise syncWith)
         {
             // Each Resolve overload that takes a promise routes to ResolveWithPromise, so the
             // caller gets a new promise that mirrors syncWith, not syncWith itself.
             return ResolveWithPromise<object>(syncWith);
         }
 
         [Obsolete("Use Promise.Resolve() instead.")]
         public static IPromise Resolved(ISettleablePromise syncWith)
         {
             return Resolve(syncWith);
         }
         
         public static IPromise Resolve(ISettleablePromise syncWith)
         {
             return ResolveWithPromise<object>(syncWith);
         }
 
         [Obsolete("Use Promise.Resolve() instead.")]
         public static IPromise<TValue> Resolved<TValue>(IPromise<TValue> syncWith)
         {
             return Resolve(syncWith);
         }
         
         public static IPromise<TValue> Resolve<TValue>(IPromise<TValue> syncWith)
         {
             return ResolveWithPromise<TValue>(syncWith);
         }
 
         [Obsolete("Use Promise.Resolve() instead.")]
         public static IPromise<TValue> Resolved<TValue>(ISettleablePromise<TValue> syncWith)
         {
             return Resolve(syncWith);
         }
         
         public static IPromise<TValue> Resolve<TValue>(ISettleablePromise<TValue> syncWith)
         {
             return ResolveWithPromise<TValue>(syncWith);
         }
 
         [Obsolete("Use Promise.Resolve() instead.")]
         public static IPromise<TValue> Resolved<TValue>(Promise<TValue> syncWith)
         {
             return Resolve(syncWith);
         }
         
         public static IPromise<TValue> Resolve<TValue>(Promise<TValue> syncWith)
         {
             return ResolveWithPromise<TValue>(syncWith);
         }
 
         private static IPromise<TValue> ResolveWithPromise<TValue>(IPromise syncWith)
         {
             // A new promise is taken and Sync links it to syncWith, so it settles as syncWith
             // does.
             var promise = Promises<TValue>.Pool.Get();
             Sync<TValue>(syncWith, promise);
             return promise;
         }
 
         [Obsolete("Use Promise.Reject() instead.")]
         public static IPromise Rejected(Exception rejectionException)
         {
             return Reject(rejectionException);
         }
         
         public static IPromise Reject(Exception rejectionException)
         {
             return Reject<object>(rejectionException);
         }
         
         [Obsolete("Use Promise.Reject() instead.")]
         public static IPromise<TValue> Rejected<TValue>(Exception rejectionException)
         {
             return Reject<TValue>(rejectionException);
         }
 
         public static IPromise<TValue> Reject<TValue>(Exception rejectionException)
         {
             var promise = Promises<TValue>.Pool.Get();
             // A rejected promise still holds a value slot, filled with default(TValue), next to
             // the exception.
             promise.Set(PromiseState.Rejected, default(TValue), rejectionException);
             return promise;
         }
 
         public static IPromise All(params IPromise[] promises)
         {
             return AllImpl<object>(promises);
         }
 
         public static IPromise All(IEnumerable<IPromise> promises)
         {
             return AllImpl<object>(promises);
         }
 
         /// <summary>
         /// Untyped inputs are accepted. Each fulfilled value that is a TValue fills its slot in
         /// the array; any other value leaves default(TValue).
         /// </summary>
         public static IPromise<TValue[]> All<TValue>(params IPromise[] promises)
         {
             return AllImpl<TValue>(promises);
         }
 
         public static IPromise<TValue[]> All<TValue>(IEnumerable<IPromise> promises)
         {
             return AllImpl<TValue>(promises);
         }
 
         public static IPromise<TValue[]> All<TValue>(params IPromise<TValue>[] promises)
         {
             return AllImpl<TValue>(promises);
         }
 
         public static IPromise<TValue[]> All<TValue>(IEnumerable<IPromise<TValue>> promises)
         {
             return AllImpl<TValue>(promises);
         }
 
         /// <summary>
         /// Waits for every input. It fulfils with an array of values in input order once all
         /// inputs have fulfilled, or rejects with the first rejection reason seen.
         /// </summary>
         private static IPromise<TValue[]> AllImpl<TValue>(IEnumerable<IPromise> promises)
         {
             // The input is copied into an array once, so an enumerable is enumerated a single
             // time and its length fixes the size of every array below.
             var promisesArray = promises.ToArray();
             if (promisesArray.Length == 0)
             {
                 // With no inputs there is nothing to wait for, so an already fulfilled promise
                 // with an empty array is returned.
                 return Resolve(new TValue[0]);
             }
 
             // State shared by every callback below. remainingCount counts inputs not yet
             // fulfilled. results and progresses hold one slot per input, by index. Once the
             // combined promise has settled, complete makes each later callback return at once.
             var remainingCount = promisesArray.Length;
             var results = new TValue[promisesArray.Length];
             var progresses = new float[promisesArray.Length];
             bool complete = false;
             
             // We should already be on the proper thread here because all promises should be.
             return Create<TValue[]>(
                 (resolve, reject, progress) =>
                 {
                     // Subscription happens inside the resolver, so the callbacks use this
                     // combined promise's resolve, reject and progress functions.
                     for (int i = 0; i < promisesArray.Length; ++i)
                     {
                         var cIndex = i; // C# closures are horrible. This is necessary for proper closure.
                         // An input that implements IPromiseInternals reports its value as an
                         // object through DoneNonGeneric, so the value can be kept. Other inputs
                         // are observed through the untyped Done, which gives no value.
                         var internals = promisesArray[cIndex] as IPromiseInternals;
                         if (internals != null)
                         {
                             internals.DoneNonGeneric(
                                 result =>
                                 {
                                     if (complete) return;
                                     // Example: with three inputs, the fulfilments bring
                                     // remainingCount from 3 to 2, 1 and 0, and only the third
                                     // calls resolve with the filled results.
                                     --remainingCount;
                                     progresses[cIndex] = 1;
                                     // A value that is not a TValue, including null, leaves the
                                     // slot at default(TValue) instead of failing the cast.
                                     if (result is TValue)
                                     {
                                         results[cIndex] = (TValue)result;
                                     }
                                     if (remainingCount <= 0)
                                     {
                                         complete = true;
                                         resolve(results);
                                     }
                                 },
                                 reason =>
                                 {
                                     // The first rejection settles the combined promise; complete
                                     // then stops the other inputs from resolving or rejecting it
                                     // again.
                                     if (complete) return;
                                     complete = true;
                                     reject(reason);
                                 },
                                 p =>
                                 {
                                     if (complete) return;
                                     progresses[cIndex] = p;
                                     // Overall progress is the mean of per-input progress. With
                                     // three inputs at 0.5, 0 and 1, it reports 0.5.
                                     progress(progresses.Average());
                                 }
                             );
                         }
                         else
                         {
                             promisesArray[cIndex]
                                 .Done(
                                     () =>
                                     {
                                         // Done gives no value on this path, so this input's slot
                                         // in results keeps default(TValue).
                                         if (complete) return;
                                         --remainingCount;
                                         progresses[cIndex] = 1;
                                         if (remainingCount <= 0)
                                         {
                                             complete = true;
                                             resolve(results);
                                         }
                                     },
                                     reason =>
                                     {
                                         if (complete) return;
                                         complete = true;
                                         reject(reason);
                                     },
                                     p =>
                                     {
                                         if (complete) return;
                                         progresses[cIndex] = p;
                                         progress(progresses.Average());
                                     }
                                 );
                         }
                     }
                 }
             );
         }
 
         public static IPromise<IPromiseAllSettledResult[]> AllSettled(params IPromise[] promises)
         {
             return AllSettledImpl<object>(promises);
         }
 
         public static IPromise<IPromiseAllSettledResult[]> AllSettled(IEnumerable<IPromise> promises)
         {
             return AllSettledImpl<object>(promises);
         }
 
         public static IPromise<IPromiseAllSettledResult[]> AllSettled<TValue>(params IPromise[] promises)
         {
             return AllSettledImpl<TValue>(promises);
         }
 
         public static IPromise<IPromiseAllSettledResult[]> AllSettled<TValue>(IEnumerable<IPromise> promises)
         {
             return AllSettledImpl<TValue>(promises);
         }
 
         public static IPromise<IPromiseAllSettledResult[]> AllSettled<TValue>(params IPromise<TValue>[] promises)
         {
             return AllSettledImpl<TValue>(promises);
         }
 
         public static IPromise<IPromiseAllSettledResult[]> AllSettled<TValue>(IEnumerable<IPromise<TValue>> promises)
         {
             return AllSettledImpl<TValue>(promises);
         }
 
         /// <summary>
         /// Waits for every input whatever its outcome and fulfils with one
         /// IPromiseAllSettledResult per input, in input order. No branch here calls reject.
         /// </summary>
         private static IPromise<IPromiseAllSettledResult[]> AllSettledImpl<TValue>(IEnumerable<IPromise> promises)
         {
             var promisesArray = promises.ToArray();
             if (promisesArray.Length == 0)
             {
                 // With no inputs, an already fulfilled promise with an empty result array is
                 // returned.
                 return Resolve(new IPromiseAllSettledResult[0]);
             }
 
             // Same shared state as in AllImpl, but remainingCount counts inputs that have not yet
             // settled either way.
             var remainingCount = promisesArray.Length;
             var results = new IPromiseAllSettledResult[promisesArray.Length];
             var progresses = new float[promisesArray.Length];
             bool complete = false;
             
             // We should already be on the proper thread here because all promises should be.
             return Create<IPromiseAllSettledResult[]>(
                 (resolve, reject, progress) =>
                 {
                     for (int i = 0; i < promisesArray.Length; ++i)
                     {
                         var cIndex = i; // C# closures are horrible. This is necessary for proper closure.
                         var internals = promisesArray[cIndex] as IPromiseInternals;
                         if (internals != null)
                         {
                             internals.DoneNonGeneric(
                                 result =>
                                 {
                                     if (complete) return;
                                     --remainingCount;
                                     progresses[cIndex] = 1;
                                     // A typed fulfilled entry is recorded when the value is a
                                     // TValue. Otherwise, including a null value, the untyped
                                     // PromiseAllSettledResultFulfilled records only the status.
                                     results[cIndex] = result is TValue
                                         ? (IPromiseAllSettledResult)new PromiseAllSettledResultFulfilled<TValue>((TValue)result)
                                         : (IPromiseAllSettledResult)new PromiseAllSettledResultFulfilled();
                                     if (remainingCount <= 0)
                                     {
                                         complete = true;
                                         resolve(results);
                                     }
                                 },
                                 reason =>
                                 {
                                     if (complete) return;
                                     // A rejection also counts toward remainingCount and fills its
                                     // slot with the reason. For two inputs where one fulfils and
                                     // one rejects, the array holds one fulfilled and one rejected
                                     // entry and the combined promise still fulfils.
                                     --remainingCount;
                                     results[cIndex] = new PromiseAllSettledResultRejected(reason);
                                     progresses[cIndex] = 1;
                                     // Progress is reported after this slot is set to 1.
                                     progress(progresses.Average());
                                     if (remainingCount <= 0)
                                     {
                                         complete = true;
                                         resolve(results);
                                     }
                                 },
                                 p =>
                                 {
                                     if (complete) return;
                                     progresses[cIndex] = p;
                                     progress(progresses.Average());
                                 }
                             );
                         }
                         else
                         {
                             promisesArray[cIndex]
                                 .Done(
                                     () =>
                                     {
                                         if (complete) return;
                                         --remainingCount;
                                         progresses[cIndex] = 1;
                                         // Done gives no value here, so the entry records status
                                         // only.
                                         results[cIndex] = new PromiseAllSettledResultFulfilled();
                                         if (remainingCount <= 0)
                                         {
                                             complete = true;
                                             resolve(results);
                                         }
                                     },
                                     reason =>
                                     {
                                         if (complete) return;
                                         --remainingCount;
                                         results[cIndex] = new PromiseAllSettledResultRejected(reason);
                                         progresses[cIndex] = 1;
                                         progress(progresses.Average());
                                         if (remainingCount <= 0)
                                         {
                                             complete = true;
                                             resolve(results);
                                         }
                                     },
                                     p =>
                                     {
                                         if (complete) return;
                                         progresses[cIndex] = p;
                                         progress(progresses.Average());
                                     }
                                 );
                         }
                     }
                 }
             );
         }
 
         public static IPromise Any(params IPromise[] promises)
         {
             return AnyImpl<object>(promises);
         }
 
         public static IPromise Any(IEnumerable<IPromise> promises)
         {
             return AnyImpl<object>(promises);
         }
 
         public static IPromise<TValue> Any<TValue>(params IPromise[] promises)
         {
             return AnyImpl<TValue>(promises);
         }
 
         public static IPromise<TValue> Any<TValue>(IEnumerable<IPromise> promises)
         {
             return AnyImpl<TValue>(promises);
         }
 
         public static IPromise<TValue> Any<TValue>(params IPromise<TValue>[] promises)
         {
             return AnyImpl<TValue>(promises);
         }
 
         public static IPromise<TValue> Any<TValue>(IEnumerable<IPromise<TValue>> promises)
         {
             return AnyImpl<TValue>(promises);
         }
 
         /// <summary>
         /// Fulfils with the value of the first input to fulfil. It rejects only after every input
         /// has rejected, and then with a new PromiseException rather than any input's reason.
         /// </summary>
         private static IPromise<TValue> AnyImpl<TValue>(IEnumerable<IPromise> promises)
         {
             var promisesArray = promises.ToArray();
             if (promisesArray.Length == 0)
             {
                 // With no inputs, nothing can ever fulfil, so a rejected promise is returned
                 // rather than an exception thrown.
                 return Reject<TValue>(new PromiseException("No promises."));
             }
 
             // remainingCount counts inputs not yet rejected. complete stops later callbacks after
             // the first fulfilment or after the final rejection.
             var remainingCount = promisesArray.Length;
             bool complete = false;
             
             // We should already be on the proper thread here because all promises should be.
             return Create<TValue>(
                 (resolve, reject) =>
                 {
                     // This resolver takes two parameters, so no progress function is received,
                     // and null is passed as each input's progress callback.
                     for (int i = 0; i < promisesArray.Length; ++i)
                     {
                         var cIndex = i; // C# closures are horrible. This is necessary for proper closure.
                         var internals = promisesArray[cIndex] as IPromiseInternals;
                         if (internals != null)
                         {
                             internals.DoneNonGeneric(
                                 result =>
                                 {
                                     if (complete) return;
                                     complete = true;
                                     // A value that is not a TValue fulfils the result with
                                     // default(TValue).
                                     resolve(result is TValue ? (TValue)result : default(TValue));
                                 },
                                 reason =>
                                 {
                                     if (complete) return;
                                     // Example: with three inputs where two reject, remainingCount
                                     // falls to 1 and nothing settles yet. If the third also
                                     // rejects, the count reaches 0 and the combined promise
                                     // rejects. If the third fulfils instead, it resolves.
                                     --remainingCount;
                                     if (remainingCount <= 0)
                                     {
                                         complete = true;
                                         reject(new PromiseException("All promises were rejected."));
                                     }
                                 },
                                 null
                             );
                         }
                         else
                         {
                             promisesArray[cIndex]
                                 .Done(
                                     () =>
                                     {
                                         if (complete) return;
                                         complete = true;
                                         // The untyped Done gives no value, so the combined
                                         // promise fulfils with default(TValue).
                                         resolve(default(TValue));
                                     },
                                     reason =>
                                     {
                                         if (complete) return;
                                         --remainingCount;
                                         if (remainingCount <= 0)
                                         {
                                             complete = true;
                                             reject(new PromiseException("All promises were rejected."));
                                         }
                                     },
                                     null
                                 );
                         }
                     }
                 }
             );
         }
 
         public static IPromise Race(params IPromise[] promises)
         {
             return RaceImpl<object>(promises);
         }
 
         public static IPromise Race(IEnumerable<IPromise> promises)
         {
             return RaceImpl<object>(promises);
         }
 
         public static IPromise<TValue> Race<TValue>(params IPromise[] promises)
         {
             return RaceImpl<TValue>(promises);
         }
 
         public static IPromise<TValue> Race<TValue>(IEnumerable<IPromise> promises)
         {
             return RaceImpl<TValue>(promises);
         }
 
         public static IPromise<TValue> Race<TValue>(params IPromise<TValue>[] promises)
         {
             return RaceImpl<TValue>(promises);
         }
 
         public static IPromise<TValue> Race<TValue>(IEnumerable<IPromise<TValue>> promises)
         {
             return RaceImpl<TValue>(promises);
         }
 
         /// <summary>
         /// Settles the same way as the first input to settle, fulfilment or rejection, passing on
         /// that value or reason.
         /// </summary>
         private static IPromise<TValue> RaceImpl<TValue>(IEnumerable<IPromise> promises)
         {
             var promisesArray = promises.ToArray();
             if (promisesArray.Length == 0)
             {
                 // Unlike AnyImpl, an empty input throws ArgumentException at call time instead of
                 // returning a rejected promise.
                 throw new ArgumentException("Empty enumerable.");
             }
 
             // One flag is enough because the first callback of either kind settles the result.
             bool complete = false;
             
             // We should already be on the proper thread here because all promises should be.
             return Create<TValue>(
                 (resolve, reject) =>
                 {
                     for (int i = 0; i < promisesArray.Length; ++i)
                     {
                         var cIndex = i; // C# closures are horrible. This is necessary for proper closure.
                         var internals = promisesArray[cIndex] as IPromiseInternals;
                         if (internals != null)
                         {
                             internals.DoneNonGeneric(
                                 result =>
                                 {
                                     if (complete) return;
                                     complete = true;
                                     resolve(result is TValue ? (TValue)result : default(TValue));
                                 },
                                 reason =>
                                 {
                                     if (complete) return;
                                     complete = true;
                                     // The input's own reason is passed on unchanged.
                                     reject(reason);
                                 },
                                 null
                             );
                         }
                         else
                         {
                             promisesArray[cIndex].Done(
                                 () =>
                                 {
                                     if (complete) return;
                                     complete = true;
                                     resolve(default(TValue));
                                 },
                                 reason =>
                                 {
                                     if (complete) return;
                                     complete = true;
                                     reject(reason);
                                 },
                                 null
                             );
                         }
                     }
                 }
             );
         }
 
         // Will set dependent not independent
         internal static void Sync<TValue>(IPromise independent, ISettleablePromise dependent)
         {
             // Makes dependent settle as independent does. When both sides implement
             // IPromiseInternals, dependent is linked with SyncWith. Otherwise independent's Done
             // callbacks forward each outcome to dependent.
             var independentInternals = independent as IPromiseInternals;
             if (independentInternals != null)
             {
                 var dependentInternals = dependent as IPromiseInternals;
                 if (dependentInternals != null)
                 {
                     dependentInternals.SyncWith(independentInternals);
                     return;
                 }
             }
 
             // Fallback used when either side lacks IPromiseInternals. Progress is forwarded too,
             // so dependent reports the same progress values as independent.
             independent
                 .Done(
                     () =>
                     {
                         // The untyped Done carries no value, so dependent is fulfilled without
                         // one.
                         dependent.ReportFulfilled();
                     },
                     reason =>
                     {
                         dependent.ReportRejected(reason);
                     },
                     progress =>
                     {
                         dependent.ReportProgress(progress);
                     }
                 );
         }
 
         // Will set dependent not independent
         internal static void Sync<TValue>(IPromise<TValue> independent, ISettleablePromise<TValue> dependent)
         {
             // Typed variant: on the fallback path the fulfilled value is forwarded as well.
             var independentInternals = independent as IPromiseInternals;
             if (independentInternals != null)
             {
                 var dependentInternals = dependent as IPromiseInternals;
                 if (dependentInternals != null)
                 {
                     dependentInternals.SyncWith(independentInternals);
                     return;
                 }
             }
 
             independent
                 .Done(
                     value =>
                     {
                         dependent.ReportFulfilled(value);
                     },
                     reason =>
                     {
                         dependent.ReportRejected(reason);
                     },
                     progress =>
                     {
                         dependent.ReportProgress(progress);
                     }
                 );
         }
 
         // Will set dependent not independent
         internal static void Sync<TValue>(IPromise independent, ISettleablePromise<TValue> dependent)
         {
             // Mixed variant, for an untyped independent and a typed dependent.
             var independentInternals = independent as IPromiseInternals;
             if (independentInternals != null)
             {
                 var dependentInternals = dependent as IPromiseInternals;
                 if (dependentInternals != null)
                 {
                     dependentInternals.SyncWith(independentInternals);
                     return;
                 }
             }
 
             // Without the internal link, a value can only be forwarded if independent is an
             // IPromise<TValue>; in that case the typed overload does the work.
             var promise = independent as IPromise<TValue>;
             if (promise != null)
             {
                 Sync(promise, dependent);
                 return;
             }
 
             // Any other independent cannot supply a TValue, so PromiseTypeException is thrown and
             // dependent is left unlinked.
             throw new PromiseTypeException();
         }
     }
 
     /// <summary>
     /// Entry for a fulfilled input whose value was not recorded, either because it was not a
     /// TValue or because the input was observed without a value.
     /// </summary>
     public class PromiseAllSettledResultFulfilled : IPromiseAllSettledResult
     {
         public PromiseAllSettledResultStatus Status => PromiseAllSettledResultStatus.Fulfilled;
     }
 
     /// <summary>
     /// Entry for a fulfilled input whose value was a TValue.
     /// </summary>
     public class PromiseAllSettledResultFulfilled<TValue> : IPromiseAllSettledResult
     {
         public readonly TValue Value;
         /// <summary>
         /// The constructor is internal, so these entries are created only inside this assembly.
         /// </summary>
         internal PromiseAllSettledResultFulfilled(TValue value) => Value = value;

         public PromiseAllSettledResultStatus Status => PromiseAllSettledResultStatus.Fulfilled;
     }

     /// <summary>
     /// Entry for a rejected input; Reason holds the exception the input was rejected with.
     /// </summary>
     public class PromiseAllSettledResultRejected : IPromiseAllSettledResult
     {
         public readonly Exception Reason;
         internal PromiseAllSettledResultRejected(Exception reason) => Reason = reason;

         public PromiseAllSettledResultStatus Status => PromiseAllSettledResultStatus.Rejected;
     }
 }
