// Network kit: message numbers and link states.
namespace TELVERIAGameKit
{
    /// <summary>
    /// These are the 16-bit type numbers in the frame head. NetworkAgent.Dispatch casts the head
    /// value to this enum and has no default case, so any number it does not list reaches no
    /// handler.
    /// </summary>
    public enum MessageType
    {
        CMD_3D_GAME_FINISHED = 602,
        CMD_3D_GAME_ENTRY = 605,
        CMD_3D_GAME_EXIT = 607,
        CMD_3D_GAME_RANK_LIST = 608,
        CMD_3D_GAME_READY = 609,
        CMD_3D_GAME_LOOP_FINISHED = 610,
        CMD_3D_GAME_SYNC_TIME = 620,
        CMD_3D_GAME_RANK = 623,
        CMD_3D_GAME_RECORDS = 624,
        CMD_GM_ACK = 700,
        CMD_GM_GAME_DATA = 701,
        CMD_GM_GAME_START = 702,
        CMD_GM_GAME_STOP = 703,
        CMD_GM_GAME_EXIT = 704,
        CMD_GM_GAME_OFFLINE = 705,
        CMD_GM_GAME_SPAWN = 706,
        CMD_GM_GAME_READY = 707,
        CMD_GM_GAME_REFRESH_PLAYERS = 708,
        CMD_GM_GAME_RESTART = 709,
        CMD_GM_GAME_LOOP_RANK = 710,
        CMD_GM_GAME_FINISHED = 711
    }

    /// <summary>
    /// NetworkAgent.Update writes these numeric values as a big-endian int into a 4-byte payload,
    /// so handlers read 1, 2, 3, 4 or 6, never the names.
    /// </summary>
    public enum NetworkState
    {
        CONNECTED = 1,
        DISCONNECTED = 2,
        ERROR = 3,
        LOSTCONNECTED = 4,
        TIMEOUT = 6
    }

    /// <summary>
    /// NetworkAgent enqueues only SERVER events; CLIENT events, state changes included, never reach
    /// its handlers.
    /// </summary>
    public enum DataFrom
    {
        CLIENT,
        SERVER
    }

    public enum DataType
    {
        STATE,
        DATA
    }
}
