namespace BRIRENEX.NetzProxy.Views;

/// <summary>
/// Ein WireGuard-Subnetz im BRIRENEX mit seinen freien Plätzen und der gewählten Anzahl
/// Konfigurationen, die geholt werden sollen.
/// </summary>
public class WireGuardSubnet
{
    public string subnet { get; set; } = "";
    public int count { get; set; }
    public int countFreeConfigs { get; set; }
}
