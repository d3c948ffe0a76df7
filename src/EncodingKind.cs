/// <summary>
/// Text form of an encrypted licence; EmailReportSettings stores it by member name.
/// </summary>
internal enum EncodingKind
{
    Base64,
    Hex
}
