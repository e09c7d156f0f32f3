// Stand-in for the outside base library Brostech: only what DorleTor calls.
using System.Security.Cryptography;
using Brostech.Enums;

namespace Brostech;

public static class RandomUtils
{
    private const string Letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

    public static string RandomString(int length, StringGroup group)
    {
        return RandomNumberGenerator.GetString(Letters, length);
    }
}
