/*
 * On the server, gathers every config entry whose section ends in "(server)" into a package,
 * sorted by key, and sends it to a peer once that peer's info is handled, and to every peer
 * whenever such an entry changes. On a client, a handler is registered on each new connection. The
 * first package it receives saves the client's own values and turns off save-on-set before
 * applying each key it recognises. When ZNet is destroyed, those saved values are put back and
 * saving is restored. The _applying flag marks writes made here, so SettingChanged does not treat
 * them as the host's edits.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace Lanvevex;

/// <summary>
/// If the server has the mod, its balance settings decide the rules for everyone.
/// Sent when a client connects and when the server's host changes them, and the
/// registered values put back when that client leaves.
/// </summary>
internal static class BalanceSync
{
    private const string RPC = "Lanvevex_Balance";

    private static ConfigFile _config;
    private static Dictionary<ConfigEntryBase, string> _own;
    private static bool _savedBefore;
    private static bool _applying;

    /// <summary>Balance settings: everything the server declared, none of what it didn't.</summary>
    private static IEnumerable<ConfigEntryBase> Entries() =>
        _config.Keys.Where(k => Server(k.Section)).Select(k => _config[k]).OrderBy(e => e.Definition.Key);

    /// <summary>
    /// Only a section named like "Combat (server)" counts; "Combat" alone does not.
    /// </summary>
    private static bool Server(string section) => section.EndsWith("(server)");

    public static void Apply(Harmony h, ConfigFile config)
    {
        _config = config;
        _config.SettingChanged += (_, args) =>
        {
            if (Server(args.ChangedSetting.Definition.Section))
                Changed();
        };

        h.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"),
            postfix: new HarmonyMethod(typeof(BalanceSync), nameof(Connected)));
        h.Patch(AccessTools.Method(typeof(ZNet), "RPC_PeerInfo"),
            postfix: new HarmonyMethod(typeof(BalanceSync), nameof(PeerInfo)));
        h.Patch(AccessTools.Method(typeof(ZNet), "OnDestroy"),
            postfix: new HarmonyMethod(typeof(BalanceSync), nameof(Left)));
    }

    /// <summary>
    /// Layout is the count, then a key and serialized value for each entry in key order, e.g. 2,
    /// "A", "1", "B", "x"; Received reads it back in the same order.
    /// </summary>
    private static ZPackage Values()
    {
        var pkg = new ZPackage();
        var entries = Entries().ToList();
        pkg.Write(entries.Count);
        foreach (var e in entries)
        {
            pkg.Write(e.Definition.Key);
            pkg.Write(e.GetSerializedValue());
        }
        return pkg;
    }

    /// <summary>The server's balance moved: tell whoever is in, now.</summary>
    private static void Changed()
    {
        // A fresh package is built for each peer.
        if (_applying || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        foreach (var peer in ZNet.instance.GetPeers())
            peer.m_rpc.Invoke(RPC, Values());
    }

    private static void Connected(ZNet __instance, ZNetPeer peer)
    {
        // Only clients register the handler, on each new connection's RPC.
        if (!__instance.IsServer())
            peer.m_rpc.Register<ZPackage>(RPC, Received);
    }

    private static void PeerInfo(ZNet __instance, ZRpc rpc)
    {
        // Runs after the server has handled a peer's info, so each joining client gets one full
        // set.
        if (__instance.IsServer() && rpc.IsConnected())
            rpc.Invoke(RPC, Values());
    }

    private static void Received(ZRpc rpc, ZPackage pkg)
    {
        var entries = Entries().ToDictionary(e => e.Definition.Key);

        if (_own == null)
        {
            // Remembered once, so it all goes back on leaving.
            _own = entries.Values.ToDictionary(e => e, e => e.GetSerializedValue());
            // With save-on-set off, the server's values stay out of the client's file until Left
            // restores the client's own.
            _savedBefore = _config.SaveOnConfigSet;
            _config.SaveOnConfigSet = false;
        }

        _applying = true;
        try
        {
            var n = pkg.ReadInt();
            for (var i = 0; i < n; i++)
            {
                var key = pkg.ReadString();
                var value = pkg.ReadString();
                // Keys the client doesn't have are still read, which keeps the package aligned,
                // and are then dropped.
                if (entries.TryGetValue(key, out var e))
                    e.SetSerializedValue(value);
            }
        }
        finally { _applying = false; }
        Plugin.Report("balance: using the server's settings");
    }

    private static void Left()
    {
        // Nothing was received, so there is nothing to undo.
        if (_own == null) return;
        _applying = true;
        try
        {
            foreach (var pair in _own)
                pair.Key.SetSerializedValue(pair.Value);
        }
        finally { _applying = false; }

        _own = null;
        _config.SaveOnConfigSet = _savedBefore;
        // The restored values are written to the file once.
        if (_savedBefore) _config.Save();
    }
}
