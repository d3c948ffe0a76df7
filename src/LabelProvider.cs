/// <summary>
/// Returns the same fixed label string on every call, with no state or inputs.
/// </summary>
internal class LabelProvider
{
    public string GetLabel()
    {
        return "legacylicense";
    }
}
