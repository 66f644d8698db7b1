// Stand-in for the FDI runtime's error information (uFDI.Infrastructure.ErrorCodes): a parameter whose
// write failed when an edit context was committed.
namespace uFDI.Infrastructure.ErrorCodes
{
    public class FailedParameter
    {
        public string Name { get; set; }

        public string Label { get; set; }

        public uint StatusCode { get; set; }

        public string ErrorMessage { get; set; }
    }
}
