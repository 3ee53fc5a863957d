using Obrefen.Printers.Extensions.Common.Utility;

namespace PrintHelper.Tests
{
    /// <summary>
    /// Runs a job of AppServiceMethods the way Program.ProcessRequestPacket does: looked up by name
    /// and invoked with the request and its FunctionDescription.
    /// </summary>
    internal static class Jobs
    {
        public static FunctionDescription Run(string functionName, params (string name, object value)[] args)
        {
            var request = new FunctionDescription(functionName);
            foreach (var (name, value) in args)
            {
                request.AddArgByNameIfNotNull(name, value);
            }
            var received = FunctionDescription.CreateFromValueSet(request.ToValueSet());
            try
            {
                return (FunctionDescription)typeof(AppServiceMethods).GetMethod(functionName).Invoke(null, new object[] { new AppServiceRequest(request.ToValueSet()), received });
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
