using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts from a clean stand-in world.</summary>
public abstract class WorldTest
{
    protected WorldTest()
    {
        FrameLoop.Reset();
        // The spawn event is static and outlives a test's race points: each test starts without listeners.
        typeof(MultiplayerSpawnController).GetField("onPlayerInstantiated", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    /// <summary>Adds T to a new object, lets setup fill its fields, then wakes it, as a scene does.</summary>
    protected static T Add<T>(string name, Action<T> setup = null) where T : Component
    {
        return RaceScene.Add(name, setup);
    }

    protected static GameObject Obj(string name = "obj", Transform parent = null, Vector3 position = default)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        go.transform.position = position;
        return go;
    }

    protected static Text Text(string name = "text") { return Obj(name).AddComponent<Text>(); }
    protected static Image Image(string name = "image") { return Obj(name).AddComponent<Image>(); }

    /// <summary>What the code printed (Debug.Log and the analytics stand-in) while act ran.</summary>
    protected static string Printed(Action act)
    {
        var old = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { act(); } finally { Console.SetOut(old); }
        return output.ToString();
    }
}
