// Set by the lobby that launches a match.
public static class GameData
{
    public static string user_id;
    public static bool isMaster;
    public static BetData betData;
}
