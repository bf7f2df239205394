/*
 * A Blazor page, reached at "/ProxyKrt" and at the root path, that lists the card terminals found
 * in the USB network with one table row per proxy entry. From this page the user can start or stop
 * the TCP and UDP proxy managers together, switch single entries on or off, edit ports, sort the
 * table, copy it to the clipboard and reassign network adapters in a dialog. BuildRenderTree
 * builds the markup by hand and always renders a ModalDialog, whose body is BuildConnectionDialog.
 * The page keeps shared state in fkts, which is reloaded from ProxyCtList whenever one of the
 * three injected managers raises OnChange, and in datasetMarked, the marked MAC address. A row
 * must be marked before the connection button appears. openConnection then rebuilds netAdapter and
 * netAdapterList before it opens the dialog, and ConnectionSubmit writes the edited rows back
 * through ProxyCtList and ProxyState.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NetzProxy;
using System.Net;
using BRIRENEX.APP.Models;
using BRIRENEX.APP.Services;
using BRIRENEX.NetzProxy.Services;


namespace BRIRENEX.NetzProxy.Components.Pages
{
    [Route("/ProxyKrt")]
    [Route("/")]
    public class ProxyKrt : ComponentBase, IDisposable
    {

        #region Props
        /// <summary>
        /// Supplies the subnets whose platformIp values seed the first adapter list, and raises
        /// OnChange, which reloads the table.
        /// </summary>
        [Inject]
        private BoardingManager boardingManager { get; set; }

        /// <summary>
        /// Started and stopped only together with the TCP manager in changeWorkerState; its own
        /// running state is never shown on the page.
        /// </summary>
        [Inject]
        private UdpKtProxyManager udpProxyManager { get; set; }

        /// <summary>
        /// IsRunning on this manager alone decides the state of the service switch and its label,
        /// and which branch changeWorkerState takes.
        /// </summary>
        [Inject]
        private TcpKtProxyManager tcpProxyManager { get; set; }

        [Inject]
        private IJSRuntime JS { get; set; }

        /// <summary>
        /// Set by the reference capture in BuildRenderTree, so it is null until the first render
        /// has finished; Open and Close are called only from handlers that run after that.
        /// </summary>
        private ModalDialog ModalDialog { get; set; }

        /// <summary>
        /// Terminals with their proxy entries, which feed the table, the sorting, the dialog and
        /// the clipboard text; reload, sort and ChangeAdapter replace the whole list rather than
        /// editing it.
        /// </summary>
        private List<ProxyCt> fkts = [];
        /// <summary>
        /// MAC addresses of marked terminals; markDataset clears the list before it adds one, so it
        /// holds zero or one entry.
        /// </summary>
        private List<string> datasetMarked = [];
        /// <summary>
        /// First port that getNextProxyPort tries; it counts up from here until the port is free on
        /// the adapter.
        /// </summary>
        private int standardPort = 4742;
        /// <summary>
        /// Working rows shown in the connection dialog: built fresh by openConnection, grown and
        /// shrunk by addConnection and remConnection, and written back only by ConnectionSubmit.
        /// </summary>
        private List<ProxyKt> netAdapter = [];
        private string Verbindungstitel = "Verbindung";
        /// <summary>
        /// Active adapters as tuples, giving the dialog its select options and ConnectionSubmit the
        /// description and IP for a chosen id; replaced in OnInitializedAsync and again in
        /// openConnection.
        /// </summary>
        private IEnumerable<(string adapterId, string description, IPAddress ipAddress)> netAdapterList;
        /// <summary>
        /// Error text shown under the dialog rows while it is not null; set on duplicate adapters
        /// and cleared by ResetErrorOutput as soon as the user edits a field.
        /// </summary>
        private string errorOutput;
        #endregion

        #region Render
        /// <summary>
        /// Sequence numbers are fixed per place in the code, so the diff can match frames between
        /// renders; loops reuse the same numbers on every pass.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", " row");
            builder.AddMarkupContent(2, "<div class=\"col\"><h1><svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1em\" height=\"1em\" fill=\"currentColor\" class=\"bi bi-hdd-network\" viewBox=\"0 0 16 16\"><path d=\"M4.5 5a.5.5 0 1 0 0-1 .5.5 0 0 0 0 1M3 4.5a.5.5 0 1 1-1 0 .5.5 0 0 1 1 0\"></path>\r\n                <path d=\"M0 4a2 2 0 0 1 2-2h12a2 2 0 0 1 2 2v1a2 2 0 0 1-2 2H8.5v3a1.5 1.5 0 0 1 1.5 1.5h5.5a.5.5 0 0 1 0 1H10A1.5 1.5 0 0 1 8.5 14h-1A1.5 1.5 0 0 1 6 12.5H.5a.5.5 0 0 1 0-1H6A1.5 1.5 0 0 1 7.5 10V7H2a2 2 0 0 1-2-2zm1 0v1a1 1 0 0 0 1 1h12a1 1 0 0 0 1-1V4a1 1 0 0 0-1-1H2a1 1 0 0 0-1 1m6 7.5v1a.5.5 0 0 0 .5.5h1a.5.5 0 0 0 .5-.5v-1a.5.5 0 0 0-.5-.5h-1a.5.5 0 0 0-.5.5\"></path></svg>\r\n            Kartenterminal Proxy\r\n        </h1></div>\r\n    ");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col");
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", "btn btn-sm btn-outline-dark shadow float-end copy");
            builder.AddAttribute(8, "title", "Inhalte der Seite kopieren");
            // Clicking this button runs copySite, which puts the whole table on the clipboard as
            // semicolon-separated text.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, copySite));
            builder.AddMarkupContent(10, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1.2em\" height=\"1.2em\" fill=\"currentColor\" class=\"bi bi-copy\" viewBox=\"0 0 16 16\"><path fill-rule=\"evenodd\" d=\"M4 2a2 2 0 0 1 2-2h8a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2zm2-1a1 1 0 0 0-1 1v8a1 1 0 0 0 1 1h8a1 1 0 0 0 1-1V2a1 1 0 0 0-1-1zM2 5a1 1 0 0 0-1 1v8a1 1 0 0 0 1 1h8a1 1 0 0 0 1-1v-1h1v1a2 2 0 0 1-2 2H2a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2h1v1z\"></path></svg>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n<hr>");

            // Chooses one of three states: a null list shows the search message, an empty list
            // shows the none-found message, anything else shows the table.
            if (fkts == null)
            {
                builder.AddMarkupContent(12, "<p><em>Suche nach Kartenterminals im USB-Netzwerk läuft... </em></p>");
            }
            else if (fkts.Count == 0)
            {
                builder.AddMarkupContent(13, "<p><em>Aktuell werden keine Kartenterminals im USB-Netzwerk gefunden!</em></p>");
            }
            else
            {
                BuildTerminalTable(builder);
            }

            // The dialog is always part of the tree; it only becomes visible through
            // ModalDialog.Open, so its content is rebuilt on every render of the page.
            builder.OpenComponent<ModalDialog>(133);
            builder.AddComponentParameter(134, "Title", Verbindungstitel);
            // BuildConnectionDialog is passed as a method group, so the dialog body reads the
            // current netAdapter and errorOutput each time it renders.
            builder.AddComponentParameter(135, "ChildContent", (RenderFragment)BuildConnectionDialog);
            // Stores the dialog instance so that openConnection, ConnectionSubmit and the close
            // button can call Open and Close on it.
            builder.AddComponentReferenceCapture(204, component => ModalDialog = (ModalDialog)component);
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders a heading with the terminal count, an action bar with the connection button and
        /// the service switch, and a table with one row per proxy entry, in which the three
        /// terminal cells span all rows of that terminal.
        /// </summary>
        private void BuildTerminalTable(RenderTreeBuilder builder)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "row");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "col-12");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "row");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "col-4");
            // Uses singular wording for exactly one terminal; any other count goes into the plural
            // sentence.
            if (fkts.Count == 1)
            {
                builder.AddMarkupContent(22, "<h5>Aktuell ein gefundenes Kartenterminal</h5>");
            }
            else
            {
                builder.OpenElement(23, "h5");
                builder.AddContent(24, "Aktuell ");
                builder.AddContent(25, fkts.Count);
                builder.AddContent(26, " gefundene Kartenterminals");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(27, "\r\n                ");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "col-8 text-end");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "row");
            builder.AddMarkupContent(32, "<div class=\"col\"></div>\r\n                        ");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "col");
            // The button shows only while one terminal is marked, which is also the precondition
            // for datasetMarked.First() in openConnection.
            if (datasetMarked.Count == 1)
            {
                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "type", "button");
                builder.AddAttribute(37, "class", "btn btn-sm btn-outline-dark shadow w-100");
                builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, openConnection));
                builder.AddMarkupContent(39, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1.2em\" height=\"1.2em\" fill=\"currentColor\" class=\"bi bi-plug\" viewBox=\"0 0 16 16\"><path d=\"M6 0a.5.5 0 0 1 .5.5V3h3V.5a.5.5 0 0 1 1 0V3h1a.5.5 0 0 1 .5.5v3A3.5 3.5 0 0 1 8.5 10c-.002.434-.01.845-.04 1.22-.041.514-.126 1.003-.317 1.424a2.080 2.080 0 0 1-.97 1.028C6.725 13.9 6.169 14 5.5 14c-.998 0-1.61.33-1.974.718A1.92 1.92 0 0 0 3 16H2c0-.616.232-1.367.797-1.968C3.374 13.42 4.261 13 5.5 13c.581 0 .962-.088 1.218-.219.241-.123.4-.3.514-.55.121-.266.193-.621.23-1.09.027-.34.035-.718.037-1.141A3.5 3.5 0 0 1 4 6.5v-3a.5.5 0 0 1 .5-.5h1V.5A.5.5 0 0 1 6 0M5 4v2.5A2.5 2.5 0 0 0 7.5 9h1A2.5 2.5 0 0 0 11 6.5V4z\"></path></svg>\r\n                                   Verbindung\r\n                                ");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(40, "\r\n                        ");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "col");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "form-switch mb-3");
            builder.OpenElement(45, "input");
            builder.AddAttribute(46, "type", "checkbox");
            builder.AddAttribute(47, "class", "form-check-input switchService");
            builder.AddAttribute(48, "checked", tcpProxyManager.IsRunning);
            // A change of the checkbox toggles both proxy managers through changeWorkerState; the
            // checked state comes back from tcpProxyManager.IsRunning on the next render.
            builder.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, changeWorkerState));
            builder.CloseElement();
            if (tcpProxyManager.IsRunning)
            {
                builder.AddMarkupContent(50, "<span class=\"ms-2\">Proxy Prozess gestartet</span>");
            }
            else
            {
                builder.AddMarkupContent(51, "<span class=\"ms-2\">Proxy Prozess gestoppt</span>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n                ");
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "col-12 mt-3");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "id", "table");
            builder.OpenElement(57, "table");
            builder.AddAttribute(58, "class", "table table-borderless text-center");
            builder.OpenElement(59, "thead");
            builder.AddAttribute(60, "class", "table-header sticky-top align-middle");
            builder.OpenElement(61, "tr");
            builder.OpenElement(62, "th");
            builder.AddAttribute(63, "class", "sortcol");
            // Only the name and IP headers can be clicked to sort; SetSortIcon adds the arrow as
            // raw markup, and only on the active column.
            builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortTable("deviceName")));
            builder.AddMarkupContent(65, "Gerätename ");
            builder.AddContent(66, (MarkupString)SetSortIcon("deviceName"));
            builder.CloseElement();
            builder.AddMarkupContent(67, "\r\n                                    ");
            builder.OpenElement(68, "th");
            builder.AddAttribute(69, "class", "sortcol");
            builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortTable("ipAddress")));
            builder.AddContent(71, "KT-IP ");
            builder.AddContent(72, (MarkupString)SetSortIcon("ipAddress"));
            builder.CloseElement();
            builder.AddMarkupContent(73, "\r\n                                    ");
            builder.AddMarkupContent(74, "<th class=\"th\">KT-Port</th>\r\n                                    ");
            builder.AddMarkupContent(75, "<th>Adapter</th>\r\n                                    ");
            builder.AddMarkupContent(76, "<th>Adapter-Beschreibung</th>\r\n                                    ");
            builder.AddMarkupContent(77, "<th>Adapter-IP</th>\r\n                                    ");
            builder.AddMarkupContent(78, "<th>Adapter-Port</th>\r\n                                    ");
            builder.AddMarkupContent(79, "<th>Konnektor/BRIRENEX-IP</th>\r\n                                    ");
            builder.AddMarkupContent(80, "<th>Tunnel</th>\r\n                                    ");
            builder.AddMarkupContent(81, "<th>Aktiviert</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(82, "\r\n                            ");
            builder.OpenElement(83, "tbody");
            foreach (var kt in fkts)
            {
                // Terminals without a Proxy list add no row at all, so they are missing from the
                // table even though they are counted in the heading.
                if (kt.Proxy == null)
                    continue;

                // Every proxy entry gets its own tr, and a click on any of these rows marks the
                // terminal by MAC, so all rows of one terminal are highlighted together.
                foreach (var proxy in kt.Proxy)
                {
                    builder.OpenElement(84, "tr");
                    builder.AddAttribute(85, "class", datasetMarked.Contains(kt.Ct.macAddress) ? "table-marked" : "");
                    builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs args) => markDataset(kt.Ct.macAddress, args)));
                    builder.AddAttribute(87, "style", "background-color: var(--colorRed10);");
                    // Only the first entry writes the name, IP and port cells, each with rowspan
                    // equal to Proxy.Count. For example, with 3 entries the first row has 10 cells
                    // and the next two have 7 each, which matches the 10 header columns.
                    if (proxy == kt.Proxy.First())
                    {
                        builder.OpenElement(88, "td");
                        builder.AddAttribute(89, "rowspan", kt.Proxy.Count);
                        builder.AddContent(90, kt.Ct.sicctTerminalname);
                        builder.CloseElement();
                        builder.AddMarkupContent(91, "\r\n                                                    ");
                        builder.OpenElement(92, "td");
                        builder.AddAttribute(93, "rowspan", kt.Proxy.Count);
                        builder.AddContent(94, kt.Ct.ipAddress);
                        builder.CloseElement();
                        builder.AddMarkupContent(95, "\r\n                                                    ");
                        builder.OpenElement(96, "td");
                        builder.AddAttribute(97, "rowspan", kt.Proxy.Count);
                        builder.AddContent(98, kt.Ct.tcpPort);
                        builder.CloseElement();
                    }
                    builder.OpenElement(99, "td");
                    builder.AddContent(100, proxy.adapter);
                    builder.CloseElement();
                    builder.AddMarkupContent(101, "\r\n                                                ");
                    builder.OpenElement(102, "td");
                    builder.AddContent(103, proxy.adapterDescription);
                    builder.CloseElement();
                    builder.AddMarkupContent(104, "\r\n                                                ");
                    builder.OpenElement(105, "td");
                    builder.AddContent(106, proxy.adapterIpAddress);
                    builder.CloseElement();
                    builder.AddMarkupContent(107, "\r\n                                                ");
                    builder.OpenElement(108, "td");
                    // A Ctrl+click stores the key "terminalname|adapter" in porteditable, and the
                    // cell whose key matches renders as an input; Enter in the cell clears the key
                    // again.
                    builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs ev) => portClickEvent(kt.Ct.sicctTerminalname + "|" + proxy.adapter, ev)));
                    builder.AddAttribute(110, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, portKeyEvent));
                    if (porteditable == kt.Ct.sicctTerminalname + "|" + proxy.adapter)
                    {
                        builder.OpenElement(111, "input");
                        builder.AddAttribute(112, "type", "text");
                        builder.AddAttribute(113, "class", "form-control text-center");
                        builder.AddAttribute(114, "style", "max-width: 6em;");
                        builder.AddAttribute(115, "value", BindConverter.FormatValue(proxy.adapterPort));
                        // The binder parses the text as an int and writes it straight into
                        // adapterPort on the object held in fkts; neither ProxyCtList nor
                        // ProxyState is called for this.
                        builder.AddAttribute(116, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => proxy.adapterPort = value, proxy.adapterPort));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddContent(117, proxy.adapterPort);
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(118, "\r\n                                                ");
                    builder.OpenElement(119, "td");
                    builder.AddContent(120, proxy?.konIpAddress);
                    builder.CloseElement();
                    // Shows a green dot when tunnel or tunnel443 is set, and a red one only when
                    // both are false.
                    if ((proxy?.tunnel ?? false) || (proxy?.tunnel443 ?? false))
                    {
                        builder.AddMarkupContent(121, "<td><div class=\"green-dot\"></div></td>");
                    }
                    else
                    {
                        builder.AddMarkupContent(122, "<td><div class=\"red-dot\"></div></td>");
                    }
                    builder.OpenElement(123, "td");
                    builder.OpenElement(124, "div");
                    builder.AddAttribute(125, "class", "form-switch");
                    // Entries without an adapter, for example those reset through the "kein"
                    // choice, get a disabled switch that cannot be toggled.
                    if (proxy.adapter != null)
                    {
                        builder.OpenElement(126, "input");
                        builder.AddAttribute(127, "type", "checkbox");
                        builder.AddAttribute(128, "class", "form-check-input switchService");
                        builder.AddAttribute(129, "checked", proxy.activated);
                        // changeActiveStatus finds the entry again by terminal name and adapter
                        // IP; stopping propagation keeps this click from reaching the row, so
                        // toggling does not change which row is marked.
                        builder.AddAttribute(130, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => changeActiveStatus(kt.Ct.sicctTerminalname, proxy.adapterIpAddress)));
                        builder.AddEventStopPropagationAttribute(131, "onclick", true);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(132, "<input type=\"checkbox\" class=\"form-check-input switchService\" disabled>");
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            // Closes tbody, table, the table wrapper, the col-12 mt-3 column, the inner row that
            // was opened for the heading, the col-12 column and the outer row, in that order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one block per netAdapter row with an adapter select, a connector IP field and a
        /// validity dot, then the error line and the submit and close buttons.
        /// </summary>
        private void BuildConnectionDialog(RenderTreeBuilder builder)
        {
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "row");
            foreach (var net in netAdapter)
            {
                builder.AddMarkupContent(138, "<div class=\"col-2\"></div>\r\n            ");
                builder.OpenElement(139, "div");
                builder.AddAttribute(140, "class", "col-8");
                builder.AddMarkupContent(141, "<label class=\"form-label\">\r\n                    Netzwerk-Adapter\r\n                </label>\r\n                ");
                builder.OpenElement(142, "div");
                builder.OpenElement(143, "select");
                builder.AddAttribute(144, "class", "form-select w-75 ms-4");
                // On this select, oninput clears the error while onchange binds the chosen id to
                // net.adapter.
                builder.AddAttribute(145, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ResetErrorOutput));
                builder.AddAttribute(146, "value", BindConverter.FormatValue(net.adapter));
                builder.AddAttribute(147, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => net.adapter = value, net.adapter));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(148, "option");
                // "kein" is the value that ConnectionSubmit recognises as no adapter; it then
                // clears that entry instead of looking the value up in netAdapterList.
                builder.AddAttribute(149, "value", "kein");
                builder.AddContent(150, "Kein Adpapter");
                builder.CloseElement();
                foreach (var adapterEntry in netAdapterList)
                {
                    builder.OpenElement(151, "option");
                    // Both the value and the label of each option are the adapterId; the
                    // description is filled in only at submit time.
                    builder.AddAttribute(152, "value", adapterEntry.adapterId);
                    builder.AddContent(153, adapterEntry.adapterId);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(154, "\r\n                ");
                builder.AddMarkupContent(155, "<label class=\"form-label mt-3\">\r\n                    Konnektor/BRIRENEX-IP (optional)\r\n                </label>\r\n                ");
                builder.OpenElement(156, "div");
                builder.OpenElement(157, "input");
                builder.AddAttribute(158, "type", "search");
                builder.AddAttribute(159, "class", "form-control w-75 d-inline ms-4");
                // The events are swapped compared with the select: oninput binds each keystroke to
                // konIpAddress so the dot below updates while typing, and onchange clears the
                // error.
                builder.AddAttribute(160, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ResetErrorOutput));
                builder.AddAttribute(161, "value", BindConverter.FormatValue(net.konIpAddress));
                builder.AddAttribute(162, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => net.konIpAddress = value, net.konIpAddress));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(163, "\r\n                    ");
                builder.OpenElement(164, "div");
                builder.AddAttribute(165, "class", "d-inline");
                // The dot is green when Network.IsIpAddress accepts the current text and red
                // otherwise; ConnectionSubmit does not check this field.
                if (Network.IsIpAddress(net.konIpAddress))
                {
                    builder.AddMarkupContent(166, "<div class=\"green-dot\"></div>");
                }
                else
                {
                    builder.AddMarkupContent(167, "<div class=\"red-dot\"></div>");
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(168, "\r\n            ");
                builder.OpenElement(169, "div");
                builder.AddAttribute(170, "class", "col-2");
                // The plus and minus buttons appear only in the last block, and minus only while
                // more than one block exists, the same guard that remConnection applies.
                if (net == netAdapter.Last())
                {
                    builder.OpenElement(171, "button");
                    builder.AddAttribute(172, "type", "button");
                    builder.AddAttribute(173, "class", "btn btn-sm btn-outline-dark w-100 mb-2");
                    builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, addConnection));
                    builder.AddMarkupContent(175, "<b>+</b>");
                    builder.CloseElement();
                    if (netAdapter.Count > 1)
                    {
                        builder.OpenElement(176, "button");
                        builder.AddAttribute(177, "type", "button");
                        builder.AddAttribute(178, "class", "btn btn-sm btn-outline-dark w-100");
                        builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, remConnection));
                        builder.AddMarkupContent(180, "<b>-</b>");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                // Adds a separator between blocks but none after the last one.
                if (net != netAdapter.Last())
                {
                    builder.AddMarkupContent(181, "<div class=\"col-12\"><hr></div>");
                }
            }
            if (errorOutput != null)
            {
                builder.AddMarkupContent(182, "<div class=\"col-2\"></div>\r\n            ");
                builder.OpenElement(183, "div");
                builder.AddAttribute(184, "class", "col-10 text-danger mt-3");
                builder.AddContent(185, errorOutput);
                builder.CloseElement();
                builder.AddMarkupContent(186, "\r\n            <div class=\"col-2\"></div>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(187, "\r\n    ");
            builder.OpenElement(188, "div");
            builder.AddAttribute(189, "class", "row mt-5");
            builder.AddMarkupContent(190, "<div class=\"col-6\"></div>\r\n        ");
            builder.OpenElement(191, "div");
            builder.AddAttribute(192, "class", "col-3");
            builder.OpenElement(193, "button");
            builder.AddAttribute(194, "class", "btn btn-outline-danger w-100");
            // Übernehmen runs ConnectionSubmit. Schließen only closes the dialog, so edits stay in
            // netAdapter's copies and are rebuilt on the next openConnection.
            builder.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectionSubmit));
            builder.AddMarkupContent(196, "Übernehmen");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(197, "\r\n        ");
            builder.OpenElement(198, "div");
            builder.AddAttribute(199, "class", "col-3");
            builder.OpenElement(200, "button");
            builder.AddAttribute(201, "class", "btn btn-outline-dark w-100");
            builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ModalDialog.Close()));
            builder.AddMarkupContent(203, "Schließen");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        #endregion

        #region Init
        /// <summary>
        /// fkts is loaded, and the adapter list is built from the subnets' platform IPs. The three
        /// OnChange subscriptions reload the table on later changes until Dispose removes them.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();

            fkts = ProxyCtList.Get();
            boardingManager.OnChange += OnNCMChange;

            var subnets = boardingManager.GetSubnets();
            // This first list comes from the subnet platform IPs; openConnection replaces it with
            // one built from the adapter IPs that are already in use.
            netAdapterList = NetworkAdapter.GetActiveAdapters(subnets.Select(s => s.platformIp).ToList());

            tcpProxyManager.OnChange += OnNCMChange;
            udpProxyManager.OnChange += OnNCMChange;
        }
        /// <summary>
        /// Each OnChange subscription has a matching removal here with the same method group, and
        /// the removal only works because the delegates compare equal.
        /// </summary>
        public void Dispose()
        {
            boardingManager.OnChange -= OnNCMChange;
            tcpProxyManager.OnChange -= OnNCMChange;
            udpProxyManager.OnChange -= OnNCMChange;
        }
        /// <summary>
        /// The events may come from outside the renderer's context, so InvokeAsync moves the reload
        /// and the re-render onto it. The reloaded list has ProxyCtList order, and the sort fields
        /// stay unchanged.
        /// </summary>
        private void OnNCMChange()
        {
            InvokeAsync(() =>
            {
                fkts = ProxyCtList.Get();
                StateHasChanged();
            });
        }
        private class IPComparer : Comparer<string>
        {
            public override int Compare(string a, string b)
            {
                return a.Replace('/', '.').Split('.').Zip(b.Replace('/', '.').Split('.'), (x, y) => int.Parse(x).CompareTo(int.Parse(y))).FirstOrDefault(i => i != 0);
            }
        }
        #endregion

        #region Sortierung
        private bool isSortedAscending;
        private string activeSortColumn;

        /// <summary>
        /// A new column sorts ascending and becomes active; a repeated click flips the direction.
        /// For example, clicking deviceName three times gives ascending, then descending, then
        /// ascending again. Only terminals are reordered, so each terminal's proxy rows stay
        /// together.
        /// </summary>
        private void SortTable(string columnName)
        {
          
            // Names other than ipAddress, deviceName and macAddress leave the order unchanged but
            // still become the active column.
            if (columnName != activeSortColumn)
            {
                if (columnName == "ipAddress")
                {
                    fkts = fkts.OrderBy(x => x.Ct.ipAddress, new IPComparer()).ToList();
                }
                else if (columnName == "deviceName")
                {
                    fkts = fkts.OrderBy(x => x.Ct.sicctTerminalname).ToList();
                }
                else if (columnName == "macAddress")
                {
                    fkts = fkts.OrderBy(x => x.Ct.macAddress).ToList();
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
                        fkts = fkts.OrderByDescending(x => x.Ct.ipAddress, new IPComparer()).ToList();
                    }
                    else if (columnName == "deviceName")
                    {
                        fkts = fkts.OrderByDescending(x => x.Ct.sicctTerminalname).ToList();
                    }
                    else if (columnName == "macAddress")
                    {
                        fkts = fkts.OrderByDescending(x => x.Ct.macAddress).ToList();
                    }
                   
                }
                else
                {
                    if (columnName == "ipAddress")
                    {
                        fkts = fkts.OrderBy(x => x.Ct.ipAddress, new IPComparer()).ToList();
                    }
                    else if (columnName == "deviceName")
                    {
                        fkts = fkts.OrderBy(x => x.Ct.sicctTerminalname).ToList();
                    }
                    else if (columnName == "macAddress")
                    {
                        fkts = fkts.OrderBy(x => x.Ct.macAddress).ToList();
                    }                 
                }
                // The flag flips after the sort, so it always describes the order that was just
                // applied.
                isSortedAscending = !isSortedAscending;
            }
        }
        /// <summary>
        /// Returns nothing for inactive columns and an HTML triangle entity for the active one,
        /// which the table inserts as a MarkupString.
        /// </summary>
        private string SetSortIcon(string columnName)
        {           
            if (activeSortColumn != columnName)
            {
                return "";
            }
            return isSortedAscending ? "&#9650;" : "&#9660;"; // 🔼 oder 🔽
        }
        #endregion

        #region Click/Select
        /// <summary>
        /// A click on an unmarked row replaces the mark, and a plain click on the marked row
        /// removes it. A Ctrl+click keeps it, because the Ctrl+click on the port cell also reaches
        /// this row handler and must not unmark the terminal being edited.
        /// </summary>
        private void markDataset(string mac, MouseEventArgs ev)
        {
            if (datasetMarked.Contains(mac))
            {
                if(!ev.CtrlKey)
                    datasetMarked.Remove(mac);
            }
            else
            {
                datasetMarked.Clear();
                datasetMarked.Add(mac);
            }
        }
        /// <summary>
        /// Reads the current data from ProxyCtList by name and takes the first entry with this
        /// adapter IP. An activated entry goes to OnKtRemove; any other case, including no matching
        /// entry, goes to OnKtAdd.
        /// </summary>
        private void changeActiveStatus(string deviceName, string adapterIp)
        {
            var fkt = ProxyCtList.Get(deviceName);
            if(fkt != null)
            {
                var konnektor = fkt.Proxy.Where(p=>p.adapterIpAddress == adapterIp).FirstOrDefault();

                if(konnektor != null && konnektor.activated)
                {
                    ProxyState.OnKtRemove(fkt.Ct.sicctTerminalname, adapterIp);
                }
                else
                {               
                    ProxyState.OnKtAdd(fkt.Ct.sicctTerminalname, adapterIp);
                }
            }
        }
        /// <summary>
        /// Chooses the branch from the TCP manager only. After stopping, OnKtRemove is called with
        /// null for both the terminal and the IP; starting does not call OnKtAdd.
        /// </summary>
        private void changeWorkerState()
        {
            if(tcpProxyManager.IsRunning == true)
            {
                tcpProxyManager.Stop();
                udpProxyManager.Stop();
                ProxyState.OnKtRemove(null, null);
            }
            else
            {
                tcpProxyManager.Start();
                udpProxyManager.Start();
            }          
        }
        /// <summary>
        /// Needs exactly one marked MAC, because datasetMarked.First() throws on an empty list. It
        /// collects the in-use adapter IPs, rebuilds netAdapterList from them and then turns each
        /// of the terminal's entries into a dialog row.
        /// </summary>
        private void openConnection()
        {
            var fktcurrent = fkts.Where(k => k.Ct.macAddress == datasetMarked.First()).FirstOrDefault();           
            
            if (fktcurrent != null)
            {
                List<string> usingips = new List<string>();
                var fktothers = fkts.Where(s => s != fktcurrent);
                foreach (var otherKT in fktothers)
                {
                    foreach (var portother in otherKT.Proxy)
                    {
                        // Collects the adapter IPs of BRIRENEX adapters already used by other
                        // terminals and by connectors. The current terminal is left out of this,
                        // so its own adapters are not collected.
                        if (portother.adapter != null && portother.adapter.Contains("BRIRENEX")) usingips.Add(portother.adapterIpAddress);
                    }
                }
                // Connector entries from ProxyCnList are scanned with the same BRIRENEX filter, so
                // the IPs they use are added to the list as well.
                var kns = ProxyCnList.Get();
                foreach (var kn in kns)
                {
                    foreach (var portother in kn.Proxy)
                    {
                        if (portother.adapter != null && portother.adapter.Contains("BRIRENEX")) usingips.Add(portother.adapterIpAddress);
                    }
                }
                // The dialog's options, the allowed check below and the lookups at submit time all
                // use this new list.
                netAdapterList = NetworkAdapter.GetActiveAdapters(usingips);
                var allowedAdapter = netAdapterList.Select(a => a.adapterId).ToList();

                netAdapter = [];
                foreach (var portCurrent in fktcurrent.Proxy)
                {
                    // Entries whose adapter is allowed are copied as they are; any other entry,
                    // including one with a null adapter, gets the first listed adapter but keeps
                    // its connector IP and activation. For example, with adapters A and B where
                    // only A is allowed, the rows become A and the first allowed adapter. At least
                    // one active adapter must exist, or First() throws.
                    if (allowedAdapter.Contains(portCurrent.adapter))
                    {
                        netAdapter.Add(new ProxyKt()
                        {
                            adapter = portCurrent.adapter,
                            adapterDescription = portCurrent.adapterDescription,
                            adapterIpAddress = portCurrent.adapterIpAddress,
                            konIpAddress = portCurrent.konIpAddress,
                            activated = portCurrent.activated
                        });
                    }
                    else
                    {
                        netAdapter.Add(new ProxyKt()
                        {     
                            adapter = netAdapterList.First().adapterId,
                            adapterDescription = netAdapterList.First().description,
                            adapterIpAddress = netAdapterList.First().ipAddress.ToString(),
                            konIpAddress = portCurrent.konIpAddress,
                            activated = portCurrent.activated
                        });
                    }
                }
                Verbindungstitel = "Verbindung für " + fktcurrent.Ct.sicctTerminalname;
                this.ModalDialog.Open("modal-dialog-scrollable");
            }
        }
        /// <summary>
        /// Tries ports upward from standardPort and skips any port that another terminal, matched
        /// by name, already uses on the same adapter. For example, if others use 4742 and 4743 on
        /// adapter X, the result is 4744; a use of 4742 on adapter Y does not block X, and the
        /// terminal's own entries are ignored.
        /// </summary>
        private int getNextProxyPort(string adapter, string devicename)
        {
            int searchport = standardPort;
            while (true)
            {
                var portused = fkts.Where(d=>d.Ct.sicctTerminalname!=devicename)
                    .Select(p => p.Proxy
                    .Any(a => a.adapter == adapter && a.adapterPort == searchport)
                    );
                if (portused.Any(p=>p==true)) searchport++;
                else break; 
            }
            return searchport;
        }

        /// <summary>
        /// Checks the rows, then rewrites every entry of the marked terminal in dialog order,
        /// reactivates those that were active and drops any surplus entries.
        /// </summary>
        private async Task ConnectionSubmit()
        {
            var fktcurrent = fkts.Where(k => k.Ct.macAddress == datasetMarked.First()).FirstOrDefault();
            if (fktcurrent != null)
            {
                // Fewer groups than rows means a repeated adapter. For example, rows X, X and kein
                // give 2 groups for 3 rows, so the error is shown and the dialog stays open; two
                // "kein" rows also count as duplicates.
                var grp = netAdapter.GroupBy(p => p.adapter).Count();
                if (grp < netAdapter.Count)
                {
                    errorOutput = "Mindestens zwei Adpatereinträge sind gleich. Bitte übernehmen Sie unterschiedliche Adaptereinträge.";
                    return;
                }
                this.ModalDialog.Close();
                // Removes all of this terminal's entries from ProxyState before the rewrite; a
                // null adapter IP here covers the whole terminal.
                ProxyState.OnKtRemove(fktcurrent.Ct.sicctTerminalname, null);

                foreach (var proxy in netAdapter)
                {
                    // A "kein" row is cleared, deactivated and stored at its index without a port
                    // or reactivation.
                    if (proxy.adapter == "kein")
                    {
                        proxy.adapter = null;
                        proxy.adapterDescription = "";
                        proxy.adapterIpAddress = "";
                        proxy.adapterPort = 0;
                        proxy.activated = false;
                        proxy.konIpAddress = null;
                        proxy.tunnel = false;
                        //sonderfall kein
                        fkts = ProxyCtList.ChangeAdapter(fktcurrent.Ct.sicctTerminalname, netAdapter.IndexOf(proxy), proxy);
                        continue;
                    }

                    bool activ = proxy.activated;
                                       
                    // The tuple is a value type, so if no adapter matches, FirstOrDefault yields a
                    // default tuple and the description and IP become null rather than throwing.
                    var netadapter = netAdapterList.Where(n => n.adapterId == proxy.adapter).FirstOrDefault();
                    proxy.adapterDescription = netadapter.description;
                    proxy.adapterIpAddress = netadapter.ipAddress?.ToString();
                    // The port is chosen again on every submit, so an earlier manual port edit on
                    // this entry is replaced by the lowest free port.
                    proxy.adapterPort = getNextProxyPort(proxy.adapter, fktcurrent.Ct.sicctTerminalname);
                    proxy.activated = false;
                    proxy.tunnel = false;
                    proxy.tunnel443 = false;

                    // The index of the row in netAdapter is the position overwritten in the
                    // terminal's list, and the returned list becomes the new fkts.
                    fkts = ProxyCtList.ChangeAdapter(fktcurrent.Ct.sicctTerminalname, netAdapter.IndexOf(proxy), proxy);

                    // A row that was activated is switched on again with its new adapter IP after
                    // a one-second wait; the wait runs once per activated row.
                    if (activ)
                    {
                        await Task.Delay(1000);
                        ProxyState.OnKtAdd(fktcurrent.Ct.sicctTerminalname, proxy.adapterIpAddress);
                    }
                }
               
                //entferne niciht benutzte adapter
                for(var count = fktcurrent.Proxy.Count; count > netAdapter.Count; count--)
                {
                    // Runs once for each entry that fktcurrent.Proxy holds beyond
                    // netAdapter.Count. For example, 3 stored entries and 2 submitted rows lead to
                    // one call, which drops the last entry.
                    ProxyCtList.RemoveLastAdapter(fktcurrent.Ct.sicctTerminalname);
                }
            }
        }
        private void addConnection()
        {
            // A new row starts on the first listed adapter with all other fields at their
            // defaults; an empty netAdapterList makes First() throw.
            netAdapter.Add(new ProxyKt() { adapter = netAdapterList.Select(a => a.adapterId).First()});           
        }
        private void remConnection()
        {
            // Keeps at least one row, so the dialog never shows an empty list.
            if(netAdapter.Count > 1)
                netAdapter.RemoveAt(netAdapter.Count-1);
        }
        private void ResetErrorOutput()
        {
            errorOutput = null;
        }

        /// <summary>
        /// Key "terminalname|adapter" of the one port cell that is in edit mode, or null when no
        /// cell is.
        /// </summary>
        string porteditable;
        private void portClickEvent(string name, MouseEventArgs ev)
        {
            // A plain click does nothing here; only a Ctrl+click switches the cell to an input.
            if(ev.CtrlKey)
                porteditable = name;
        }
        private void portKeyEvent(KeyboardEventArgs ev)
        {           
            // Enter clears the key, so the cell shows plain text again; the keypress reaches the
            // cell's handler from the input inside it.
            if (ev.Key == "Enter")
                porteditable = null;
        
        }
        /// <summary>
        /// Builds semicolon-separated text with the same 10 columns as the table and repeats the
        /// terminal fields on every entry line instead of spanning them, then hands the text to
        /// navigator.clipboard.writeText through JS interop.
        /// </summary>
        private async Task copySite()
        {
            string output = "Gerätename;KT-IP;KT-Port;Adapter;Adapter-Beschreibung;Adapter-IP;Adapter-Port;Konnektor/BRIRENEX-IP;Tunnel;Aktivierungsstatus";
            output += Environment.NewLine;

            foreach (var kt in fkts)
            {
                foreach (var proxys in kt.Proxy)
                {
                    output += $"{kt.Ct.sicctTerminalname};{kt.Ct.ipAddress};{kt.Ct.tcpPort};{proxys.adapter};{proxys.adapterDescription};{proxys.adapterIpAddress};{proxys.adapterPort};{proxys.konIpAddress};{(proxys.tunnel || proxys.tunnel443 ? "Aktiv" : "Nicht aktiv")};{(proxys.activated ? "Aktiviert" : "Deaktiviert")}";
                    // Adds a line break after every line except the last entry of the last
                    // terminal. For example, terminals with 2 and 1 entries give 3 data lines with
                    // two breaks between them.
                    if (kt != fkts.Last() || proxys != kt.Proxy.Last())
                           output += Environment.NewLine;
                }
            }   
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", output);
        }
        #endregion
    }
}
