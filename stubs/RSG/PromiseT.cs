// Stand-in for the RSG promise library (third-party package): the value promise.
using System;
using System.Collections.Generic;

namespace RSG
{
    // Callbacks run synchronously when the promise settles, or at once if it already has.
    public class Promise<T> : IPromise<T>, IListenable
    {
        readonly List<Action> waiting = new List<Action>();
        T value;
        Exception error;

        public PromiseState CurState { get; private set; }
        public string Name { get; set; }

        public static IPromise<T> Resolved(T promisedValue)
        {
            var p = new Promise<T>();
            p.Resolve(promisedValue);
            return p;
        }

        public static IPromise<T> Rejected(Exception ex)
        {
            var p = new Promise<T>();
            p.Reject(ex);
            return p;
        }

        public void Resolve(T value) => Settle(PromiseState.Resolved, value, null);
        public void Reject(Exception ex) => Settle(PromiseState.Rejected, default(T), ex);

        void Settle(PromiseState state, T v, Exception ex)
        {
            if (CurState != PromiseState.Pending)
                throw new InvalidOperationException("Promise " + Name + " is already " + CurState);
            value = v;
            error = ex;
            CurState = state;
            var run = waiting.ToArray();
            waiting.Clear();
            foreach (var a in run) a();
        }

        internal void Subscribe(Action<T> onResolved, Action<Exception> onRejected)
        {
            Action run = () => { if (CurState == PromiseState.Resolved) onResolved(value); else onRejected(error); };
            if (CurState == PromiseState.Pending) waiting.Add(run); else run();
        }

        void IListenable.Listen(Action onResolved, Action<Exception> onRejected) => Subscribe(_ => onResolved(), onRejected);

        // The chained promise follows whatever promise the matching callback returns (or rejects if it throws).
        IPromise<U> Next<U>(Func<T, IPromise<U>> onResolved, Func<Exception, IPromise<U>> onRejected)
        {
            var res = new Promise<U>();
            Subscribe(v => Follow(res, () => onResolved(v)), e => Follow(res, () => onRejected(e)));
            return res;
        }

        IPromise NextVoid(Func<T, IPromise> onResolved, Func<Exception, IPromise> onRejected)
        {
            var res = new Promise();
            Subscribe(v => Follow(res, () => onResolved(v)), e => Follow(res, () => onRejected(e)));
            return res;
        }

        static void Follow<U>(Promise<U> res, Func<IPromise<U>> step)
        {
            // Unlike RSG, which follows any returned IPromise<U>, a promise of another class fails
            // this cast and the chained promise rejects with the cast exception; a callback that
            // throws or returns null rejects it too.
            try { ((Promise<U>)step()).Subscribe(res.Resolve, res.Reject); }
            catch (Exception ex) { res.Reject(ex); }
        }

        static void Follow(Promise res, Func<IPromise> step)
        {
            // Any IPromise not made by these two classes fails the IListenable cast and rejects
            // the chained promise, where RSG would follow it.
            try { ((IListenable)step()).Listen(res.Resolve, res.Reject); }
            catch (Exception ex) { res.Reject(ex); }
        }

        public IPromise Then(Action<T> onResolved) =>
            NextVoid(v => { onResolved(v); return Promise.Resolved(); }, Promise.Rejected);
        public IPromise Then(Func<T, IPromise> onResolved) => NextVoid(onResolved, Promise.Rejected);
        public IPromise<U> Then<U>(Func<T, IPromise<U>> onResolved) => Next(onResolved, Promise<U>.Rejected);
        public IPromise<U> Then<U>(Func<T, U> transform) =>
            Next(v => Promise<U>.Resolved(transform(v)), Promise<U>.Rejected);

        // A handled rejection resolves the chained promise with default(T).
        public IPromise<T> Catch(Action<Exception> onRejected) =>
            Next(Resolved, e => { onRejected(e); return Resolved(default(T)); });
        public IPromise<T> Catch(Func<Exception, T> onRejected) => Next(Resolved, e => Resolved(onRejected(e)));
        public IPromise<T> Catch(Func<Exception, IPromise<T>> onRejected) => Next(Resolved, onRejected);

        public IPromise<T> Finally(Action onComplete) =>
            Next(v => { onComplete(); return Resolved(v); }, e => { onComplete(); return Rejected(e); });

        IPromise IPromise.Then(Action onResolved) => Then(_ => onResolved());
        IPromise IPromise.Then(Func<IPromise> onResolved) => NextVoid(_ => onResolved(), Promise.Rejected);
        IPromise<U> IPromise.Then<U>(Func<IPromise<U>> onResolved) => Next(_ => onResolved(), Promise<U>.Rejected);
        IPromise IPromise.Catch(Action<Exception> onRejected) => Catch(onRejected);
        IPromise IPromise.Finally(Action onComplete) => Finally(onComplete);
    }
}
