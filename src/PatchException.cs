namespace Launcher;

/// <summary>
/// Thrown when no usable content pack can be had.
/// </summary>
internal sealed class PatchException : Exception
{
    public PatchException(string message) : base(message) { }
}
