/*
 * Keeps one process-wide list of connector entries, each pairing a Connector with its adapter
 * bindings, and mirrors it to a JSON file. Fetch loads the list once, when the class is first
 * used. Entries are looked up by Cn.ipAddress, and most changing calls end with Store, which
 * rewrites the whole file. Online flags change in memory only, and Fetch resets them on load.
 * Callers get the live list back, so changes they make to it reach the file only at the next
 * Store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NetzProxy;
using BRIRENEX.APP.Models;

/// <summary>
/// One connector entry as it is saved: the connector data and its ordered bindings, whose positions
/// ChangeAdapter and RemoveLastAdapter address.
/// </summary>
public class ProxyCn
{
    public Connector Cn
    {
        get;
        set;
    }
    public List<ProxyKn> Proxy
    {
        get;
        set;
    }
}

public class ProxyCnList
{
    /// <summary>
    /// Swaps in a new empty list instead of clearing, so a list obtained earlier from Get keeps its
    /// entries; the empty state is written at once.
    /// </summary>
    public static void Reset()
    {
            _konnektorListe = new List<ProxyCn>();
            Store();
    }
    public static List<ProxyCn> Get()
    {
        return _konnektorListe;
    }
    /// <summary>
    /// The previous list is emptied before being replaced, so lists returned earlier by Get become
    /// empty; the live list itself, sorted in place and handed back, is kept. Nothing is stored.
    /// </summary>
    public static void SortCardTerminalList(List<ProxyCn> ProxyCnList)
    {
        if (!ReferenceEquals(_konnektorListe, ProxyCnList))
            _konnektorListe.Clear();
        _konnektorListe = ProxyCnList;
    }
    public static List<string> GetSelectedConnectors()
    {
        // One address per entry, in list order.
        return _konnektorListe.Select(k => k.Cn.ipAddress).ToList();
    }

    public static List<ProxyCn> ChangeActiveStatus(string ipAddress, string adapter)
    {
        // Toggles activated on every binding with this adapter name under every entry with this
        // address, so false becomes true and true becomes false; with no match nothing changes,
        // but the file is still written.
        _konnektorListe.Where(k => k.Cn.ipAddress == ipAddress).Select(p => p.Proxy).ToList().SelectMany(p => p.Where(a => a.adapter == adapter)).ToList().ForEach(b => b.activated = !b.activated);
        Store();
        return _konnektorListe;
    }
    public static List<ProxyCn> ChangeAdapter(string ipAddress, int index, ProxyKn adapter)
    {
        // First throws InvalidOperationException for an unknown address, before anything changes.
        var content = _konnektorListe.Where(k => k.Cn.ipAddress == ipAddress).First();
        // An index inside the list replaces that binding, and any larger index appends: with 2
        // bindings, index 5 adds the new one at position 2.
        if (content.Proxy.Count > index)
        {
            // The assignment runs inside the lazy Select; FirstOrDefault forces it, and only for
            // the first matching entry.
            _konnektorListe.Where(k => k.Cn.ipAddress == ipAddress).Select(k => k.Proxy[index] = adapter).FirstOrDefault();
        }
        else
        {
            _konnektorListe.Where(k => k.Cn.ipAddress == ipAddress).Select(k=>k.Proxy).First().Add(adapter);
        }
        Store();
        return _konnektorListe;
    }
    public static List<ProxyCn> RemoveLastAdapter(string ipAddress)
    {
        var content = _konnektorListe.Where(k => k.Cn.ipAddress == ipAddress).First();
        if (content.Proxy.Count > 0)
        {
            // Taking from the end leaves the positions of the remaining bindings as they were.
            content.Proxy.RemoveAt(content.Proxy.Count-1);
        }
        Store();
        return _konnektorListe;
    }
    public static List<ProxyCn> ChangeCon(Connector Cn)
    {
        // Replaces the whole Connector object of the first entry with this address; its bindings
        // are kept.
        _konnektorListe.Where(k => k.Cn.ipAddress == Cn.ipAddress).Select(k => k.Cn = Cn).FirstOrDefault();
        Store();
        return _konnektorListe;
    }
    public static ProxyCn GetNewest()
    {
        // Last entry in list order, which is the most recently added one because AddorUpdate
        // appends; null on an empty list.
        return _konnektorListe.LastOrDefault();
    }
    public static ProxyCn Get(string ipAddress)
    {
        return _konnektorListe.Where(k => k.Cn.ipAddress == ipAddress).FirstOrDefault();
    }
    public static bool IsIn(string ipAddress)
    {
        return _konnektorListe.Where(c => c.Cn.ipAddress == ipAddress).Any();
    }
    public static bool AddorUpdate(Connector Cn)
    {
        bool result = false;
        // True is returned only when a new entry is created; it starts with one default binding,
        // so index 0 exists.
        if (!_konnektorListe.Select(l => l.Cn.ipAddress).Contains(Cn.ipAddress))
        {
            var content = new ProxyCn()
            {
                Cn = Cn,
                Proxy = new List<ProxyKn>() { new ProxyKn() }
            };
            _konnektorListe.Add(content);
            result = true;
        }
        else
        {
            // A known address gets the new Connector while its bindings stay; result stays false.
            _konnektorListe.Where(k => k.Cn.ipAddress == Cn.ipAddress).Select(k => k.Cn = Cn).FirstOrDefault();
        }
        Store();
        return result;
    }
    public static bool IsOnline(string ipAddress)
    {
       // An unknown address and an unset online flag both read as false.
       return _konnektorListe.Where(k => k.Cn.ipAddress == ipAddress).Select(k => k.Cn.online).FirstOrDefault() ?? false;
    }
    public static void ConnectKon(string ipAddress)
    {
        // Not stored: online state lives in memory, and Fetch clears it on load.
        _konnektorListe.Where(k => k.Cn.ipAddress == ipAddress).Select(k => k.Cn.online=true).FirstOrDefault();
    }
    public static void DisconnectKon(string ipAddress)
    {
        _konnektorListe.Where(k => k.Cn.ipAddress == ipAddress).Select(k => k.Cn.online = false).FirstOrDefault();
    }
    public static void ConnectBrirenex(string konIpAddress,string brirenexIpAddress, string adapterIp, bool? tunnel = null)
    {
        // Both lookups use First, so an unknown connector address, or an adapter address with no
        // binding, throws before anything changes.
        var content = _konnektorListe.Where(k => k.Cn.ipAddress == konIpAddress).Select(p => p.Proxy.Where(a => a.adapterIpAddress == adapterIp).First()).First();
        
        // A null tunnel leaves the stored flag as it is, while the target address is always
        // overwritten.
        if (tunnel != null)
        {
            content.tunnel = (bool)tunnel;
        }
        content.brirenexIpAddress = brirenexIpAddress;
        Store();
    }
    public static void ActivateKon(string ipAddress, string adapter)
    {
        // FirstOrDefault gives null only for an unknown connector; a known connector with no
        // binding for this adapter makes the inner First throw.
        var content = _konnektorListe.Where(k => k.Cn.ipAddress == ipAddress).Select(p => p.Proxy.Where(a => a.adapter == adapter).First()).FirstOrDefault();
        if (content != null)
        {
            content.activated = true;
        }
        Store();
    }
    public static void DeactivateKon(string ipAddress, string adapter)
    {
        var content = _konnektorListe.Where(k => k.Cn.ipAddress == ipAddress).Select(p => p.Proxy.Where(a => a.adapter == adapter).First()).FirstOrDefault();
        if (content!=null)
        {
            content.activated = false;
        }
        Store();
    }
    public static void ConnectAllKon()
    {
        // Like ConnectKon for every entry, and likewise not stored.
        foreach (var t in _konnektorListe)
        {
            t.Cn.online = true;
        }
    }
    public static void DisconnectAllKon()
    {
        foreach (var t in _konnektorListe)
        {
            t.Cn.online = false;
        }
    }
    public static void Remove(ProxyCn Cn)
    {
        // ProxyCn does not override Equals, so only the same object taken from this list is
        // removed, not a copy with equal values.
        _konnektorListe.Remove(Cn);
        Store();
    }
    public static void Remove()
    {
        // Unlike Reset, this empties the same list object, so lists obtained earlier from Get
        // become empty too.
        _konnektorListe.Clear();
        Store();
    }
    public static void Store()
    {
        // Any failure is swallowed, so callers cannot tell whether the file was written; the
        // in-memory change stays either way.
        try 
        {
            var storageDirectory = environment.getStdDirectory();
            var configFile = Path.Combine(storageDirectory, _configFile);
            var serconf = System.Text.Json.JsonSerializer.Serialize(_konnektorListe);
            // File.Create replaces any earlier file, so the file always holds the full current
            // list.
            using (FileStream fs = File.Create(configFile))
            {
                Byte[] info = new System.Text.UTF8Encoding().GetBytes(serconf);
                fs.Write(info, 0, info.Length);
                fs.Close();
            }
        }
        catch (Exception) { }
    }

    public static List<ProxyCn> Fetch()
    {
        // A missing file or any read or parse failure gives back this empty list.
        var _list = new List<ProxyCn>();
        try
        {
            var storageDirectory = environment.getStdDirectory();
            var configFile = Path.Combine(storageDirectory, _configFile);
            if (File.Exists(configFile))
            {
                var text = File.ReadAllText(configFile);
                _list = System.Text.Json.JsonSerializer.Deserialize<List<ProxyCn>>(text);
                // Online and tunnel flags are never trusted from disk, so every entry starts
                // offline and untunnelled after a restart. An entry stored without bindings gets an
                // empty binding list.
                foreach (var item in _list)
                {
                    item.Cn.online = false;
                    foreach (var proxy in item.Proxy ??= new List<ProxyKn>())
                    {
                        proxy.tunnel = false;
                    }
                }
            }
        }
        catch (Exception) { }
        return _list;
        
    }
    /// <summary>
    /// Must stay above _konnektorListe: static fields initialize in textual order, and with this
    /// name still null, Path.Combine would throw inside Fetch and the load would quietly return an
    /// empty list.
    /// </summary>
    private static string _configFile = "BRIRENEX.NetzConProxy.list";
    private static List<ProxyCn> _konnektorListe = Fetch();
}
