using System;

namespace FG.Common
{
    /// <summary>
    /// Broadcast by a component from its Awake, so listeners learn of it as soon as it exists.
    /// </summary>
    public struct OnAwake<T>
    {
        public T obj;
    }

    public class LoginSuccessfulEvent
    {
    }

    public class PrivateLobbyLeftEvent
    {
    }

    public class TryShowModalMessageEvent
    {
        public string Title;
        public string Message;
        public UIModalMessage.ModalType ModalType;
    }

    public class UIModalMessage
    {
        public enum ModalType
        {
            Ok,
            ErrorMessage
        }
    }

    public static class ObservableExtensionsFG
    {
        /// <summary>
        /// Subscribes for the side effects only, reporting a failure to onError.
        /// </summary>
        public static IDisposable SubscribeWithOnError<T>(this IObservable<T> source, Action<Exception> onError)
        {
            return source.Subscribe(_ => { }, onError);
        }
    }
}
