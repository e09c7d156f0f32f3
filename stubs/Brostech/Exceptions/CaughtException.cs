// Stand-in for the outside base library Brostech: only what DorleTor calls.
namespace Brostech.Exceptions;

/// <summary>
/// An expected failure that carries a response code beside its message.
/// </summary>
public class CaughtException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
