/*
 * Enum helpers that list all values, convert from an int or a name with validation, and read a
 * member's EnumMemberAttribute value. Input that does not fit throws ArgumentException instead of
 * returning a default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Peldera.Infra
{
    public static class EnumExtensions
    {
        public static IReadOnlyCollection<TEnum> GetAll<TEnum>()
        {
            // TEnum has no enum constraint, so the check is made at run time.
            if(!typeof(TEnum).IsEnum) throw new ArgumentException($"Type is not an Enum [{nameof(TEnum)}={typeof(TEnum)}]");
            return Enum.GetValues(typeof(TEnum)).Cast<TEnum>().ToList();
        }
        
        public static TEnum GetEnumByValue<TEnum>(int value) where TEnum : struct
        {
            // IsDefined accepts only numbers that have a named member, so a combined flag value
            // such as 3, made of members 1 and 2, is refused.
            if (!Enum.IsDefined(typeof(TEnum), value))
                throw new ArgumentException(
                    $"Value is not defined in target [{nameof(TEnum)}={typeof(TEnum)}],  [{nameof(value)}={value}]");
            return (TEnum) Enum.ToObject(typeof(TEnum), value);
        }

        public static TEnum GetEnumByName<TEnum>(string name) where TEnum : struct
        {
            // TryParse is case sensitive and also accepts numeric strings, so "5" parses even when
            // 5 has no named member.
            if (!Enum.TryParse(name, out TEnum enumValue))
                throw new ArgumentException(
                    $"Value is not defined in target [{nameof(TEnum)}={typeof(TEnum)}],  [{nameof(name)}={name}]");
            return enumValue;
        }

        /// <summary>
        /// Looks up the member named by ToString; when no member has that name, the first
        /// ArgumentException is thrown.
        /// </summary>
        public static string GetEnumMemberAttributeValue(this Enum enumValue) => enumValue
            .GetType()
            .GetMember(enumValue.ToString()).FirstOrThrow(new ArgumentException($"Member info not found for enum: {enumValue.GetType()}"))
            .GetCustomAttributes(false)
            .OfType<EnumMemberAttribute>()
            .FirstOrThrow(new ArgumentException($"Enum member attribute not found for enum: {enumValue.GetType()}"))
            .Value;
    }
}
