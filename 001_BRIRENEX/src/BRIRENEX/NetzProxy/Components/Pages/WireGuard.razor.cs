using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using BRIRENEX.NetzProxy.Installer;
using BRIRENEX.NetzProxy.Services;
using BRIRENEX.NetzProxy.Views;

namespace BRIRENEX.NetzProxy.Components.Pages
{
    /// <summary>
    /// Überblick über die WireGuard-Installation des Computers: Schnittstellen
    /// aktivieren, deaktivieren, importieren, löschen und Konfigurationen vom BRIRENEX holen.
    /// </summary>
    public partial class WireGuard : ComponentBase, IDisposable
    {
        [Inject]
        private NavigationManager navigationManager { get; set; } = default!;

        private bool wireGuardInstalled; // WireGuard ist auf diesem Computer eingerichtet
        private bool isAdmin;
        private List<string> schnittstellen = new List<string>();
        private bool profileVollstaendig = true; // Namen sind ohne Administratorrechte nicht vollständig
        private List<string> datasetMarked = new List<string>();
        private Dictionary<string, WireGuardStatus> statusListe = new Dictionary<string, WireGuardStatus>();
        /// <summary>
        /// Cancelled in Dispose to end the 5-second refresh loop. The loop never starts if
        /// cancellation comes during the first refresh.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        // Import einer Konfigurationsdatei
        private const long maxProfileSize = 256 * 1024;
        private string? importName;
        private string? importConfigText;
        private WireGuardConfigurationDetails? importDetails;
        private string? importError;
        private ModalDialog ImportDialog { get; set; } = default!;

        // Löschen
        private string? deleteName;
        private ModalDialog DeleteDialog { get; set; } = default!;

        private string? errorOutput;
        /// <summary>
        /// While this is set, every switch is disabled, so only one activate or deactivate runs at
        /// a time.
        /// </summary>
        private string? busyName; // Schnittstelle, für die gerade ein Kommando läuft
        private int switchVersion; // Versionszähler des Aktivierungsschalters
        private int importVersion; // Versionszähler, mit dem die Dateiauswahl zurückgesetzt wird

        // BRIRENEX
        private string BrirenexApiDialogStatus = "AskForSubnets";
        private ModalDialog BrirenexApiDialog { get; set; } = default!;
        private string BrirenexUrl = "";
        private string BrirenexUser = "";
        private string BrirenexPassword = "";
        private string? BrirenexApiError;
        private string? BrirenexApiMessage;
        /// <summary>
        /// Counts go back to 0 after each fetch, which hides the fetch button.
        /// </summary>
        private List<WireGuardSubnet> BrirenexSubnets = new List<WireGuardSubnet>();
    }
}
