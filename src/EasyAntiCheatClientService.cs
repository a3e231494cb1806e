/*
 * Bridges the Easy Anti-Cheat client runtime and the game's server connection. Initialize starts
 * the runtime with state-change and module-load callbacks, hooks the dispatcher's disconnection
 * and server-message events, and subscribes a per-frame Update. Each frame, queued outgoing
 * runtime messages are sent reliably to the game server. Incoming server messages are pushed into
 * the runtime as they arrive. AllowOnlinePlay starts false and becomes true only when the module
 * load reports success, while client errors set it back to false and ErrorMessage holds the
 * reason. Shutdown disposes the Update subscription, releases the runtime and removes the
 * dispatcher handlers.
 */
using System;
using EasyAntiCheat;
using MIVAREX.Utility;
using EasyAntiCheat.Client;
using EasyAntiCheat.Client.Hydra;
using FG.Common;
using FG.Common.PlatformServices;
using FGClient;
using UnityEngine;
using UniRx;

public class EasyAntiCheatClientService : IAntiCheatClientService, IService
{
    private bool _connectedToGameServer;
    private IDisposable _updateDisposable;

    // Extra logging
    private bool _isVerbose;
    
    /// <summary>
    /// Raised only when AllowOnlinePlay actually changes value, and passes the new value.
    /// </summary>
    public event Action<bool> OnAllowOnlinePlayChanged;

    public bool LoadingModule { get; private set; }
    public bool AllowOnlinePlay { get; private set; }
    public AntiCheatError ErrorMessage { get; private set; } = AntiCheatError.None;

    public EasyAntiCheatClientService()
    {
        LoadingModule = false;
        
        // AllowOnlinePlay already defaults to false, so this only sets ErrorMessage to a localised
        // key and raises no event.
        SetAllowOnlinePlay(false, "anticheat_not_initialized", true);
    }
    
    public void Initialize()
    {
        _isVerbose = Debug.isDebugBuild;
        Debug.Log($"[EAC Client] Initialize => IsVerbose: {_isVerbose}");

        if (Runtime.IsActive())
        {
            Debug.Log("[EAC Client] Initializing...");
            LoadingModule = true;
            // Marks the initializing state, which stays false until OnModuleLoadCompleted reports
            // success.
            SetAllowOnlinePlay(false, "anticheat_initializing", true);

            Runtime.Initialize(OnClientStateChange, OnModuleLoadCompleted, OnModuleLoadProgress);
        }
        else
        {
            Debug.LogError("[EAC Client] Runtime is not initialized...");
        }

        // Register Callbacks
        CGMDespatcher.m_onDisconnection += DisconnectFromGameServer;
        CGMDespatcher.m_onGameServerEACMessage += OnGameServerEACMessage;

        _updateDisposable = MainThreadDispatcher.UpdateAsObservable().Subscribe(_ => Update());
    }

    public void Shutdown()
    {
        Debug.Log("[EAC Client] Shutdown");

        _updateDisposable?.Dispose();

        Runtime.Release();

        CGMDespatcher.m_onDisconnection -= DisconnectFromGameServer;
        CGMDespatcher.m_onGameServerEACMessage -= OnGameServerEACMessage;
    }

    private void Update()
    {
        if (!Runtime.Initialized)
        {
            return;
        }
        
        // Handle outgoing messages
        while (Runtime.PopNetworkMessage(out byte[] buffer, out int bufferLength))
        {
            SendMessageToServer(buffer, bufferLength);
        }
        
        // Kick off an execution of the message pump
        Runtime.PollStatus();
    }

    private static void OnModuleLoadProgress(object sender, LoadProgressEventArgs args)
    {
    }

    private void OnModuleLoadCompleted(object sender, LoadCompletedEventArgs args)
    {
        LoadingModule = false;
        // On failure the runtime's message becomes the unlocalised error text; on success the
        // message is not stored.
        SetAllowOnlinePlay(args.Status == LoadResult.Success, args.Message);
        Debug.Log($"[EAC Client] Load completed: {args.Status == LoadResult.Success} - {args.Message}");
    }

    private void OnClientStateChange(object sender, StateChangedEventArgs args)
    {
        Debug.Log($"[EAC Client] Client state change: {args.Message}");

        // Only Error changes online-play state; any other state change is just logged.
        switch (args.Type)
        {
            case StateChangeType.Error:
                SetAllowOnlinePlay(false, args.Message);
                break;
        }
    }

    public void ConnectToGameServer()
    {
        Debug.Log("[EAC Client] ConnectToGameServer");

        _connectedToGameServer = true;
        // Connecting and disconnecting both call ConnectionReset, so the runtime's connection
        // state is reset at each change of the game server link.
        Runtime.ConnectionReset();
    }

    public void DisconnectFromGameServer()
    {
        Debug.Log("[EAC Client] DisconnectFromGameServer");

        _connectedToGameServer = false;
        Runtime.ConnectionReset();
    }

    private void OnGameServerEACMessage(GameMessageEACServer message)
    {
        Runtime.PushNetworkMessage(message.buffer, message.bufferLength);
        VerboseLog($"[EAC Client] Received message from server: {message.bufferLength} bytes");
    }

    private void SendMessageToServer(byte[] buffer, int bufferLength)
    {
        // Ensure we have a connection to the server
        if (GlobalGameStateClient.Instance == null || GlobalGameStateClient.Instance.NetworkManager?.ConnectionToServer == null)
        {
            VerboseLogError("[EAC Client] Connection to server doesn't exist!");
            return;
        }
        
        GameConnection connection = GlobalGameStateClient.Instance.NetworkManager.ConnectionToServer;
        if (connection.IsConnected)
        {
            GameMessageEACClient message = GameMessageFactory.AllocateMessage<GameMessageEACClient>();
            message.SetBuffer(buffer, bufferLength);
            connection.SendReliable(message);
            VerboseLog($"[EAC Client] Forward message to server: {bufferLength} bytes");
        }
        else
        {
            VerboseLogError("[EAC Client] Not connected to server");
        }
    }

    private void SetAllowOnlinePlay(bool status, string errorMessage = "", bool localise = false)
    {
        if (status)
        {
            ErrorMessage = AntiCheatError.None;
            Debug.Log($"[EAC Client] Allow online play: {status}");
        }
        else
        {
            ErrorMessage = new AntiCheatError(errorMessage, localise);
            Debug.Log($"[EAC Client] Allow online play: {status} => {errorMessage}");
        }

        // ErrorMessage is updated on every call, but the event fires only on a transition. For
        // example, false then false silently replaces the reason, and false then true fires once
        // with true.
        if (status != AllowOnlinePlay)
        {
            AllowOnlinePlay = status;
            OnAllowOnlinePlayChanged?.Invoke(status);
        }
    }
    
    /// <summary>
    /// Verbose output is on only in debug builds, as set in Initialize.
    /// </summary>
    private void VerboseLog(object message)
    {
        if (!_isVerbose)
        {
            return;
        }
        
        Debug.Log(message);
    }
    
    private void VerboseLogError(object message)
    {
        if (!_isVerbose)
        {
            return;
        }
        
        Debug.LogError(message);
    }
}
