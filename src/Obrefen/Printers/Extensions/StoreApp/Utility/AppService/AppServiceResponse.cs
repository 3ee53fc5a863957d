/*
 * Holds a ValueSet message that the constructor sets and callers read but cannot replace.
 */
using Windows.Foundation.Collections;

namespace Obrefen.Printers.Extensions.StoreApp.Utility.AppService
{


    public class AppServiceResponse
    {

        public ValueSet Message { get; private set; }



        public AppServiceResponse(ValueSet message)
        {

            Message = message;
        }
    }
}
