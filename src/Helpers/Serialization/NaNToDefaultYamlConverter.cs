using System;
using System.Globalization;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace QopsModule.Helpers.Serialization;

/// <summary>
/// NaN becomes 0 both when reading and when writing, so the files never contain NaN.
/// </summary>
public class NaNToDefaultYamlConverter : IYamlTypeConverter
{
	public bool Accepts(Type type)
	{
		return type == typeof(double) || type == typeof(float);
	}

	public object? ReadYaml(IParser parser, Type type)
	{
		string value = ((Scalar)parser.Current).Value;
		// The parser has to be advanced past the scalar, or the deserializer reads it again.
		parser.MoveNext();
		if (value == "NaN")
		{
			return type == typeof(double) ? (object)0.0 : (object)0f;
		}
		// Read with the invariant culture. A value that only a culture of its own writes (a
		// decimal comma, another minus sign) is read with the current culture as before.
		var culture = value.Contains(',') || !double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _) ? CultureInfo.CurrentCulture : CultureInfo.InvariantCulture;
		return Convert.ChangeType(value, type, culture);
	}

	public void WriteYaml(IEmitter emitter, object? value, Type type)
	{
		if (value is double)
		{
			if (double.IsNaN((double)value))
			{
				emitter.Emit(new Scalar("0.0"));
				return;
			}
		}
		else if (value is float && float.IsNaN((float)value))
		{
			emitter.Emit(new Scalar("0.0"));
			return;
		}
		emitter.Emit(new Scalar(Convert.ToString(value, CultureInfo.InvariantCulture)));
	}
}
