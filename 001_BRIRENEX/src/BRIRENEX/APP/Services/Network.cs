namespace BRIRENEX.APP.Services;

public static class Network
{
    /// <summary>
    /// True nur für eine vollständige IPv4-Adresse in Punktschreibweise, z.B. "192.168.1.10".
    /// Null, leere und unvollständige Eingaben ("192.168.1") ergeben false.
    /// </summary>
    public static bool IsIpAddress(string? ipAddress)
    {
        var parts = ipAddress?.Split('.');
        return parts?.Length == 4 && parts.All(p => p.Length is > 0 and <= 3 && p.All(char.IsAsciiDigit) && int.Parse(p) <= 255);
    }
}
