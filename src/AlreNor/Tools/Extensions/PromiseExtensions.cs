/*
 * Lets a promise callback run on the main thread. Each method returns a new promise that settles
 * only after the callback has run through InMainThread. An exception thrown by the callback
 * rejects that promise instead of escaping. Rejections of the source are passed on from the main
 * thread.
 */
using System;
using AlreNor.Tools.Unity;
using RSG;

namespace AlreNor.Tools.Extensions
{
    /// <summary>
    /// Promise callbacks that always run on the main thread.
    /// </summary>
    public static class PromiseExtensions
    {
        public static IPromise<T> ThenInMainThread<T>(this IPromise<T> promise, Action<T> onResolved)
        {
            Promise<T> result = new Promise<T>();
            // The source value passes through: result resolves with it after onResolved has run.
            promise.Then(value => InMainThread(() => { onResolved(value); result.Resolve(value); }, result.Reject));
            promise.Catch(error => InMainThread(() => result.Reject(error), result.Reject));
            return result;
        }

        public static Promise<T> ThenInMainThread<T>(this IPromise promise, Func<IPromise<T>> onResolved)
        {
            Promise<T> result = new Promise<T>();
            promise.Then(() => InMainThread(() =>
            {
                // Only starting the inner promise happens on the main thread; result settles on
                // whichever thread that inner promise settles on.
                IPromise<T> next = onResolved();
                next.Then(result.Resolve);
                next.Catch(result.Reject);
            }, result.Reject));
            promise.Catch(error => InMainThread(() => result.Reject(error), result.Reject));
            return result;
        }

        public static IPromise CatchInMainThread(this IPromise promise, Action<Exception> onRejected)
        {
            Promise result = new Promise();
            promise.Then(() => result.Resolve());
            // A handled rejection resolves result, so the chain carries on as after success; only
            // an exception from onRejected rejects it.
            promise.Catch(error => InMainThread(() => { onRejected(error); result.Resolve(); }, result.Reject));
            return result;
        }

        /// <summary>
        /// Runs the action now on the main thread, else on the executor's next Update.
        /// </summary>
        private static void InMainThread(Action action, Action<Exception> onError)
        {
            Action safe = () =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    onError(e);
                }
            };
            if (MainThreadExecutor.IsMainThread)
            {
                safe();
            }
            else
            {
                MainThreadExecutor.ExecuteInUpdate(safe);
            }
        }
    }
}
