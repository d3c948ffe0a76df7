namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

public record Change(int EntityId);
