// Stand-in for the outside base library Brostech: only what DorleTor calls.
namespace Brostech.Models;

public class MessageResponse
{
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
