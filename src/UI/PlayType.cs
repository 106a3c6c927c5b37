// How the race scene runs: with the race server, or a ride alone.
public enum PlayType
{
    Network,
    Single
}
