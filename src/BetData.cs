/// <summary>
/// Holds one public string, owner_id; BuildScene sets it to "host".
/// </summary>
public class BetData
{
    public string owner_id;
}
