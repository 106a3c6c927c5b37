// One rider in a race: the user, its bike, its place and state, and its recorded figures.
using System.Collections;
using System.Collections.Generic;
using TELVERIAGameKit.Entites;
using UnityEngine;

namespace DorvoMex.Race
{
    public enum EMatchState
    {
        Waiting,
        Started,
        Finished
    }

    public enum ERoleType
    {
        /// <summary>
        /// Values start at 1; a new GamePlayer is an OtherPlayer until set otherwise.
        /// </summary>
        HostPlayer = 1,
        OtherPlayer = 2
    }

    public class GamePlayer
    {
        public RankUser user;
        public Transform transform;
        public RectTransform beacon;
        public GameObject DeviceView;
        public bool IsTop;
        public ERoleType RoleType = ERoleType.OtherPlayer;
        public EMatchState MatchState = EMatchState.Waiting;
        public List<FinalRankUser> RankList = new List<FinalRankUser>();

        public float speed;
        public float steer;
        public float cadence;
        public float distance;
        public float raceTime;
        public float LoopTime;
        public int CurrentLoop;
        public Vector3 position;
        public Quaternion rotation;
        public int currentWaypointIndex;
        /// <summary>
        /// Latest figures for this rider; RiderScene copies each device reading's speed, cadence,
        /// heart and power here.
        /// </summary>
        public Game3DData updatedData = new Game3DData();

        public float Altitude;
        public int AltitudeIndex;
        public float Slope;

        /// <summary>
        /// Per-second samples appended by GameRacer.Record, with running totals in the Count fields
        /// and peaks in the max fields; the lists are untyped, so each entry is boxed.
        /// </summary>
        public ArrayList speedRecords = new ArrayList();
        public ArrayList cadRecords = new ArrayList();
        public ArrayList powerRecords = new ArrayList();
        public ArrayList heartRatingRecords = new ArrayList();
        public int cadCount;
        public int powerCount;
        public int heartCount;
        public float speedCount;
        public float maxSpeed;
        public int maxCad;
        public int maxPower;
        public int maxHeart;

        public bool IsHostPlayer
        {
            // True only for HostPlayer, which RiderScene sets on the rider it creates.
            get { return RoleType == ERoleType.HostPlayer; }
        }
    }
}
