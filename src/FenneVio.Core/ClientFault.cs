/*
 * Exception carrying a machine-readable fault code and optional HTTP status beside its message.
 */
namespace FenneVio.Core;

public sealed class ClientFault : Exception
{
  public ClientFault(string code, string message, int? httpStatusCode = null) : base(message)
  {
    Code = code;
    HttpStatusCode = httpStatusCode;
  }

  public string Code { get; }

  public int? HttpStatusCode { get; }
}
