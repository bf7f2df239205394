/*
 * Maps a server ID or an endpoint's MAC address to a provider's plain-text name, and falls back to
 * the unknown name when nothing matches. Both lookups compare against the constants below, and the
 * getters expose the same names so callers can compare results against them.
 */
namespace BRIRENEX.APP.Data;

internal class MACAddress
{
    #region Konstanten
    /// <summary>
    /// Prefixes are kept in lower case because GetProviderFromMac lowercases its input before
    /// comparing, so an upper-case constant would never match.
    /// </summary>
    static readonly string _orgamac = "00:0d:f8";
    static readonly string _st1506mac = "00:1b:b5";
    static readonly string _gt900mac = "00:25:0e";

    static readonly string _orgaid = "INGHC";
    static readonly string _st1506id = "DECHY";
    static readonly string _gt900id = "GERTE";

    static readonly string _providerUnknown = "Unbekannt";
    static readonly string _providerWorldline = "Worldline Healthcare GmbH";
    static readonly string _providerCherry = "Cherry Digital Health GmbH";
    static readonly string _providerGermanTelematics = "German Telematics GmbH";
    #endregion Konstanten

    /// <summary>
    /// Gibt den jeweiligen Provider (in Klartext) zur Server-ID zurück. Ohne Treffer wird "Unbekannt" geliefert.
    /// </summary>
    public static string GetProviderFromId(string providerid)
    {
        string _res = _providerUnknown;
        // The ID must match exactly and case matters, so "inghc" gives the unknown name.
        if (providerid == _orgaid)
            _res = _providerWorldline;
        else if (providerid == _gt900id)
            _res = _providerGermanTelematics;
        else if (providerid == _st1506id)
            _res = _providerCherry;
        return _res;
    }

    /// <summary>
    /// Gibt den jeweiligen Provider (in Klartext) zur MAC-Adresse eines Endpoints zurück. Ohne Treffer wird "Unbekannt" geliefert.
    /// </summary>
    public static string GetProviderFromMac(string macAddress)
    {
        string _res = _providerUnknown;
        // "00:0D:F8:12:34:56" matches the first prefix after lowercasing, but "00-0d-f8-…" does
        // not, and a null address throws here.
        if (macAddress.ToLower().StartsWith(_orgamac))
            _res = _providerWorldline;
        else if (macAddress.ToLower().StartsWith(_gt900mac))
            _res = _providerGermanTelematics;
        else if (macAddress.ToLower().StartsWith(_st1506mac))
            _res = _providerCherry;        
        return _res;
    }

    public static string getProviderUnknown() => _providerUnknown;
    public static string getProviderCherry() => _providerCherry;
    public static string getProviderGermanTelematics() => _providerGermanTelematics;
    public static string getProviderWorldline() => _providerWorldline;
}
