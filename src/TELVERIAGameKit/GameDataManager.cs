// Network kit: the session's shared state (user, match, device readings, clock offset, server).
using System;
using System.Collections.Generic;
using TELVERIAGameKit.Entites;

namespace TELVERIAGameKit
{
    /// <summary>
    /// One instance is created when the class loads and returned by every getInstance call. The
    /// properties are plain auto-properties with no locking.
    /// </summary>
    public class GameDataManager
    {
        private static readonly GameDataManager instance = new GameDataManager();

        public static GameDataManager getInstance()
        {
            return instance;
        }

        public int FixedSeconds { get; set; }
        public MatchInfo MatchInfo { get; set; } = new MatchInfo();
        public DateTime MatchTime { get; set; }
        public int MatchID { get; set; }
        public string ServerIP { get; set; }
        public int ServerPort { get; set; }
        public int SessionID { get; set; }
        /// <summary>
        /// RankUserControl.Distance prefers this object's distance for the rider with the same
        /// userId; when it is null, every rider's own RankUser distance is used.
        /// </summary>
        public RankUser CurrentPlayer { get; set; }
        /// <summary>
        /// PlayerList has only a getter, so the list object never changes; callers edit its
        /// contents instead of replacing it.
        /// </summary>
        public List<RankUser> PlayerList { get; } = new List<RankUser>();
        public int[] Devices { get; set; }
        public int Heart { get; set; }
        public float Speed { get; set; }
        public float Cadence { get; set; }
        public int Power { get; set; }
    }
}
