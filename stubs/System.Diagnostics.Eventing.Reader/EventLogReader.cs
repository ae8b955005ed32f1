// Stands in for the .NET Framework's event-log reader types (System.Diagnostics.Eventing.Reader), which Mono does
// not have at all. Only the types EventLogCollector names, so that its code loads; nothing here reads event logs.
namespace System.Diagnostics.Eventing.Reader
{
    public class EventLogNotFoundException : Exception { }

    public abstract class EventRecord
    {
        public abstract string ToXml();
    }
}
