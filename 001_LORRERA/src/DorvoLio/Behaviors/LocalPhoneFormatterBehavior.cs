/*
 * Formats Entry input as ####-#### or, from nine digits, #####-####.
 */
using DorvoLio.Utils;

namespace DorvoLio.Behaviors
{
	public class LocalPhoneFormatterBehavior : BaseFormatterBehavior
	{
		protected override string ApplyTransform(string value)
		{
			return value.AsLocalPhoneNumber();
		}
	}
}
