namespace Oblatix.ManicTime.Server;

/// <summary>
/// Carries a message only, with no inner exception.
/// </summary>
public class OperationValidationException(string message) : Exception(message);
