/*
 * Keeps only the first two digits of Entry input and drops everything else.
 */
using DorvoLio.Utils;

namespace DorvoLio.Behaviors
{
	public class PhonePrefixFormatterBehavior : BaseFormatterBehavior
	{
		protected override string ApplyTransform(string value)
		{
			return value.AsPhonePrefix();
		}
	}
}
