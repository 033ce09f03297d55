/*
 * Formats Entry input with the CNPJ mask ##.###.###/####-##, dropping non-digits.
 */
using DorvoLio.Utils;

namespace DorvoLio.Behaviors
{
	public class CNPJFormatterBehavior: BaseFormatterBehavior
	{
		protected override string ApplyTransform(string value)
		{
			return value.AsCNPJ();
		}
	}
}
