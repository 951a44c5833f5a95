/*
 * Returns a type's full name with the generic arity suffix and arguments removed, so List<int>
 * gives "System.Collections.Generic.List".
 */
using System;
using System.Linq;

namespace Peldera.Infra
{
    public static class TypeExtensions
    {
        public static string GetFullName(this Type type)
        {
            Ensure.NotNull(nameof(type), type);
            return !type.IsGenericType ? type.FullName : type.FullName?.Split("`", 2).First();
        }
    }
}
