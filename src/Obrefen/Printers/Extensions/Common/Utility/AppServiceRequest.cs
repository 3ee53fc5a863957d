/*
 * Wraps a ValueSet message that is set once by the constructor and cannot be replaced from
 * outside.
 */
using Windows.Foundation.Collections;
using Obrefen.Printers.Extensions.Common.Utility;

namespace Obrefen.Printers.Extensions.Common.Utility
{
    public sealed class AppServiceRequest
    {
		public ValueSet Message { get; private set; }

		public AppServiceRequest(ValueSet message)
		{
			Message = message;
		}
	}
}
