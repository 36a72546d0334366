/*
 * Lists the ways an agent transport episode can end, including closures by order or kill switch.
 */
namespace Agent.Transport;

public enum AgentEpisodeOutcome
{
    Ended = 0,
    ClosedByOrder = 1,
    ClosedByKillSwitch = 2,
}
