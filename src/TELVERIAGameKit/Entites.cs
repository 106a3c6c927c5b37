// Network kit: the data classes of the race server and the device link (JSON public fields).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TELVERIAGameKit.Entites
{
    [Serializable]
    public class ResponseData<T>
    {
        /// <summary>
        /// Carries a numeric status alongside the body. Nothing in these classes reads status, so
        /// its meaning is left to whoever deserializes the envelope.
        /// </summary>
        public int status;
        /// <summary>
        /// The body's type is whatever T the caller names when it deserializes, for example
        /// ResponseData&lt;EntryGameData&gt;.
        /// </summary>
        public T data;
    }

    [Serializable]
    public class GameFinishedInfo
    {
        public List<FinalRankUser> ranking;
    }

    [Serializable]
    public class SyncTime
    {
        public int t1;
        public int t3;
    }

    [Serializable]
    public class EntryGameData
    {
        public MatchInfo matchInfo;
        public List<RankUser> playerList;
    }

    [Serializable]
    public class MatchInfo
    {
        public string startTime;
        public int matchType;
        public int matchLoop;
        public float matchMiles;
        public int gameStatus;
        public int startModel;
        public int userId;
    }

    [Serializable]
    public class RankUser : ICloneable
    {
        public int userId;
        public string nickname;
        public Vector3 p;
        public Quaternion rotation;
        public Vector3 forward;
        public int currentWaypointIndex;
        public int cloth;
        public int[] devices;
        public float raceTime;
        public float distance;
        public float loopTime;
        public int power;
        public int heart;
        public float speed;
        public float cadence;

        /// <summary>
        /// MemberwiseClone makes a shallow copy. The Vector3, Quaternion and number fields are
        /// copied, but the clone and the original share the same devices array and nickname string,
        /// so changing an element of devices changes both.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    [Serializable]
    public class FinalRankUser
    {
        public int userId;
        public string nickname;
        public float distance;
        public float raceTime;
        public float loopTime;
        public int rank;
    }

    /// <summary>
    /// Not read from JSON. NetworkAgent.ReadGameData fills it field by field from the binary
    /// CMD_GM_GAME_DATA payload.
    /// </summary>
    [Serializable]
    public class Game3DData
    {
        public int userId;
        public float speed;
        public float cadence;
        public float steer;
        public float distance;
        public float raceTime;
        public int power;
        public int heart;
        public Vector3 position;
        public Vector3 forward;
        public Quaternion rotation;
        public int wayPointIndex;
        public int wayManagerIndex;
    }

    /// <summary>
    /// These field names are capitalised while the other classes use lower case. A serializer that
    /// writes field names writes them as spelled, so renaming a field changes the text sent.
    /// </summary>
    [Serializable]
    public class Game3DDataReq
    {
        public int MatchId;
        public float Speed;
        public float Cadence;
        public float Steer;
        public int playType;
        public int[] devices;
    }

    [Serializable]
    public class LoopRecordsResp
    {
        public List<FinalRankUser> records;
        public int rank;
    }

    [Serializable]
    public class RefreshData
    {
        /// <summary>
        /// The field name is the JSON key, so appened stays spelled as it is; a rider can arrive in
        /// either list.
        /// </summary>
        public List<RankUser> appened;
        public List<RankUser> removed;
    }

    /// <summary>
    /// NetworkManager.ReadClient turns each non-blank line from the device link into one of these.
    /// data stays a string and is left for the receiver to interpret according to type.
    /// </summary>
    [Serializable]
    public class ClientPacket
    {
        public int type;
        public string data;
    }

    [Serializable]
    public class MessageData
    {
        public int matchId;
        public int matchType;
        public int[] devices;
        public RankUser user;
    }

    [Serializable]
    public class SPD
    {
        public int heart;
        public float speed;
        public float cadence;
        public int power;
    }
}
