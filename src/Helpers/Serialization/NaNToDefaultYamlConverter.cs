using System;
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
		// Convert.ChangeType uses the current culture, so a decimal comma culture may read "1.5"
		// differently.
		return Convert.ChangeType(value, type);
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
		emitter.Emit(new Scalar(value.ToString()));
	}
}
