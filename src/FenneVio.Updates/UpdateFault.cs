/*
 * Exception carrying a short fault code, with the same generic message every time.
 */
namespace FenneVio.Updates;

public sealed class UpdateFault(string code) : Exception("Windows update could not be verified.")
{
    public string Code { get; } = code;
}
