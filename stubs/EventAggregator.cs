// Stand-in for Prism's Composite Application Library (Microsoft.Practices.Composite), which is not served here.
namespace Microsoft.Practices.Composite.Events
{
    public interface IEventAggregator
    {
    }

    public class EventAggregator : IEventAggregator
    {
    }
}
