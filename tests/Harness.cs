/*
 * Each test runs on shared static state. Start resets the engine loop, the platform, anti-cheat,
 * input and server singletons. It then points Application.dataPath at a new temporary folder,
 * clears the log, and loads a scene for one frame. After that, Type feeds command lines and the
 * reflection helpers read, write or call private members. Log lines pile up in Logs until the next
 * Start, so tests can check messages with Logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Catapult.Server;
using EasyAntiCheat;
using Events;
using FGClient;
using Steamworks;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts a scene as the host does, on a fresh engine and fresh stand-ins, and types commands into it.
/// </summary>
public static class Harness
{
    public static readonly List<string> Logs = new List<string>();

    static Harness()
    {
        // This is subscribed once per process, so every Debug line from any test lands here until
        // Start or a test clears it.
        Debug.Logged += line => Logs.Add(line);
    }

    public static void Start(string scene, Action beforeLoad = null)
    {
        EngineLoop.Reset();
        SteamStandIn.Reset();
        AntiCheatStandIn.Reset();
        Rewired.ReInput.Reset();
        CatapultServer.Reset();
        ClearInstance(typeof(FGClient.CatapultServices.CatapultServices));
        ClearInstance(typeof(PartyStateManager));
        Broadcaster.Instance = new EventSystem();
        CGMDespatcher.m_onDisconnection = null;
        CGMDespatcher.m_onGameServerEACMessage = null;
        // A new GUID folder on each Start keeps files written under the data path, such as CSV
        // exports, from carrying over between tests.
        Application.dataPath = Path.Combine(Path.GetTempPath(), "harness-" + Guid.NewGuid().ToString("N"));
        Logs.Clear();
        // This runs after the resets but before the scenes are registered and loaded, so a test
        // can configure the platform before the scene's first frame reads it.
        beforeLoad?.Invoke();
        Scenes.RegisterAll();
        EngineLoop.LoadScene(scene);
        EngineLoop.RunFrame();
    }

    public static string Type(params string[] lines)
    {
        StringWriter output = new StringWriter();
        // All lines write to one writer, so the returned text holds every command's output in
        // order.
        foreach (string line in lines)
        {
            Commands.Run(line, output);
        }
        return output.ToString();
    }

    public static T Find<T>() where T : UnityEngine.Object
    {
        return UnityEngine.Object.FindObjectOfType<T>();
    }

    public static T Get<T>(object target, string field)
    {
        return (T)FieldOf(target, field).GetValue(target);
    }

    public static void Set(object target, string field, object value)
    {
        FieldOf(target, field).SetValue(target, value);
    }

    public static object Call(object target, string method, params object[] args)
    {
        return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
    }

    public static bool Logged(string text)
    {
        return Logs.Exists(line => line.Contains(text));
    }

    private static FieldInfo FieldOf(object target, string field)
    {
        // The loop walks from the runtime type up the base chain, because GetField with NonPublic
        // does not return private fields declared on a base class.
        for (Type type = target.GetType(); ; type = type.BaseType)
        {
            FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info != null)
            {
                return info;
            }
        }
    }

    private static void ClearInstance(Type type)
    {
        // Nulls the private static _instance so a test does not reuse the singleton from an
        // earlier test.
        type.GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
    }
}
