using System.Text;

namespace BRIRENEX.UsbProxy.Services;

/// <summary>
/// Statische Hilfsklasse zum Parsen von WireGuard-Konfigurationsdateien (.conf).
/// Format gemäß WireGuard-Spezifikation mit [Interface] und [Peer] Abschnitten.
/// </summary>
public static class WireGuardConfigParser
{
    /// <summary>
    /// Parst eine WireGuard-Konfiguration und liefert GENAU EINEN Peer:
    /// - Zuerst den ersten [Peer]-Block,
    /// - plus die Felder aus dem [Interface]-Abschnitt.
    /// 
    /// Wird kein [Peer]-Abschnitt gefunden, werden nur die Interface-Daten geliefert.
    /// </summary>
    public static NetzProxy.WireGuardConfigurationDetails ParseSingle(string konfigText)
    {
        var peers = ParsePerPeer(konfigText);

        if (peers.Count > 0)
        {
            // Ersten gefundenen Eintrag zurückgeben
            return peers[0];
        }

        // Reached only for blank input or a parse exception. Input without [Peer] still yields one
        // entry with the Interface data.
        NetzProxy.Log.Warning("WireGuard", "Keine gültigen Peer- oder Interface-Daten gefunden.");
        return new NetzProxy.WireGuardConfigurationDetails();
    }

    /// <summary>
    /// Parst eine WireGuard-Konfiguration und erstellt für JEDEN [Peer]-Block
    /// ein separates <see cref="NetzProxy.WireGuardConfigurationDetails"/>-Objekt,
    /// das die [Interface]-Parameter enthält.
    /// 
    /// Zeilen vor dem ersten expliziten [Interface] oder [Peer] werden als 
    /// Interface-Daten interpretiert (für maximale Toleranz bei fehlenden Abschnittsüberschriften).
    /// 
    /// Bei einer Konfiguration ohne [Peer] wird genau ein Eintrag mit Interface-
    /// und vollständig leerem Peer-Feldsatz zurückgegeben.
    /// </summary>
    public static List<NetzProxy.WireGuardConfigurationDetails> ParsePerPeer(string konfigText)
    {
        var results = new List<NetzProxy.WireGuardConfigurationDetails>();

        // Blank or null text returns an empty list, not the single Interface-only entry.
        if (string.IsNullOrWhiteSpace(konfigText))
        {
            NetzProxy.Log.Warning("WireGuard", "Leerer oder NULL-Konfigurationstext übergeben.");
            return results;
        }

        // Any exception is logged, and whatever is already in results is returned, which can be a
        // partial list.
        try
        {
            var interfaceDetails = new NetzProxy.WireGuardConfigurationDetails();
            var interfaceExtras = interfaceDetails.ExtraInterfaceFields;

            // Peer-Sammelstruktur: jeder Eintrag enthält seine Peer-Felder + Zusatzfelder
            var peerBlocks = new List<(Dictionary<string, string> Felder, Dictionary<string, string> Extras)>();

            Dictionary<string, string>? aktuelleFelder = null;
            Dictionary<string, string>? aktuelleExtras = null;
            string? aktuellerAbschnitt = null;

            // Dateiinhalt zeilenweise verarbeiten
            using var reader = new StringReader(konfigText);
            string? zeile;
            while ((zeile = reader.ReadLine()) != null)
            {
                // BOM am Beginning der Datei entfernen (UTF-8 BOM = U+FEFF)
                if (zeile.Length > 0 && zeile[0] == '\uFEFF')
                {
                    // The BOM is checked on every line, not just the first. Only one leading
                    // U+FEFF is removed.
                    zeile = zeile.Substring(1);
                }

                var trimmt = zeile.Trim();

                // Leere Zeilen oder Kommentarzeilen überspringen
                if (string.IsNullOrEmpty(trimmt) || trimmt.StartsWith("#") || trimmt.StartsWith(";"))
                {
                    continue;
                }

                // Abschnittsüberschrift: [Interface] oder [Peer]
                if (trimmt.StartsWith("[") && trimmt.EndsWith("]"))
                {
                    // The header name is trimmed and compared case-insensitively, so "[ peer ]"
                    // also opens a peer block.
                    aktuellerAbschnitt = trimmt.Substring(1, trimmt.Length - 2).Trim();

                    if (aktuellerAbschnitt.Equals("peer", StringComparison.OrdinalIgnoreCase))
                    {
                        // Neuer Peer-Block: eigenes Felder-Dictionary + eigener Extra-Block
                        aktuelleFelder = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        aktuelleExtras = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // The block is registered before it is filled. Later key lines write into
                        // these same dictionaries through aktuelleFelder and aktuelleExtras.
                        peerBlocks.Add((aktuelleFelder, aktuelleExtras));
                    }
                    else if (aktuellerAbschnitt.Equals("interface", StringComparison.OrdinalIgnoreCase))
                    {
                        // Interface-Daten: direkt in interfaceDetails zurückschreiben
                        aktuelleFelder = null;
                        // A later [Interface] section writes into the same interfaceDetails. Its
                        // values overwrite earlier ones and reach every peer, because they are
                        // copied only after the whole text is read.
                        aktuelleExtras = null;
                    }
                    else
                    {
                        NetzProxy.Log.Warning("WireGuard", $"Unbekannter Abschnitt '{aktuellerAbschnitt}' wird ignoriert.");
                        // The section name stays set to the unknown name, so its key lines match
                        // neither branch below and are dropped without a further warning.
                        aktuelleFelder = null;
                        aktuelleExtras = null;
                    }

                    continue;
                }

                // Schlüssel/Wert-Paar parsen
                var istGleichheitszeichen = trimmt.IndexOf('=');
                // Values of 0 or below cover both a missing '=' and a line that starts with '='.
                if (istGleichheitszeichen <= 0)
                {
                    NetzProxy.Log.Warning("WireGuard", $"Zeile ohne gültiges Schlüssel/Wert-Paar ignoriert: '{zeile}'.");
                    continue;
                }

                var schluessel = trimmt.Substring(0, istGleichheitszeichen).Trim();
                // The value is everything after the first '=', so Base64 padding survives:
                // "PublicKey = abc=" gives key "PublicKey" and value "abc=".
                var wert = trimmt.Substring(istGleichheitszeichen + 1).Trim();

                if (string.IsNullOrEmpty(schluessel))
                {
                    NetzProxy.Log.Warning("WireGuard", $"Leerer Schlüssel in Zeile ignoriert: '{zeile}'.");
                    continue;
                }

                // Wenn kein Abschnitt vorher explizit definiert wurde (z.B. Fall mit nur Interface),
                // interpretieren wir Felder als Interface.
                if (aktuellerAbschnitt == null)
                {
                    NetzProxy.Log.Warning("WireGuard", $"Schlüssel/Wert ohne Abschnitt, wird als [Interface] interpretiert: '{schluessel}'.");
                    // From here on, keys without a header count as Interface until the first
                    // header replaces this value.
                    aktuellerAbschnitt = "interface";
                }

                // Wert aufbereiten: Kommentare nach Wert entfernen
                var bereinigterWert = EntferneInlineKommentar(wert);

                // Wert in Anführungszeichen entfernen falls vorhanden
                bereinigterWert = EntferneAnfuehrungszeichen(bereinigterWert);

                if (aktuellerAbschnitt.Equals("interface", StringComparison.OrdinalIgnoreCase))
                {
                    WendeInterfaceSchluesselAn(interfaceDetails, interfaceExtras, schluessel, bereinigterWert);
                }
                else if (aktuellerAbschnitt.Equals("peer", StringComparison.OrdinalIgnoreCase)
                    && aktuelleFelder != null && aktuelleExtras != null)
                {
                    WendePeerSchluesselAn(aktuelleFelder, aktuelleExtras, schluessel, bereinigterWert);
                }
            }

            // ---------------------------------------------------------------
            // Ergebnisverarbeitung: Mindestens GENAU EIN Peer immer zurückgeben
            // ---------------------------------------------------------------

            if (peerBlocks.Count == 0)
            {
                // Keine [Peer]-Definition gefunden: Interface-Daten als einzelnen Eintrag mit leeren Peer-Feldern
                var leererPeer = new NetzProxy.WireGuardConfigurationDetails
                {
                    Address = interfaceDetails.Address,
                    ListenPort = interfaceDetails.ListenPort,
                    PrivateKey = interfaceDetails.PrivateKey,
                    DNS = interfaceDetails.DNS,
                    MTU = interfaceDetails.MTU
                };

                foreach (var kvp in interfaceExtras)
                {
                    leererPeer.ExtraInterfaceFields[kvp.Key] = kvp.Value;
                }

                results.Add(leererPeer);
                return results;
            }

            // Für jeden [Peer]-Block (inkl. mehrfach vorkommender Peers) einen Eintrag erzeugen
            foreach (var peerBlock in peerBlocks)
            {
                var peerFelder = peerBlock.Felder;
                var peerExtras = peerBlock.Extras;

                var ergebnis = new NetzProxy.WireGuardConfigurationDetails
                {
                    Address = interfaceDetails.Address,
                    ListenPort = interfaceDetails.ListenPort,
                    PrivateKey = interfaceDetails.PrivateKey,
                    DNS = interfaceDetails.DNS,
                    MTU = interfaceDetails.MTU
                };

                // Interface-Zusatzfelder in jeden Peer kopieren
                foreach (var kvp in interfaceExtras)
                {
                    ergebnis.ExtraInterfaceFields[kvp.Key] = kvp.Value;
                }

                // Peer-Felder direkt zuweisen
                FuellenPeerDetails(ergebnis, peerFelder, peerExtras);

                results.Add(ergebnis);
            }

            return results;
        }
        catch (Exception ex)
        {
            NetzProxy.Log.Error("WireGuard", $"Unerwarteter Fehler beim Parsen der Konfiguration: {ex.Message}");
            return results;
        }
    }

    /// <summary>
    /// Erstellt eine WireGuard-.conf-Datei aus den in
    /// <see cref="NetzProxy.WireGuardConfigurationDetails"/> hinterlegten Werten.
    /// Bekannte Felder (Interface/Peer) werden aus den jeweiligen Properties
    /// geschrieben, während alle unbekannten Felder aus
    /// <see cref="NetzProxy.WireGuardConfigurationDetails.ExtraInterfaceFields"/> und
    /// <see cref="NetzProxy.WireGuardConfigurationDetails.ExtraPeerFields"/> unverändert
    /// übernommen werden (Vorwärtskompatibilität).
    /// </summary>
    public static string ToConf(NetzProxy.WireGuardConfigurationDetails details)
    {
        var sb = new StringBuilder();

        // The [Interface] header is always written, even when every Interface field is empty.
        sb.AppendLine("[Interface]");

        if (!string.IsNullOrWhiteSpace(details.Address))
            sb.AppendLine($"Address = {details.Address}");
        if (details.ListenPort != null)
            sb.AppendLine($"ListenPort = {details.ListenPort}");
        if (!string.IsNullOrWhiteSpace(details.PrivateKey))
            sb.AppendLine($"PrivateKey = {details.PrivateKey}");
        if (!string.IsNullOrWhiteSpace(details.DNS))
            sb.AppendLine($"DNS = {details.DNS}");
        if (details.MTU != null)
            sb.AppendLine($"MTU = {details.MTU}");

        // Unbekannte Interface-Felder unverändert anfügen
        foreach (var kvp in details.ExtraInterfaceFields.OrderBy(z => z.Key, StringComparer.OrdinalIgnoreCase))
        {
            sb.AppendLine($"{kvp.Key} = {kvp.Value}");
        }

        // Peer-Block nur schreiben, wenn sinnvolle Werte vorhanden sind
        var hatPeer = !string.IsNullOrWhiteSpace(details.PublicKey)
                  || !string.IsNullOrWhiteSpace(details.PresharedKey)
                  || details.AllowedIPs.Any()
                  || !string.IsNullOrWhiteSpace(details.Endpoint)
                  || details.PersistentKeepalive != null
                  || details.ExtraPeerFields.Any();

        // Peer values that are all empty or whitespace produce no [Peer] section at all.
        if (hatPeer)
        {
            sb.AppendLine();
            sb.AppendLine("[Peer]");

            if (!string.IsNullOrWhiteSpace(details.PublicKey))
                sb.AppendLine($"PublicKey = {details.PublicKey}");
            if (!string.IsNullOrWhiteSpace(details.PresharedKey))
                sb.AppendLine($"PresharedKey = {details.PresharedKey}");
            if (details.AllowedIPs.Any())
                sb.AppendLine($"AllowedIPs = {string.Join(", ", details.AllowedIPs)}");
            if (!string.IsNullOrWhiteSpace(details.Endpoint))
                sb.AppendLine($"Endpoint = {details.Endpoint}");
            if (details.PersistentKeepalive != null)
                sb.AppendLine($"PersistentKeepalive = {details.PersistentKeepalive}");

            // Unbekannte Peer-Felder unverändert anfügen
            foreach (var kvp in details.ExtraPeerFields.OrderBy(z => z.Key, StringComparer.OrdinalIgnoreCase))
            {
                sb.AppendLine($"{kvp.Key} = {kvp.Value}");
            }
        }

        return sb.ToString();
    }

    // -----------------------------------------------------------------------
    // Private Hilfsmethoden
    // -----------------------------------------------------------------------

    private static string EntferneInlineKommentar(string wert)
    {
        // Prüfe auf Kommentarzeichen nach Wert: nur '#', denn ';' trennt z.B. in PostUp Befehle
        var kommentarIndex = wert.IndexOf('#');

        if (kommentarIndex >= 0)
        {
            wert = wert.Substring(0, kommentarIndex);
        }

        return wert.Trim();
    }

    private static string EntferneAnfuehrungszeichen(string wert)
    {
        if (string.IsNullOrEmpty(wert))
            return wert;

        // Only one pair of surrounding quotes is removed, and the inside is trimmed: "\" abc \""
        // becomes "abc". A single quote character is left unchanged.
        if (wert.Length >= 2 && wert[0] == '"' && wert[wert.Length - 1] == '"')
        {
            return wert.Substring(1, wert.Length - 2).Trim();
        }

        return wert;
    }

    /// <summary>
    /// Wendet bekannte Interface-Schlüssel auf die Interface-Details an.
    /// Unbekannte Schlüssel mit nicht-leeren Werten werden in <paramref name="zusatzfelder"/>
    /// unter dem ursprünglichen Schlüsselnamen (Original-Case) abgelegt.
    /// </summary>
    private static void WendeInterfaceSchluesselAn(
        NetzProxy.WireGuardConfigurationDetails interfaceDetails,
        Dictionary<string, string> zusatzfelder,
        string schluessel,
        string wert)
    {
        // Keys are matched case-insensitively. For a repeated key the last line wins.
        switch (schluessel.ToLowerInvariant())
        {
            case "address":
                // An empty value resets the field to null, erasing an earlier Address line.
                interfaceDetails.Address = string.IsNullOrWhiteSpace(wert) ? null : wert;
                break;
            case "listenport":
                // An unparsable port keeps the previous value. There is no range check, so 0 or
                // 70000 are accepted.
                if (int.TryParse(wert, out int port))
                    interfaceDetails.ListenPort = port;
                else
                    NetzProxy.Log.Warning("WireGuard", $"Ungültiger ListenPort-Wert '{wert}', wird ignoriert.");
                break;
            case "privatekey":
                interfaceDetails.PrivateKey = string.IsNullOrWhiteSpace(wert) ? null : wert;
                break;
            case "dns":
                interfaceDetails.DNS = string.IsNullOrWhiteSpace(wert) ? null : wert;
                break;
            case "mtu":
                if (int.TryParse(wert, out int mtu))
                    interfaceDetails.MTU = mtu;
                else
                    NetzProxy.Log.Warning("WireGuard", $"Ungültiger MTU-Wert '{wert}', wird ignoriert.");
                break;
            default:
                // Unbekanntes Feld: bewahren für spätere Re-Serialisierung
                if (!string.IsNullOrWhiteSpace(wert))
                {
                    zusatzfelder[schluessel] = wert;
                }
                break;
        }
    }

    /// <summary>
    /// Wendet bekannte Peer-Schlüssel auf die Sammelstruktur an.
    /// Unbekannte Schlüssel über <paramref name="zusatzfelder"/> übernehmen (für ToConf-Roundtrip).
    /// </summary>
    private static void WendePeerSchluesselAn(
        Dictionary<string, string> peerFelder,
        Dictionary<string, string> zusatzfelder,
        string schluessel,
        string wert)
    {
        var key = schluessel.ToLowerInvariant();
        // Known peer keys are stored in lower case, and even empty values are kept. A repeated key
        // in one block keeps the last value, except AllowedIPs, whose lines add up.
        if (key == "publickey" || key == "presharedkey" || key == "allowedips" ||
            key == "endpoint" || key == "persistentkeepalive")
        {
            // Nur bekannte Schlüssel ins Hauptdictionary ablegen
            peerFelder[key] = key == "allowedips" && peerFelder.TryGetValue(key, out var bisher) ? bisher + "," + wert : wert;
        }
        else
        {
            // Alle anderen Felder als Zusatzfeld bewahren (für Re-Serialisierung)
            if (!string.IsNullOrWhiteSpace(wert))
            {
                zusatzfelder[schluessel] = wert;
            }
        }
    }

    /// <summary>
    /// Übernimmt die gesammelten Peer-Felderdaten in ein bestehendes Details-Objekt.
    /// Unbekannte Peer-Felder werden aus <paramref name="zusatzfelder"/> übernommen.
    /// </summary>
    private static void FuellenPeerDetails(
        NetzProxy.WireGuardConfigurationDetails details,
        Dictionary<string, string> peerFelder,
        Dictionary<string, string> zusatzfelder)
    {
        if (peerFelder.TryGetValue("publickey", out string? pubKey))
            details.PublicKey = pubKey;
        if (peerFelder.TryGetValue("presharedkey", out string? presharedKey))
            details.PresharedKey = presharedKey;

        if (peerFelder.TryGetValue("allowedips", out string? allowedIps) && !string.IsNullOrWhiteSpace(allowedIps))
        {
            // AllowedIPs kann kommagetrennt sein, entferne Leerzeichen
            var ips = allowedIps.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(x => x.Trim())
                                .Where(x => x.Length > 0);
            details.AllowedIPs.AddRange(ips);
        }

        if (peerFelder.TryGetValue("endpoint", out string? endpoint))
            details.Endpoint = endpoint;

        if (peerFelder.TryGetValue("persistentkeepalive", out string? keepalive))
        {
            // A non-numeric or empty value leaves PersistentKeepalive unset.
            if (int.TryParse(keepalive, out int ka))
                details.PersistentKeepalive = ka;
            else
                NetzProxy.Log.Warning("WireGuard", $"Ungültiger PersistentKeepalive-Wert '{keepalive}', wird ignoriert.");
        }

        // Unbekannte Peer-Felder übernehmen (Original-Schlüsselnamen beibehalten)
        foreach (var kvp in zusatzfelder)
        {
            details.ExtraPeerFields[kvp.Key] = kvp.Value;
        }
    }
}
