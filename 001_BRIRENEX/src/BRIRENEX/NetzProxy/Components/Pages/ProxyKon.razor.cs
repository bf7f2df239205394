/*
 * Drives a Blazor page that lists proxy connectors, lets the user mark a row, edit the connector's
 * ports and adapter bindings in modal dialogs, and switch bindings or the whole proxy worker on
 * and off. The connector list is loaded from ProxyCnList into fkns and reloaded after each change
 * or when either injected manager raises OnChange. The marked row's IP in datasetMarked is read by
 * the change, connection and remove actions, so a row must be marked before those dialogs are
 * opened or submitted. Activation changes go through ProxyState, and the table can be copied to
 * the clipboard as semicolon-separated text.
 */
using System.Linq;
using BRIRENEX.APP.Models;
using BRIRENEX.NetzProxy.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NetzProxy;
using System.Net;

namespace BRIRENEX.NetzProxy.Components.Pages;
#nullable disable

[Route("/ProxyKon")]
public partial class ProxyKon : ComponentBase, IDisposable
{

    #region Services

    /// <summary>
    /// Injected by the Blazor container; the OnChange events of the two managers drive the table
    /// refresh.
    /// </summary>
    [Inject] private TcpKnProxyManager tcpProxyManager { get; set; } = null!;
    [Inject] private NetworkIpManager networkIpManager { get; set; } = null!;
    [Inject] private BRIRENEX.APP.Services.BoardingManager boardingManager { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    #endregion

    #region Propertys

    private ModalDialog ModalConnectionDialog { get; set; } = null!;
    private ModalDialog ModalAddDialog { get; set; } = null!;
    private ModalDialog ModalChangeDialog { get; set; } = null!;
    /// <summary>
    /// Tuples of adapter name, description and IPv4; filled at start-up and fetched again each time
    /// the connection dialog opens, and its first entry serves as the default adapter.
    /// </summary>
    private IEnumerable<(string Name, string Description, IPAddress IPv4)> netAdapterList = null!;

    #endregion

    #region Fields

    /// <summary>
    /// Current connector table; replaced as a whole by ProxyCnList.Get() after each change rather
    /// than edited in place.
    /// </summary>
    private List<ProxyCn> fkns = new();
    /// <summary>
    /// IPs of marked rows; markDataset clears before adding, so it holds at most one entry.
    /// </summary>
    private List<String> datasetMarked = new();
    private string dot;
    private int standardPort = 4742;
    private string errorOutput;
    /// <summary>
    /// Editable copy of the marked connector's bindings for the connection dialog; its indexes line
    /// up with the stored Proxy list that ChangeAdapter writes to.
    /// </summary>
    private List<ProxyKn> netAdapter = new();
    private string Verbindungstitel = "Verbindung";
    private string Konnektortitel = "Einbindung ändern";
    private string konnektorIp;
    private List<int> possiblePorts = new() { 80, 443, 8500, 8443, 9443 };
    /// <summary>
    /// Ports ticked in the add or change dialog; possiblePorts above lists the choices offered.
    /// </summary>
    private List<int> checkedPorts = new() { 80, 443 };
    /// <summary>
    /// Keeps a binding's former activated state, because ConnectionSubmit clears the flag before
    /// writing and decides afterwards whether to reactivate.
    /// </summary>
    private bool isactive = false;
    private bool online;

    #endregion

    #region OnInitialized

    /// <summary>
    /// Loads the table, asks for active adapters using the platform IPs of the boarding subnets,
    /// then subscribes to both managers' change events.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        fkns = ProxyCnList.Get();

        var subnetList = boardingManager.GetSubnets();
        netAdapterList = NetworkAdapter.GetActiveAdapters(subnetList.Select(s => s.platformIp).ToList());

        tcpProxyManager.OnChange += OnStatusChange;
        networkIpManager.OnChange += OnStatusChange;
    }

    /// <summary>
    /// Removes the same handlers; otherwise the managers' events would keep a reference to this
    /// page and call into it after it is gone.
    /// </summary>
    public void Dispose()
    {
        tcpProxyManager.OnChange -= OnStatusChange;
        networkIpManager.OnChange -= OnStatusChange;
    }

    /// <summary>
    /// The events may fire outside the renderer's context, so InvokeAsync moves the reload and
    /// StateHasChanged onto the component's dispatcher.
    /// </summary>
    private void OnStatusChange()
    {
        InvokeAsync(() =>
        {
            fkns = ProxyCnList.Get();
            StateHasChanged();
        });
    }

    #endregion

    #region Table and datamanipulation

    /// <summary>
    /// Sortierfunktion für die Tabelle
    /// </summary>
    /// <param name="columnName"></param>
    private bool isSortedAscending;
    private string activeSortColumn;
    /// <summary>
    /// A click on a new column sorts ascending; further clicks on the same column alternate, e.g.
    /// ascending, then descending, then ascending. Only "ipAddress" actually reorders; any other
    /// name only changes the header state.
    /// </summary>
    private void SortTable(string columnName)
    {
        if (columnName != activeSortColumn)
        {
            if (columnName == "ipAddress")
            {
                fkns = fkns.OrderBy(x => x.Cn.ipAddress, new IPComparer()).ToList();
            }
            isSortedAscending = true;
            activeSortColumn = columnName;
        }
        else
        {
            if (isSortedAscending)
            {
                if (columnName == "ipAddress")
                {
                    fkns = fkns.OrderByDescending(x => x.Cn.ipAddress, new IPComparer()).ToList();
                }
            }
            else
            {
                if (columnName == "ipAddress")
                {
                    fkns = fkns.OrderBy(x => x.Cn.ipAddress, new IPComparer()).ToList();
                }
            }
            isSortedAscending = !isSortedAscending;
        }
    }

    /// <summary>
    /// Returns no marker for inactive columns, otherwise the first entity for ascending and the
    /// second for descending.
    /// </summary>
    private string SetSortIcon(string columnName)
    {
        if (activeSortColumn != columnName)
        {
            return "";
        }
        else
        {
            return isSortedAscending ? "&#9650;" : "&#9660;";
        }

    }

    /// <summary>
    /// Clicking an unmarked row replaces the selection with it; clicking a marked row unmarks it,
    /// unless Ctrl is held, in which case it stays marked.
    /// </summary>
    private void markDataset(string ip, MouseEventArgs ev)
    {
        if (datasetMarked.Contains(ip))
        {
            if (!ev.CtrlKey)
            {
                datasetMarked.Remove(ip);
            }
        }
        else
        {
            datasetMarked.Clear();
            datasetMarked.Add(ip);
        }
    }

    /// <summary>
    /// Looks up the connector by IP and the binding by adapter IP; an active binding is
    /// deactivated, while an inactive one or one with no matching binding is activated. An unknown
    /// connector does nothing.
    /// </summary>
    private void changeActiveStatus(string ipAddress, string adapterIp)
    {
        var KonList = ProxyCnList.Get(ipAddress);
        if (KonList != null)
        {
            var KonStatus = KonList.Proxy.Where(p => p.adapterIpAddress == adapterIp).FirstOrDefault();
            if (KonStatus != null && KonStatus.activated)
            {
                ProxyState.OnKnDeactivate(KonList.Cn.ipAddress, adapterIp);
            }
            else
            {
                ProxyState.OnKnActivate(KonList.Cn.ipAddress, adapterIp);
            }
        }
    }

    /// <summary>
    /// Stopping also deactivates every connector via the parameterless OnKnDeactivate; starting
    /// does not reactivate anything.
    /// </summary>
    private void changeWorkerState()
    {
        if (tcpProxyManager.IsRunning)
        {
            tcpProxyManager.Stop();
            ProxyState.OnKnDeactivate();
        }
        else
        { 
            tcpProxyManager.Start(); 
        }
    }

    #endregion

    #region Modals

    private void openAddCon()
    {
        checkedPorts = new() { 80, 443 }; // wenn man den Button wieder klickt, soll alles wieder resettet werden
        // Cleared so the IP field of the add dialog starts empty.
        konnektorIp = null; 
        ModalAddDialog.Open("modal-dialog-scrollable"); // nur wenn man den Button drückt
    }

    /// <summary>
    /// Reads the first marked IP, so a row must be marked; a null online flag is shown as false.
    /// </summary>
    private void openChangeCon()
    {
        var proxy = fkns.Where(k => k.Cn.ipAddress == datasetMarked.First()).FirstOrDefault();
        konnektorIp = proxy.Cn.ipAddress;
        // The dialog toggles a copy, so the connector's ports change only on submit.
        checkedPorts = new List<int>(proxy.Cn.ipPorts);
        online = proxy.Cn.online ?? false;

        ModalChangeDialog.Open("modal-dialog-scrollable");
    }

    /// <summary>
    /// Builds a list of adapter IPs bound by other connectors and by ProxyCt entries, passes it to
    /// GetActiveAdapters, and copies each binding of the marked connector into netAdapter so the
    /// dialog edits copies until submit.
    /// </summary>
    private void openConnection()
    {
        ProxyCn fkncurrent = fkns
            .Where(k => k.Cn.ipAddress == datasetMarked.First())
            .FirstOrDefault();

        if (fkncurrent != null)
        {
            List<string> IpList = new();

            // The connector's own bindings are left out, so only adapters of other connectors and
            // ProxyCt entries whose name contains "BRIRENEX" are gathered.
            var KnList = fkns.Where(s => s != fkncurrent).ToList(); // eigene ausschließen

            foreach (ProxyCn sameKn in KnList)
            {
                foreach (var adapter in sameKn.Proxy)
                {
                    if (adapter.adapter != null && adapter.adapter.Contains("BRIRENEX"))
                    {
                        IpList.Add(adapter.adapterIpAddress);
                    }
                }
            }

            var KtList = ProxyCtList.Get();
            foreach (ProxyCt sameKt in KtList)
            {
                foreach (var adapter in sameKt.Proxy)
                {
                    if (adapter.adapter != null && adapter.adapter.Contains("BRIRENEX"))
                    {
                        IpList.Add(adapter.adapterIpAddress);
                    }
                }
            }

            netAdapterList = NetworkAdapter.GetActiveAdapters(IpList); // immer von Server holen

            List<string> netAdapterListNamed = netAdapterList.Select(a => a.Name).ToList();
            netAdapter = new();

            foreach (var proxy in fkncurrent.Proxy)
            {
                // A binding whose adapter name is not in the fresh list is shown with the first
                // listed adapter, keeping its BRIRENEX IP and activated flag; e.g. a binding on a
                // vanished adapter appears on adapter one.
                if (netAdapterListNamed.Contains(proxy.adapter))
                {
                    netAdapter.Add(new ProxyKn
                    {
                        adapter = proxy.adapter,
                        adapterDescription = proxy.adapterDescription,
                        adapterIpAddress = proxy.adapterIpAddress,
                        brirenexIpAddress = proxy.brirenexIpAddress,
                        activated = proxy.activated
                    });
                }
                else
                {
                    netAdapter.Add(new ProxyKn
                    {
                        adapter = netAdapterList.First().Name,
                        adapterDescription = netAdapterList.First().Description,
                        adapterIpAddress = netAdapterList.First().IPv4.ToString(),
                        brirenexIpAddress = proxy.brirenexIpAddress,
                        activated = proxy.activated
                    });
                }
            }

            Verbindungstitel = "Verbindung für " + fkncurrent.Cn.ipAddress;
            ModalConnectionDialog.Open("modal-dialog-scrollable");
        }
    }

    /// <summary>
    /// The checkbox value arrives as object and non-bool values are ignored; a port is added only
    /// if absent and removed only if present, so the list never gets duplicates.
    /// </summary>
    private void TogglePortSelection(int port, object isChecked)
    {
        if (isChecked is bool)
        {
            bool wasChecked = (bool)isChecked;
            
            if (wasChecked && !checkedPorts.Contains(port))
            {
                checkedPorts.Add(port);
            }
            else if (!wasChecked && checkedPorts.Contains(port))
            {
                checkedPorts.Remove(port);
            }
        }
    }

    #endregion

    #region Add Change Remove Connections
    /// <summary>
    /// Stores the checkedPorts list itself as the connector's ports. OnKnAdd is called after
    /// closing, regardless of the AddorUpdate result.
    /// </summary>
    private void AddConnectorSubmit()
    {
        var successfullAdd = ProxyCnList.AddorUpdate(new BRIRENEX.APP.Models.Connector
        {
            ipAddress = konnektorIp,
            ipPorts = checkedPorts
        });

        if (successfullAdd)
        {
            fkns = ProxyCnList.Get();
        }

        ModalAddDialog.Close();
        ProxyState.OnKnAdd(konnektorIp);
    }
    /// <summary>
    /// The old entry is captured before the update so the active bindings are known; each is
    /// deactivated and reactivated with a one-second pause, so two active bindings take about two
    /// seconds.
    /// </summary>
    private async Task ChangeConnectorSubmit()
    {
        var ConList = fkns.Where(k => k.Cn.ipAddress == konnektorIp).FirstOrDefault();

        var successfullUpdate = ProxyCnList.AddorUpdate(new BRIRENEX.APP.Models.Connector
        {
            ipAddress = konnektorIp,
            ipPorts = checkedPorts,
            online = online
        });

        if (successfullUpdate)
        {
            fkns = ProxyCnList.Get();
        }

        ModalChangeDialog.Close();

        if (ConList != null)
        {
            foreach (ProxyKn prox in ConList.Proxy.Where(p => p.activated))
            {
                ProxyState.OnKnDeactivate(konnektorIp, prox.adapterIpAddress);

                await Task.Delay(1000);

                ProxyState.OnKnActivate(konnektorIp, prox.adapterIpAddress);
            }
        }
    }
    /// <summary>
    /// First() throws if no connector has the marked IP. ProxyState is told before the entry is
    /// removed, and the mark is cleared because the row no longer exists.
    /// </summary>
    private void RemoveConnectorSubmit()
    {
        var ConList = fkns.Where(k => k.Cn.ipAddress == datasetMarked.First()).First();

        ProxyState.OnKnRemove(ConList.Cn.ipAddress);
        ProxyCnList.Remove(ConList);

        // State aktualisieren:
        fkns = ProxyCnList.Get();
        // Markierung setzen: (zurück)
        datasetMarked.Clear();

        ModalChangeDialog.Close();
    }
    /// <summary>
    /// Rejects the dialog if two rows share an adapter name: e.g. A, A, B gives 2 groups for 3
    /// rows, so the error is set and the dialog stays open. Two "kein" rows count as equal names as
    /// well.
    /// </summary>
    private async Task ConnectionSubmit()
    {
        ProxyCn fkncurrent = fkns
            .Where(k => k.Cn.ipAddress == datasetMarked.First())
            .FirstOrDefault();

        if (fkncurrent != null)
        {
            var groupedProxies = netAdapter.GroupBy(p => p.adapter).Count();

            if (groupedProxies < netAdapter.Count)
            {
                errorOutput = "Mindestens zwei Adpatereinträge sind gleich. Bitte übernehmen Sie unterschiedliche Adaptereinträge.";
                
                return;
            }
            else
            {
                // The whole connector is deactivated first; each binding is then rewritten
                // inactive and only previously active ones are switched back on.
                ModalConnectionDialog.Close();

                // Ganzes Konnektor vom Proxy entfernen 
                ProxyState.OnKnDeactivate(fkncurrent.Cn.ipAddress);

                foreach (ProxyKn proxy in netAdapter)
                {
                    // "kein" empties the binding: no adapter, empty description and IP, not
                    // active, no tunnel.
                    if (proxy.adapter == "kein")
                    {
                        proxy.adapter = null;
                        proxy.adapterDescription = "";
                        proxy.adapterIpAddress = "";
                        proxy.activated = false;
                        proxy.brirenexIpAddress = null;
                        proxy.tunnel = false;

                        fkns = ProxyCnList.ChangeAdapter(fkncurrent.Cn.ipAddress, netAdapter.IndexOf(proxy), proxy);
                    }
                    else
                    {
                        isactive = proxy.activated;

                        // If no listed adapter has that name, FirstOrDefault yields the default
                        // tuple, whose fields are null, so the stored IP becomes null.
                        var adapterTuple = netAdapterList.Where(n => n.Name == proxy.adapter).FirstOrDefault();

                        proxy.adapterDescription = adapterTuple.Description;
                        proxy.adapterIpAddress = adapterTuple.IPv4?.ToString(); // IP könnte sich von den letzten noch unterscheiden
                        proxy.activated = false;
                        proxy.tunnel = false;

                        fkns = ProxyCnList.ChangeAdapter(fkncurrent.Cn.ipAddress, netAdapter.IndexOf(proxy), proxy); // grade rüberkopierter mit ipposition
                        // wenn es bisher aktiv war -> aktivieren
                        if (isactive)
                        {
                            // Bischen warten, sonst kommt der Proxy nicht sinnig hoch
                            await Task.Delay(1000);
                            ProxyState.OnKnActivate(fkncurrent.Cn.ipAddress, proxy.adapterIpAddress);
                        }
                    }
                }

                // Listen kürzen, falls Anzahl geändert
                // Hier von den ProxyKn die Menge kürzen beginnend ab Ende
                for (var proxindex = fkncurrent.Proxy.Count; proxindex > netAdapter.Count; proxindex--)
                {
                    ProxyCnList.RemoveLastAdapter(fkncurrent.Cn.ipAddress);
                }
            }
        }
    }
    /// <summary>
    /// A new row starts on the first listed adapter name, with all other fields unset.
    /// </summary>
    private void addConnection()
    {
        netAdapter.Add(new ProxyKn
        {
            adapter = netAdapterList.Select(a => a.Name).First()
        });
    }
    /// <summary>
    /// Keeps at least one row in the dialog.
    /// </summary>
    private void remConnection()
    {
        if (netAdapter.Count > 1)
        {
            netAdapter.RemoveAt(netAdapter.Count - 1);
        }
    }
    private void ResetErrorOutput()
    {
        errorOutput = null;
    }

    #endregion


    /// <summary>
    /// Writes a header and one line per binding; ports are joined by commas, e.g. 80 and 443 become
    /// "80,443". A line break follows every line but the last, and the text goes to the browser
    /// clipboard through JS interop.
    /// </summary>
    private async Task copySite()
    {
        string copystring = "Konnektor-IP;Ports;Online;Adapter;Adapter-Beschreibung;Adapter-IP;BRIRENEX-IP;Tunnel;Aktivierungsstatus";
        copystring += Environment.NewLine;

        foreach (ProxyCn fknone in fkns)
        {
            foreach (ProxyKn proxyone in fknone.Proxy) 
            {

                // Eine gesammte Zeile
                string ports = "";
                foreach (int port in fknone.Cn.ipPorts)
                {
                    if (port != fknone.Cn.ipPorts.Last())
                    {
                        ports += $"{port},";
                    }
                    else
                    {
                        ports += $"{port}";
                    }
                }

                string addline = $"{fknone.Cn.ipAddress};{ports};{(fknone.Cn.online == true ? "Ja" : "Nein")};{proxyone.adapter};{proxyone.adapterDescription};{proxyone.adapterIpAddress};{proxyone.brirenexIpAddress};{(proxyone.tunnel == true ? "Aktiv" : "Nicht aktiv")};{(proxyone.activated == true ? "Aktiviert" : "Deaktiviert")}";
                copystring += addline;

                if (fknone != fkns.Last() || proxyone != fknone.Proxy.Last())
                {
                    copystring += Environment.NewLine;
                }
            }
        }

        await JS.InvokeVoidAsync("navigator.clipboard.writeText", copystring);
    }

    private class IPComparer : IComparer<string>
    {
        public int Compare(string first, string second)
        {
            return first.Replace('/', '.').Split('.')
                .Zip(second.Replace('/', '.').Split('.'), (x, y) => int.Parse(x).CompareTo(int.Parse(y)))
                .FirstOrDefault(i => i != 0);
        }
    }
}
