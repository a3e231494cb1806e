/*
 * Carries anti-cheat messages between the client and an AntiCheatGameServer object. A
 * GameConnection passes client messages straight to the server's Receive. Every frame, through the
 * main thread dispatcher, it drains the server's queued replies and hands each one to
 * CGMDespatcher's static callback. Close stops that pump and raises the disconnection callback.
 */
using System;
using GameServer;
using UniRx;
using UnityEngine;

namespace FGClient
{
    /// <summary>
    /// Hands messages from the game server to whoever listens for them.
    /// </summary>
    public static class CGMDespatcher
    {
        /// <summary>
        /// These are public static delegates that listeners assign. An unset delegate is skipped by
        /// the null-conditional invoke.
        /// </summary>
        public static Action m_onDisconnection;
        public static Action<GameMessageEACServer> m_onGameServerEACMessage;
    }

    public abstract class GameMessage
    {
    }

    public class GameMessageEACClient : GameMessage
    {
        public byte[] buffer;
        public int bufferLength;

        /// <summary>
        /// Keeps a reference to data rather than copying it, so the array must not be reused before
        /// the message is sent.
        /// </summary>
        public void SetBuffer(byte[] data, int length)
        {
            buffer = data;
            bufferLength = length;
        }
    }

    public class GameMessageEACServer : GameMessage
    {
        public byte[] buffer;
        public int bufferLength;
    }

    public static class GameMessageFactory
    {
        public static T AllocateMessage<T>() where T : GameMessage, new()
        {
            return new T();
        }
    }

    /// <summary>
    /// The connection to one game server: sends the client's messages and, every frame, despatches the server's.
    /// </summary>
    public class GameConnection
    {
        private readonly AntiCheatGameServer _server;
        private IDisposable _pump;

        public bool IsConnected { get; private set; }

        public GameConnection(AntiCheatGameServer server)
        {
            _server = server;
            IsConnected = true;
            _pump = MainThreadDispatcher.UpdateAsObservable().Subscribe(_ => DespatchReplies());
        }

        public void SendReliable(GameMessage message)
        {
            // Only anti-cheat client messages reach the server; any other GameMessage is dropped.
            if (message is GameMessageEACClient eac)
            {
                _server.Receive(eac.buffer, eac.bufferLength);
            }
        }

        private void DespatchReplies()
        {
            // Drains every queued reply in one frame. The IsConnected check stops delivery as soon
            // as a handler calls Close.
            while (IsConnected && _server.TryTakeReply(out byte[] reply))
            {
                CGMDespatcher.m_onGameServerEACMessage?.Invoke(new GameMessageEACServer { buffer = reply, bufferLength = reply.Length });
            }
        }

        public void Close()
        {
            // The flag is cleared before the pump is disposed and before the callback runs, so any
            // reply loop in progress stops.
            IsConnected = false;
            _pump.Dispose();
            CGMDespatcher.m_onDisconnection?.Invoke();
        }
    }

    public class ClientNetworkManager
    {
        public GameConnection ConnectionToServer { get; private set; }

        public void ConnectToServer(AntiCheatGameServer server)
        {
            Debug.Log("[Network] Connected to game server");
            ConnectionToServer = new GameConnection(server);
        }

        public void DisconnectFromServer()
        {
            // The property is cleared before Close, so disconnection handlers already see no
            // connection.
            GameConnection connection = ConnectionToServer;
            ConnectionToServer = null;
            connection?.Close();
        }
    }
}
