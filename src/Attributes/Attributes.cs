/*
 * Declares two attributes: one attaching a code string to classes or methods, and one giving a
 * property four strings (Collection, Local, Foreign, As) set only by its constructor.
 */
using System;

namespace DorleTor.Attributes;

[AttributeUsage(
    AttributeTargets.Class
    | AttributeTargets.Method
)]
public class FeatureCodeAttribute(string code) : Attribute
{
    public string Code { get; } = code;
}

[AttributeUsage(AttributeTargets.Property)]
public class ReferenceForAttribute(string collection, string local, string foreign, string @as) : Attribute
{
    public string Collection { get; private set; } = collection;
    public string Local { get; private set; } = local;
    public string Foreign { get; private set; } = foreign;
    public string As { get; private set; } = @as;
}
