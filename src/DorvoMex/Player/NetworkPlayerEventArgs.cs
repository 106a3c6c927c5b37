// What NetworkPlayer raises: the server message's action and its data.
using System;

namespace DorvoMex.Player
{
    /// <summary>
    /// The order fixes each value, LoopRank 0 through Records 16; MatchJudge reacts only to Start,
    /// Restart, Stop and Finished.
    /// </summary>
    public enum NetworkAgentAction
    {
        LoopRank,
        Entry,
        GMEntry,
        Finished,
        Start,
        Stop,
        Restart,
        NetworkState,
        Exit,
        GMExit,
        Rank,
        LoopFinished,
        Offline,
        Data,
        Spawn,
        RealtimeRank,
        Records
    }

    public class NetworkPlayerEventArgs : EventArgs
    {
        /// <summary>
        /// Data stays null for actions that carry no payload.
        /// </summary>
        public NetworkPlayerEventArgs(NetworkAgentAction action, object data = null)
        {
            Action = action;
            Data = data;
        }

        public NetworkAgentAction Action { get; }
        public object Data { get; }
    }
}
