/*
 * Immutable pair that ties an AutomaticDestination to a DateTime; both values are set once in the
 * constructor and only read afterwards.
 */
using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

public class AutomaticDestinationWithTimestamp
{
    public AutomaticDestination AutomaticDestination { get; }
    public DateTime Timestamp { get; }

    public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
    {
        AutomaticDestination = automaticDestination;
        Timestamp = timestamp;
    }
}
