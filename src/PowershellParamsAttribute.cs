/*
 * Field-only attribute carrying a Mandatory flag and a PropertyName string.
 */
using System;

namespace QopsModule
{
	[AttributeUsage(AttributeTargets.Field)]
	internal class PowershellParamsAttribute : Attribute
	{
		public bool Mandatory { get; set; }

        public string PropertyName { get; set; }
    }
}
