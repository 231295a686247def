using Prism.Events;
using UICore.Events;

namespace UICore;

public static class EventHelper
{
    /// <summary>Asks the drawing to start the command with this id, with optional parameters.</summary>
    public static void CommandFactory(IEventAggregator eventAggregator, string id, Dictionary<string, object> parameters = null)
    {
        eventAggregator.GetEvent<DrawingCommandEvent>().Publish(new DrawingCommand
        {
            Id = id,
            Parameters = parameters ?? new Dictionary<string, object>()
        });
    }
}
