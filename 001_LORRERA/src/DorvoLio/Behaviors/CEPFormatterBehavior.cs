/*
 * Formats Entry input as a CEP with mask #####-###, digits only.
 */
using DorvoLio.Utils;

namespace DorvoLio.Behaviors
{
	public class CEPFormatterBehavior : BaseFormatterBehavior
	{
		protected override string ApplyTransform(string value)
		{
			return value.AsCEP();
		}
	}
}
