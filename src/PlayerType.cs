/// <summary>
/// Two roles; RpcGameOver prints the winner's name, as in "observer wins".
/// </summary>
public enum PlayerType
{
    master,
    observer
}
