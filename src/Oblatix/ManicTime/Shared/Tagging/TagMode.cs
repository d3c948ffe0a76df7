namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>Adds the source's tags the target lacks; removes none of the target's.</summary>
    UpdateOnly
}
