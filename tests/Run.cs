/*
 * Gives each test a new Harmony state, engine loop, room and temporary game folder. Tests share
 * static engine state, so they run one at a time.
 */
using System;
using System.IO;
using HarmonyLib;
using IncreasedEnemyCount;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh game and plug-in for each test, started as the example starts them.</summary>
static class Run
{
    public static string Root;

    public static Plugin Start(string cfg = null)
    {
        // Removing the last test's patches keeps Host.Start from patching twice.
        new Harmony(Plugin.GUID).UnpatchAll(Plugin.GUID);
        EngineLoop.Reset();
        PhotonNetwork.LeaveRoom();
        Root = Path.Combine(Path.GetTempPath(), "iec-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        if (cfg != null) File.WriteAllText(Path.Combine(Root, "config", Plugin.GUID + ".cfg"), cfg);
        return Host.Start(Root);
    }

    /// <summary>
    /// Reads the file on every access, so the text reflects everything logged so far.
    /// </summary>
    public static string Log { get { return File.ReadAllText(Path.Combine(Root, "LogOutput.log")); } }
}
