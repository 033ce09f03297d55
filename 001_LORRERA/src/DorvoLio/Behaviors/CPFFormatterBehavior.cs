/*
 * Formats Entry input with the CPF mask ###.###.###-##, dropping non-digits.
 */
using DorvoLio.Utils;

namespace DorvoLio.Behaviors
{
	public class CPFFormatterBehavior : BaseFormatterBehavior
	{
		protected override string ApplyTransform(string value)
		{
			return value.AsCPF();
		}
	}
}
