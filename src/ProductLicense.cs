/// <summary>
/// Implements System.ComponentModel.License by holding a license key, product name and seat count
/// given at construction; all are read-only and Dispose has nothing to release.
/// </summary>
internal class ProductLicense : System.ComponentModel.License
{
    private readonly string _licenseKey;
    private readonly int _seats;
    private readonly string _productName;

    public ProductLicense(string licenseKey, int seats, string productName)
    {
        _licenseKey = licenseKey;
        _seats = seats;
        _productName = productName;
    }

    public override string LicenseKey => _licenseKey;

    public string ProductName => _productName;

    public int Seats => _seats;

    public override void Dispose()
    {
    }
}
