using System;
using System.Linq;
using System.Reflection;
using Qlik.Engine;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace QopsModule.Helpers;

/// <summary>
/// YamlDotNet serialization support for QIX enums
/// </summary>
internal class QixEnumConverter : IYamlTypeConverter
{
    /// <summary>
    /// Accepts plain enums and nullable enums alike.
    /// </summary>
    public bool Accepts(Type type)
    {
        return type.IsEnum || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>) && Nullable.GetUnderlyingType(type).IsEnum);
    }

    /// <summary>
    /// Reads a scalar yaml value and parses it to an enum value
    /// </summary>
    public object ReadYaml(IParser parser, Type type)
    {
        // read the next value. Value may (on string-fields) be null or whitespace (due to value in file or due to empty shadow field)
        var value = parser.Consume<Scalar>().Value;
        // Empty or whitespace is null only for nullable enums; for plain enums it falls through
        // and throws.
        var nullable = IsNullableType(type);
        var enumType = nullable ? Nullable.GetUnderlyingType(type) : type;

        if (string.IsNullOrWhiteSpace(value) && nullable)
        {
            return null;
        }

        // try to resolve by custom attribute
        var memberInfo = enumType.GetMembers().FirstOrDefault(info => info.GetCustomAttributes(typeof(QixNameAttribute), true).OfType<QixNameAttribute>().Any(attribute => attribute.Name.Equals(value)));
        if (memberInfo != null)
        {
            return Enum.Parse(enumType, memberInfo.Name);
        }

        // fall back to resolving by number
        if (int.TryParse(value, out int ordinal) && enumType.IsEnumDefined(ordinal))
        {
            return Enum.Parse(enumType, enumType.GetEnumName(ordinal));
        }

        throw new InvalidOperationException($"Unable to parse '{value}' to enum '{enumType.Name}'");
    }

    public void WriteYaml(IEmitter emitter, object value, Type type)
    {
        if (value == null)
        {
            emitter.Emit(new Scalar(null));
            return;
        }

        var enumValue = (Enum)value;
        // The "G" name is looked up as a member; combined flag names find no member and are
        // written as is.
        var name = enumValue.ToString("G");
        var typeInformation = value.GetType().GetMember(name).FirstOrDefault();
        var attribute = typeInformation?.GetCustomAttributes(typeof(QixNameAttribute), true).OfType<QixNameAttribute>().FirstOrDefault();

        emitter.Emit(attribute != null ? new Scalar(attribute.Name) : new Scalar(name));
    }

    private static bool IsNullableType(Type t)
    {
        return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>);
    }
}
