namespace BRANEREL.GamePanel.Licensing;

/// <summary>La licence en vigueur, telle que la voient les autres services (implémentée par LicenseManager).</summary>
public interface ILicenseService
{
    LicenseInfo Current { get; }

    bool Has(string feature);
}
