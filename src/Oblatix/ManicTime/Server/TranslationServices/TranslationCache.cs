namespace Oblatix.ManicTime.Server.TranslationServices;

/// <summary>
/// Translated UI texts by key.
/// </summary>
public record Translation(IReadOnlyDictionary<string, string> Mapper);

/// <summary>
/// No translations are shipped: the translation is empty, so callers use their built-in English
/// texts, whatever the flag.
/// </summary>
public class TranslationCache
{
    private static readonly Translation Empty = new(new Dictionary<string, string>());

    public Task<Translation> GetTranslationAsync(bool reload, CancellationToken cancellationToken) => Task.FromResult(Empty);
}
