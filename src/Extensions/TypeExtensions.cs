namespace Sellerix.Extensions;

public static class TypeExtensions
{
    /// <summary>
    /// The type's name without the generic arity suffix: "Foo`1" gives "Foo".
    /// </summary>
    public static string GetNameWithoutGenericArity(this Type type)
    {
        var index = type.Name.IndexOf('`');
        return index < 0 ? type.Name : type.Name.Substring(0, index);
    }
}
