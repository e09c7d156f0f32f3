// Stand-in for the outside base library Brostech: only what DorleTor calls.
namespace Brostech.Enums;

/// <summary>
/// The characters a random string is drawn from.
/// </summary>
public enum StringGroup
{
    LETTER
}
