using System;
using System.Globalization;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace QopsModule.Helpers.Serialization;

public class InferTypeFromValue : INodeTypeResolver
{
	/// <summary>
	/// A quoted or block value always stays a string; otherwise int is tried before double, and
	/// double before bool, so "5" gives an int.
	/// </summary>
	public bool Resolve(NodeEvent? nodeEvent, ref Type currentType)
	{
		Scalar? scalar = nodeEvent as Scalar;
		if (scalar != null)
		{
			if (scalar.Style != ScalarStyle.Plain)
			{
				currentType = typeof(string);
				return true;
			}
			int intValue;
			if (int.TryParse(scalar.Value, out intValue))
			{
				currentType = typeof(int);
				return true;
			}
			double doubleValue;
			// Values with a comma are left out, since the parse may read the comma as a culture's
			// decimal or group separator. The parse is invariant, as the converter's is.
			if (double.TryParse(scalar.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out doubleValue) && !scalar.Value.Contains(","))
			{
				currentType = typeof(double);
				return true;
			}
			bool boolValue;
			if (bool.TryParse(scalar.Value, out boolValue))
			{
				currentType = typeof(bool);
				return true;
			}
		}
		return false;
	}
}
