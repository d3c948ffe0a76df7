/// <summary>
/// None is a trial (stored as "none"); PlainText is a licence name and key.
/// </summary>
internal enum LicenseType
{
    None,
    PlainText
}
