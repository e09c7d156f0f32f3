// Stand-in for the outside base library Brostech: only what DorleTor calls.
namespace Brostech;

public static class TypeExtensions
{
    /// <summary>
    /// True when the type is, derives from or implements the other, which may be an open generic
    /// such as IList&lt;&gt;.
    /// </summary>
    public static bool IsBasedOn(this Type type, Type other)
    {
        if (!other.IsGenericTypeDefinition)
            return other.IsAssignableFrom(type);

        for (var current = type; current != null; current = current.BaseType)
        {
            if (current.IsGenericType && current.GetGenericTypeDefinition() == other)
                return true;
        }

        return type.GetInterfaces().Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == other);
    }
}
