/*
 * Defines the domain's base exception, which carries only a message, and a subclass whose message
 * reports a waste percentage.
 */
namespace ZalvoFen.Domain.Exceptions
{
    public class DomainException : Exception
    {
        public DomainException(string message ) : base(message) { }
    }

    // begin Waste
    public class WasteToleranceExceededException : DomainException
    {
        public WasteToleranceExceededException(decimal wastePercent) : base($"Manufacturing waste exceeded limit: {wastePercent}%") { }
    }
    // end Waste
}
