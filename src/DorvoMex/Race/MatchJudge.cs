// Judge of the rider scene: the race clock, the main player, the progress graph's points and the finish rule.
using System.Collections.Generic;
using System.Diagnostics;
using DorvoMex.Player;
using TELVERIAGameKit;
using TELVERIAGameKit.Entites;
using UnityEngine;

namespace DorvoMex.Race
{
    public class MatchJudge
    {
        /// <summary>
        /// One shared judge, created when the class is first used; getInstance always returns it.
        /// </summary>
        private static readonly MatchJudge instance = new MatchJudge();
        /// <summary>
        /// Holds the race time: it runs from Start, freezes on Stop or Finished, and is zeroed by
        /// Restart.
        /// </summary>
        private readonly Stopwatch clock = new Stopwatch();

        public static MatchJudge getInstance()
        {
            return instance;
        }

        public GamePlayer MainPlayer { get; set; }

        public List<Vector2> ProgressPoints { get; set; } = new List<Vector2>();

        public float RaceTime
        {
            // Zero before the first Start.
            get { return (float)clock.Elapsed.TotalSeconds; }
        }

        public bool CheckPlayerFinished(GamePlayer player)
        {
            MatchInfo info = GameDataManager.getInstance().MatchInfo;
            // Match type 3 is decided by distance against matchMiles, any other type by laps: with
            // matchLoop 2 a player is finished once CurrentLoop reaches 2.
            if (info.matchType == 3)
            {
                return player.distance >= info.matchMiles;
            }
            return player.CurrentLoop >= info.matchLoop;
        }

        public void NetworkPlayer_NetworkPlayerEvent(object sender, NetworkPlayerEventArgs e)
        {
            // MainPlayer must be set first, as RiderScene does when it creates the host; any other
            // action is ignored.
            switch (e.Action)
            {
                case NetworkAgentAction.Start:
                    MainPlayer.MatchState = EMatchState.Started;
                    clock.Start();
                    break;
                case NetworkAgentAction.Restart:
                    // Reset stops the clock as well as zeroing it, so the next Start counts from
                    // 0.
                    clock.Reset();
                    MainPlayer.MatchState = EMatchState.Waiting;
                    MainPlayer.CurrentLoop = 0;
                    break;
                case NetworkAgentAction.Stop:
                case NetworkAgentAction.Finished:
                    clock.Stop();
                    MainPlayer.MatchState = EMatchState.Finished;
                    break;
            }
        }
    }
}
