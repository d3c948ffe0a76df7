namespace Oblatix.ManicTime.Server;

/// <summary>
/// Carries a message only, with no inner exception.
/// </summary>
public class NotFoundException(string message) : Exception(message);
