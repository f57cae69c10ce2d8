/*
 * Keeps the match's score texts and end state. Awake makes the newest instance the static one, and
 * UpdateScore picks the local or the other player's Text. GameOver sets the synced flag before the
 * RPC writes "<winner> wins".
 */
using UnityEngine;
using UnityEngine.UI;
using Mirror;

public class NetGameManager : NetworkBehaviour
{
    public static NetGameManager instance;
    [SyncVar] public bool gameOver;
    public Text localScoreText;
    public Text otherScoreText;
    public Text gameOverText;

    private void Awake()
    {
        instance = this;
    }

    public void UpdateScore(bool isLocalPlayer, int score)
    {
        (isLocalPlayer ? localScoreText : otherScoreText).text = score.ToString();
    }

    public void GameOver(PlayerType winner)
    {
        gameOver = true;
        RpcGameOver(winner);
    }

    [ClientRpc]
    private void RpcGameOver(PlayerType winner)
    {
        gameOverText.text = winner + " wins";
    }

    public void DestroyFruit(Vector2 position)
    {
        foreach (var hit in Physics2D.OverlapCircleAll(position, 0.1f))
        {
            // The circle finds snake pieces too, so only objects with a Fruit are destroyed.
            if (hit.GetComponent<Fruit>() != null)
                NetworkServer.Destroy(hit.gameObject);
        }
    }
}
