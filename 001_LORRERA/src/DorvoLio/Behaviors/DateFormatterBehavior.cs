/*
 * Formats Entry input as ##/##/####, keeping only digits, with no date check.
 */
using DorvoLio.Utils;

namespace DorvoLio.Behaviors
{
	public class DateFormatterBehavior: BaseFormatterBehavior
	{
		protected override string ApplyTransform(string value)
		{
			return value.AsDate();
		}
	}
}
