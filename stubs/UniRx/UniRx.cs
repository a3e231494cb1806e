// Stand-in for the UniRx reactive-extensions plugin: its members the game calls, as thin wrappers over System.Reactive,
// with the main-thread dispatcher and coroutines driven by the engine loop stand-in.
using System;
using System.Collections;
using UnityEngine;
using Rx = System.Reactive.Linq.Observable;
using RxDisposable = System.Reactive.Disposables.Disposable;

namespace UniRx
{
    public struct Unit
    {
        public static readonly Unit Default = new Unit();

        public override string ToString() => "()";
    }

    public static class Disposable
    {
        public static readonly IDisposable Empty = RxDisposable.Empty;
    }

    public static class Observable
    {
        public static IObservable<T> Return<T>(T value) => Rx.Return(value);

        public static IObservable<Unit> ReturnUnit() => Rx.Return(Unit.Default);

        public static IObservable<T> Throw<T>(Exception error) => Rx.Throw<T>(error);

        public static IObservable<T> Create<T>(Func<IObserver<T>, IDisposable> subscribe) => Rx.Create(subscribe);

        // Subscription always runs synchronously on the subscribing thread here, so the flag changes nothing.
        public static IObservable<T> Create<T>(Func<IObserver<T>, IDisposable> subscribe, bool isRequiredSubscribeOnCurrentThread)
        {
            return Rx.Create(subscribe);
        }

        public static IObservable<T> FromCoroutine<T>(Func<IObserver<T>, IEnumerator> coroutine)
        {
            return Rx.Create<T>(observer =>
            {
                EngineLoop.StartCoroutine(coroutine(observer));
                return RxDisposable.Empty;
            });
        }

        // After the source completes, continues from its last value; an empty source completes empty.
        public static IObservable<TR> ContinueWith<T, TR>(this IObservable<T> source, Func<T, IObservable<TR>> selector)
        {
            IObservable<Tuple<T>> last = Rx.LastOrDefaultAsync(Rx.Select(source, value => Tuple.Create(value)));
            return Rx.SelectMany(Rx.Where(last, box => box != null), box => selector(box.Item1));
        }

        public static IObservable<TR> ContinueWith<T, TR>(this IObservable<T> source, IObservable<TR> other)
        {
            return source.ContinueWith(_ => other);
        }

        public static IObservable<T> Do<T>(this IObservable<T> source, Action<T> onNext) => Rx.Do(source, onNext);

        public static IObservable<Unit> AsUnitObservable<T>(this IObservable<T> source) => Rx.Select(source, _ => Unit.Default);
    }

    public static class MainThreadDispatcher
    {
        // Engine events are joined at subscribe time and left on dispose (EngineLoop.Reset drops all subscribers).
        public static IObservable<Unit> UpdateAsObservable()
        {
            return Rx.Create<Unit>(observer =>
            {
                Action handler = () => observer.OnNext(Unit.Default);
                EngineLoop.Updated += handler;
                return RxDisposable.Create(() => EngineLoop.Updated -= handler);
            });
        }

        public static IObservable<bool> OnApplicationFocusAsObservable()
        {
            return Rx.Create<bool>(observer =>
            {
                Action<bool> handler = observer.OnNext;
                EngineLoop.FocusChanged += handler;
                return RxDisposable.Create(() => EngineLoop.FocusChanged -= handler);
            });
        }
    }
}
