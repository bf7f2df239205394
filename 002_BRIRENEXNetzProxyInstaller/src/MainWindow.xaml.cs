/*
 * Code-behind of the installer window. It fills in a default target folder and lets the user pick
 * another one. Each button handler reads the trimmed path, creates a new Installer bound to the
 * window's text-box log and awaits one operation. Exceptions from that operation are logged and
 * shown in an error box, so they do not escape the async void handlers.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BRIRENEX.NetzProxy.Installer;

public partial class MainWindow : Window
{
    /// <summary>
    /// A single TLog instance is shared by every Installer the handlers create, so all output lands
    /// in one text box.
    /// </summary>
    private TLog _Log;
    /// <summary>
    /// Passed to Install as the upper limit on how many configuration files are handed to the
    /// service executable.
    /// </summary>
    private int countOfConfigs;

    // Name der Ressourcendatei
    private string resourceName = "BRIRENEX.NetzProxy.zip";
    /// <summary>
    /// This name also serves as the name of the program firewall rule that Installer creates and
    /// removes.
    /// </summary>
    private string serviceName = "Contoso BRIRENEX.NetzProxy Service";
    private string serviceDescription = "Proxy für lokale eHealth Kartenterminals und Konnektoren zur Anbindung and das BRIRENEX";

    public MainWindow()
    {
        InitializeComponent();
        _Log = new TLog(TxtLog);

        string programFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // Default target is a BRIRENEX.NetzProxy folder under Program Files, which the user can change.
        TxtTargetPath.Text = Path.Combine(programFilesDir, "BRIRENEX.NetzProxy");
    }

    private void BtnBrowseTarget_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Zielverzeichnis für die Installation auswählen" };
        // ShowDialog returns bool?, so only an explicit true changes the path, and cancelling
        // keeps the current one.
        if (dialog.ShowDialog() == true)
        {
            TxtTargetPath.Text = dialog.FolderName;
        }
    }

    private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
    {
        // Blocks any typed text that contains a non-digit: "12" passes, while "1a" is rejected.
        Regex regex = new Regex("[^0-9]+");
        e.Handled = regex.IsMatch(e.Text);
    }

    private async void BtnStop_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string targetDir = TxtTargetPath.Text.Trim();

            Installer installer = new Installer(_Log);
            await installer.Stop(targetDir);
        }
        catch (Exception ex)
        {
            _Log.Log("FEHLER: " + ex.Message);
            MessageBox.Show("Fehler beim Stoppen:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnStart_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string targetDir = TxtTargetPath.Text.Trim();

            Installer installer = new Installer(_Log);
            await installer.Start(targetDir);
        }
        catch (Exception ex)
        {
            _Log.Log("FEHLER: " + ex.Message);
            MessageBox.Show("Fehler beim Starten:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnUninstall_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string targetDir = TxtTargetPath.Text.Trim();

            Installer installer = new Installer(_Log);
            await installer.Uninstall(targetDir, serviceName);
        }
        catch (Exception ex)
        {
            _Log.Log("FEHLER: " + ex.Message);
            MessageBox.Show("Fehler bei der Deinstallation:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnInstall_Click(object sender, RoutedEventArgs e)
    {
        // Only Install checks for an empty path; the other handlers pass the path on unchecked and
        // fail inside Installer when no executable is found there.
        string targetDir = TxtTargetPath.Text.Trim();
        if (string.IsNullOrEmpty(targetDir))
        {
            MessageBox.Show("Bitte wählen Sie ein gültiges Zielverzeichnis aus.", "Dienst installieren", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            Installer installer = new Installer(_Log);
            await installer.Install(targetDir, countOfConfigs, resourceName, serviceName, serviceDescription);
        }
        catch (Exception ex)
        {
            _Log.Log("FEHLER: " + ex.Message);
            MessageBox.Show("Fehler bei der Installation:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
