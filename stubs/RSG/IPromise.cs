// Stand-in for the RSG promise library (third-party package): the promise interfaces.
using System;

namespace RSG
{
    public enum PromiseState { Pending, Rejected, Resolved }

    public interface IPromise
    {
        IPromise Then(Action onResolved);
        IPromise Then(Func<IPromise> onResolved);
        IPromise<U> Then<U>(Func<IPromise<U>> onResolved);
        IPromise Catch(Action<Exception> onRejected);
        IPromise Finally(Action onComplete);
    }

    // Unlike the stock library, IPromise<T> extends IPromise (callers put IPromise<T> values in List<IPromise>).
    public interface IPromise<T> : IPromise
    {
        IPromise Then(Action<T> onResolved);
        IPromise Then(Func<T, IPromise> onResolved);
        IPromise<U> Then<U>(Func<T, IPromise<U>> onResolved);
        IPromise<U> Then<U>(Func<T, U> transform);
        new IPromise<T> Catch(Action<Exception> onRejected);
        IPromise<T> Catch(Func<Exception, T> onRejected);
        IPromise<T> Catch(Func<Exception, IPromise<T>> onRejected);
        new IPromise<T> Finally(Action onComplete);
    }

    // How a promise follows another one (every IPromise here is a Promise or a Promise<T>).
    internal interface IListenable
    {
        void Listen(Action onResolved, Action<Exception> onRejected);
    }
}
