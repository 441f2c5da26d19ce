// Stand-in for the RSG promise library (third-party package): the value-less promise.
using System;
using System.Collections.Generic;

namespace RSG
{
    // Works as a Promise<object> whose value nobody reads.
    public class Promise : IPromise, IListenable
    {
        readonly Promise<object> inner = new Promise<object>();
        IPromise Inner => inner;

        public PromiseState CurState => inner.CurState;

        public static IPromise Resolved()
        {
            var p = new Promise();
            p.Resolve();
            return p;
        }

        public static IPromise Rejected(Exception ex)
        {
            var p = new Promise();
            p.Reject(ex);
            return p;
        }

        // Resolves once every promise has resolved; rejects with the first rejection.
        public static IPromise All(IEnumerable<IPromise> promises)
        {
            var res = new Promise();
            var list = new List<IPromise>(promises);
            int left = list.Count;
            if (left == 0) res.Resolve();
            foreach (var p in list)
            {
                // Unlike RSG's All, this one reports no progress as the promises settle; it passes
                // on only the final resolution and the first rejection.
                p.Then(() => { if (--left == 0 && res.CurState == PromiseState.Pending) res.Resolve(); })
                 .Catch(e => { if (res.CurState == PromiseState.Pending) res.Reject(e); });
            }
            return res;
        }

        public void Resolve() => inner.Resolve(null);
        public void Reject(Exception ex) => inner.Reject(ex);
        void IListenable.Listen(Action onResolved, Action<Exception> onRejected) => inner.Subscribe(_ => onResolved(), onRejected);

        public IPromise Then(Action onResolved) => Inner.Then(onResolved);
        public IPromise Then(Func<IPromise> onResolved) => Inner.Then(onResolved);
        public IPromise<U> Then<U>(Func<IPromise<U>> onResolved) => Inner.Then(onResolved);
        public IPromise Catch(Action<Exception> onRejected) => Inner.Catch(onRejected);
        public IPromise Finally(Action onComplete) => Inner.Finally(onComplete);
    }
}
