// Stand-in for the anti-cheat client runtime: a module load reported over PollStatus, error state changes,
// and the network messages it exchanges with the game server.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using EasyAntiCheat.Client;
using EasyAntiCheat.Client.Hydra;

namespace EasyAntiCheat
{
    // Control of the stand-in for the host and the tests.
    public static class AntiCheatStandIn
    {
        public static bool Active = true;
        public static LoadResult LoadOutcome = LoadResult.Success;
        internal static readonly List<byte[]> Received = new List<byte[]>();
        internal static readonly Queue<string> Errors = new Queue<string>();

        public static IReadOnlyList<byte[]> ReceivedMessages => Received.AsReadOnly();

        // Reported as an Error state change on the next PollStatus.
        public static void RaiseError(string message) => Errors.Enqueue(message);

        public static void Reset()
        {
            Active = true;
            LoadOutcome = LoadResult.Success;
            Received.Clear();
            Errors.Clear();
            Runtime.Release();
            Runtime.ResetCounter = 0;
        }
    }
}

namespace EasyAntiCheat.Client
{
    public enum LoadResult
    {
        Success,
        Failed,
        Timeout
    }

    public enum StateChangeType
    {
        Error
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangeType Type { get; internal set; }
        public string Message { get; internal set; }
    }

    public class LoadCompletedEventArgs : EventArgs
    {
        public LoadResult Status { get; internal set; }
        public string Message { get; internal set; }
    }

    public class LoadProgressEventArgs : EventArgs
    {
        public float Progress { get; internal set; }
    }
}

namespace EasyAntiCheat.Client.Hydra
{
    public static class Runtime
    {
        private static EventHandler<StateChangedEventArgs> onStateChange;
        private static EventHandler<LoadCompletedEventArgs> onLoadCompleted;
        private static EventHandler<LoadProgressEventArgs> onLoadProgress;
        private static readonly Queue<byte[]> outgoing = new Queue<byte[]>();
        private static int loadStep;
        internal static uint ResetCounter;

        public static bool Initialized { get; private set; }

        public static bool IsActive() => AntiCheatStandIn.Active;

        public static void Initialize(EventHandler<StateChangedEventArgs> stateChange, EventHandler<LoadCompletedEventArgs> loadCompleted,
            EventHandler<LoadProgressEventArgs> loadProgress)
        {
            onStateChange = stateChange;
            onLoadCompleted = loadCompleted;
            onLoadProgress = loadProgress;
            loadStep = 0;
            Initialized = true;
        }

        // First poll: load progress; second: load completed with the outcome set on the stand-in. Then raised errors.
        public static void PollStatus()
        {
            if (!Initialized)
            {
                return;
            }
            if (loadStep == 0)
            {
                loadStep = 1;
                onLoadProgress?.Invoke(null, new LoadProgressEventArgs { Progress = 0.5f });
            }
            else if (loadStep == 1)
            {
                loadStep = 2;
                LoadResult status = AntiCheatStandIn.LoadOutcome;
                string message = status == LoadResult.Success ? "Module loaded" : "Module load failed: " + status;
                onLoadCompleted?.Invoke(null, new LoadCompletedEventArgs { Status = status, Message = message });
            }
            while (Initialized && AntiCheatStandIn.Errors.Count > 0)
            {
                string message = AntiCheatStandIn.Errors.Dequeue();
                onStateChange?.Invoke(null, new StateChangedEventArgs { Type = StateChangeType.Error, Message = message });
            }
        }

        public static void Release()
        {
            Initialized = false;
            onStateChange = null;
            onLoadCompleted = null;
            onLoadProgress = null;
            outgoing.Clear();
            loadStep = 0;
        }

        // Starts a new session with the server: one outgoing hello message carrying the reset count.
        public static void ConnectionReset()
        {
            if (!Initialized)
            {
                return;
            }
            byte[] hello = new byte[5];
            hello[0] = 1;
            BinaryPrimitives.WriteUInt32LittleEndian(new Span<byte>(hello, 1, 4), ++ResetCounter);
            outgoing.Enqueue(hello);
        }

        public static void PushNetworkMessage(byte[] buffer, int length)
        {
            if (buffer == null || length < 0 || length > buffer.Length)
            {
                throw new ArgumentException("length outside the buffer", nameof(length));
            }
            byte[] copy = new byte[length];
            Array.Copy(buffer, copy, length);
            AntiCheatStandIn.Received.Add(copy);
        }

        public static bool PopNetworkMessage(out byte[] buffer, out int length)
        {
            if (outgoing.Count == 0)
            {
                buffer = null;
                length = 0;
                return false;
            }
            buffer = outgoing.Dequeue();
            length = buffer.Length;
            return true;
        }
    }
}
