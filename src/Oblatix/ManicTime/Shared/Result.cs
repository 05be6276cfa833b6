namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A value an operation gives back; HasValue is false when it found nothing.
/// </summary>
public record Result<T>(T Value)
{
    public bool HasValue => Value is not null;
}
