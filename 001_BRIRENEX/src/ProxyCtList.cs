/*
 * Keeps the process-wide list of card-terminal entries and their adapter mappings, saved as JSON
 * in the same folder as the connector list. Entries are matched by Ct.sicctTerminalname, except in
 * ConnectKon, which looks them up by Ct.ipAddress, and several calls act on all entries of one
 * Ct.subnet. Fetch loads the list once during static initialization. Changes to entries and
 * mappings are followed by Store, while online and tunnel flags change in memory only. Methods
 * that return the list hand out the live object.
 */
using System.Text.Json;
using NetzProxy;
using BRIRENEX.APP.Models;

public class ProxyCtList
{
    /// <summary>
    /// Must stay above _kartenterminalListe, because static fields initialize in textual order and
    /// Fetch needs this name already set.
    /// </summary>
    private static string _configFile = "BRIRENEX.NetzKtProxy.list";

    private static List<ProxyCt> _kartenterminalListe = Fetch();

    public static void Reset()
    {
        // A new object rather than Clear, so lists obtained earlier from Get keep their entries.
        _kartenterminalListe = new List<ProxyCt>();
        Store();
    }

    public static List<ProxyCt> Get()
    {
        return _kartenterminalListe;
    }

    /// <summary>
    /// Replaces the list without writing it. The new order is saved by the next call that stores.
    /// The live list from Get, sorted in place and handed back, is kept as it is.
    /// </summary>
    public static void SortCardTerminalList(List<ProxyCt> proxyCtList)
    {
        if (!ReferenceEquals(_kartenterminalListe, proxyCtList))
            _kartenterminalListe.Clear();
        _kartenterminalListe = proxyCtList;
    }

    public static List<(string ipAddress, string sicctTerminalname)> GetSelectedCardTeminals() => _kartenterminalListe.Select(k => (k.Ct.ipAddress, k.Ct.sicctTerminalname)).ToList();

    /// <summary>
    /// Only entries whose online flag is exactly true; Netz carries the subnet string.
    /// </summary>
    public static List<(string sicctTerminalname, string Netz)> GetSelectedOnlineCardTeminals() => _kartenterminalListe.Where(c => c.Ct.online == true).Select(k => (k.Ct.sicctTerminalname, k.Ct.subnet)).ToList();





    public static List<ProxyCt> ChangeActiveStatus(string deviceName, string adapter)
    {
        // Flips activated on every mapping with this adapter name under every terminal with this
        // name.
        foreach (var b in _kartenterminalListe.Where(k => k.Ct.sicctTerminalname == deviceName)
                                              .SelectMany(p => p.Proxy)
                                              .Where(a => a.adapter == adapter))
            b.activated = !b.activated;
        Store();
        return _kartenterminalListe;
    }

    public static List<ProxyCt> ChangeAdapter(string deviceName, int index, ProxyKt adapter)
    {
        // First throws for an unknown terminal name, before anything changes.
        var prt = _kartenterminalListe.Where(k => k.Ct.sicctTerminalname == deviceName).First();

        // An index below the count replaces that mapping; otherwise it is appended, so with 3
        // mappings, index 7 puts it at position 3.
        if(prt.Proxy.Count > index)
            _kartenterminalListe.Where(k => k.Ct.sicctTerminalname == deviceName)
                            .Select(k => k.Proxy[index] = adapter).FirstOrDefault();
        else _kartenterminalListe.Where(k => k.Ct.sicctTerminalname == deviceName)
                                .Select(k=>k.Proxy).First().Add(adapter);

        Store();
        return _kartenterminalListe;
    }

    /// <summary>
    /// Sets adapterIpAddress on each mapping with this adapter name across all terminals; no
    /// mapping is added or removed.
    /// </summary>
    public static List<ProxyCt> ChangeAdapter(string adapter, string adapterip)
    {
        foreach (var c in _kartenterminalListe)
            foreach (var p in c.Proxy.Where(p => p.adapter == adapter))
                p.adapterIpAddress = adapterip;

        Store();
        return _kartenterminalListe;
    }

    public static List<ProxyCt> RemoveLastAdapter(string deviceName)
    {
        var prt = _kartenterminalListe.Where(k => k.Ct.sicctTerminalname == deviceName).First();
        // An empty mapping list is left as it is, but the file is still written.
        if (prt.Proxy.Count > 0)
            prt.Proxy.RemoveAt(prt.Proxy.Count - 1);

        Store();
        return _kartenterminalListe;
    }

    public static List<ProxyCt> ChangeCt(CardterminalBCResponse Ct)
    {
        // Only the first entry with this terminal name gets the new Ct; its mappings are kept.
        _kartenterminalListe.Where(k => k.Ct.sicctTerminalname == Ct.sicctTerminalname)
                                .Select(k => k.Ct = Ct).FirstOrDefault();

        Store();
        return _kartenterminalListe;
    }

    /// <summary>
    /// Last entry in list order; null on an empty list.
    /// </summary>
    public static ProxyCt GetNewest() => _kartenterminalListe.LastOrDefault();

    public static ProxyCt Get(string sicctName) => _kartenterminalListe.Where(k => k.Ct.sicctTerminalname == sicctName).FirstOrDefault();

    public static bool IsIn(string sicctName) => _kartenterminalListe.Where(c => c.Ct.sicctTerminalname == sicctName).Any();

    public static bool AddorUpdate(CardterminalBCResponse Ct)
    {
        var isOnline = false;
        // A new name adds an entry with one default mapping and returns true.
        if (!_kartenterminalListe.Select(l => l.Ct.sicctTerminalname).Contains(Ct.sicctTerminalname))
        {

            var k = new ProxyCt { Ct = Ct, Proxy = new List<ProxyKt> { new ProxyKt() } };
            _kartenterminalListe.Add(k);
            isOnline = true;
        }
        else
        {
            var p = _kartenterminalListe.Where(k => k.Ct.sicctTerminalname == Ct.sicctTerminalname).First();
            // For a known name, the result reads the old entry's flag before replacement: false
            // gives true, while true or null gives false. The replacing Ct brings its own online
            // value.
            isOnline = p.Ct.online == false;
            _kartenterminalListe.Where(k => k.Ct.sicctTerminalname == Ct.sicctTerminalname)
                                    .Select(k => k.Ct = Ct).FirstOrDefault();


        }
        Store();
        return isOnline;
    }

    public static bool IsOnline(string deviceName) => _kartenterminalListe.Where(k => k.Ct.sicctTerminalname == deviceName).Select(k => k.Ct.online).FirstOrDefault() ?? false;

    public static void ConnectCt(string deviceName)
    {
        _kartenterminalListe.Where(k => k.Ct.sicctTerminalname == deviceName).Select(k => k.Ct.online = true).FirstOrDefault();
    }
    public static void DisconnectCt(string deviceName)
    {
        _kartenterminalListe.Where(k => k.Ct.sicctTerminalname == deviceName).Select(k => k.Ct.online = false).FirstOrDefault();

    }

    public static void ConnectKon(string ktIpAddress, string konIpAddress, string adapterIp, bool? tunnel = null, bool? tunnel443 = null)
    {
        // Looks the terminal up by Ct.ipAddress, not by name, then the mapping by
        // adapterIpAddress; either one missing throws from First.
        var k = _kartenterminalListe.Where(k => k.Ct.ipAddress == ktIpAddress).Select(p=>p.Proxy.Where(a=>a.adapterIpAddress==adapterIp).First()).First();
        // A null flag leaves the stored value untouched, while konIpAddress is always set.
        if(tunnel != null)
            k.tunnel = tunnel.Value;

        if (tunnel443 != null)
            k.tunnel443 = tunnel443.Value;

        k.konIpAddress = konIpAddress;

        Store();
    }

    public static void ActivateKon(string deviceName, string adapter)
    {
        // Null only for an unknown terminal name; a known terminal without a mapping for this
        // adapter makes the inner First throw.
        var k = _kartenterminalListe.Where(k => k.Ct.sicctTerminalname == deviceName).Select(p => p.Proxy.Where(a => a.adapter == adapter).First()).FirstOrDefault();
        if (k != null)
            k.activated = true;

        Store();
    }

    public static void DeactivateKon(string deviceName, string adapter)
    {
        var k = _kartenterminalListe.Where(k => k.Ct.sicctTerminalname == deviceName).Select(p => p.Proxy.Where(a => a.adapter == adapter).First()).FirstOrDefault();
        if (k != null)
            k.activated = false;

        Store();
    }

    public static List<ProxyCt> DisconnectAllCt(string? cidr = null)
    {
        // The cidr is compared to Ct.subnet as an exact string, and null takes every entry.
        // Nothing is stored.
        if (cidr != null)
        {
            foreach (var k in _kartenterminalListe.Where(c => c.Ct.subnet == cidr))
                k.Ct.online = false;
        }
        else
        {
            foreach (var k in _kartenterminalListe)
                k.Ct.online = false;
        }

        return _kartenterminalListe;
    }

    public static void ConnectAllCt()
    {
        foreach (var k in _kartenterminalListe)
            k.Ct.online = true;
    }

    /// <summary>
    /// Clears both tunnel flags on every mapping, in memory only; online states and konIpAddress
    /// are kept.
    /// </summary>
    public static void DisconnectAllKon()
    {
        foreach (var k in _kartenterminalListe)
        {
            foreach (var p in k.Proxy)
            {
                p.tunnel = false;
                p.tunnel443 = false;
            }
        }
    }
    public static void Remove(string cidr)
    {
        var i = new List<ProxyCt>();
        // Matches are copied first, because removing from the list while a Where over it is still
        // being enumerated throws InvalidOperationException.
        i.AddRange(_kartenterminalListe.Where(k => k.Ct.subnet == cidr).ToList());

        foreach (var k in i)
            _kartenterminalListe.Remove(k);

        Store();
    }

    public static void Remove(ProxyCt Ct)
    {

        // ProxyCt does not override Equals, so only the same object taken from this list is
        // removed.
        _kartenterminalListe.Remove(Ct);
        Store();
    }

    public static void Remove()
    {
        // Empties the same list object, so lists obtained earlier from Get become empty too.
        _kartenterminalListe.Clear();
        Store();
    }

    public static void Store()
    {
        // Any failure is swallowed, so callers cannot tell whether the file was written; the
        // in-memory change stays either way.
        try
        {
            var aFolder = environment.getStdDirectory();
            var aFile = Path.Combine(aFolder, _configFile);

            var s = JsonSerializer.Serialize(_kartenterminalListe);

            using (var fs = File.Create(aFile))
            {
                // The true argument only affects the encoding's preamble, which GetBytes does not
                // emit, so the file has no byte-order mark.
                byte[] i = new System.Text.UTF8Encoding(true).GetBytes(s);
                fs.Write(i, 0, i.Length);
                fs.Close();
            }
        }
        catch (Exception e)
        {
            return;
        }
    }

    public static List<ProxyCt> Fetch()
    {
        // This local shadows the static field, which during static initialization is set only from
        // the returned list; that list stays empty when the file is missing or cannot be parsed.
        var _kartenterminalListe = new List<ProxyCt>();
        try
        {
            var aFolder = environment.getStdDirectory();
            var aFile = Path.Combine(aFolder, _configFile);

            if (File.Exists(aFile))
            {
                var s = File.ReadAllText(aFile);

                _kartenterminalListe = JsonSerializer.Deserialize<List<ProxyCt>>(s);
                // Online and tunnel state describe the running process, so they are cleared after
                // loading. An entry stored without mappings gets an empty mapping list.
                foreach(var l in _kartenterminalListe)
                {
                    l.Ct.online = false;
                    foreach(var p in l.Proxy ??= new List<ProxyKt>())
                    {
                        p.tunnel = false;
                        p.tunnel443= false;
                    }
                }
            }
        }
        catch (Exception e)
        {
            return _kartenterminalListe;
        }
        return _kartenterminalListe;
    }

}
