/*
 * Formats Entry input as a phone number, with the mask chosen by digit count.
 */
using DorvoLio.Utils;

namespace DorvoLio.Behaviors
{
	public class PhoneFormatterBehavior : BaseFormatterBehavior
	{
		protected override string ApplyTransform(string value)
		{
			return value.AsPhoneNumber();
		}
	}
}
