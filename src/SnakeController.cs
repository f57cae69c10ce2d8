/*
 * Runs one player's snake on a grid and keeps it in step across the network. The server is the
 * authority: every movingInterval it applies one queued turn, moves each body piece into the cell
 * of the piece ahead of it, advances the head one cell, wraps it at the field edges and broadcasts
 * every piece through RpcReconcileState. The owning client runs the same step in PredictMove so
 * its own snake responds at once, records where it expects the head to be, and drops or overwrites
 * those predictions when server state arrives. Turns from arrow keys or the on-screen buttons go
 * through ChangeDir, which queues them on a host or sends a Command from a client. Bends store
 * where the head turned and which direction a piece takes in that cell, and Commands and
 * ClientRpcs share them with the other clients. StartGame must run on the server first, because
 * Update does no movement until isKickstarted is set.
 */
using System.Collections.Generic;
using UnityEngine;
using Mirror;

public class SnakeController : NetworkBehaviour
{
    /// <summary>
    /// StartGame subtracts this from the transform position to place the head, so with the
    /// transform at the origin the default (-10,-10) puts the head at (10,10) and the next pieces
    /// at (9,10) and (8,10).
    /// </summary>
    public Vector2 startOffset = new Vector3(-10, -10);
    /// <summary>
    /// Seconds between grid steps. Move and PredictMove both count moveTimer down against it.
    /// </summary>
    public float movingInterval = 0.2f;
    [SyncVar] public string userId;
    [SyncVar(hook = nameof(OnScoreChange))] public int Score = 0;
    [SyncVar]
    public Vector2 curDirection = Vector3.right;
    public GameObject snakePiecePrefab;
    public List<SnakePiece> snakePieces = new List<SnakePiece>();
    /// <summary>
    /// Turn points. A body piece that steps onto a bend's position takes that bend's direction, and
    /// the tail piece removes the bend once it has passed.
    /// </summary>
    public List<BendData> bends = new List<BendData>();
    [SyncVar]
    private List<BendData> serverBends = new List<BendData>();

    /// <summary>
    /// Countdown shared by Move and PredictMove. A step happens on the first frame where it is no
    /// longer positive, and then it is reset to movingInterval.
    /// </summary>
    private float moveTimer;
    private float lastServerUpdateTime;
    private const float MAX_PREDICTION_TIME = 0.5f;

    public int startingLength = 3;
    /// <summary>
    /// The play field is centred on this object's transform. With the transform at the origin and
    /// 160x90, x runs from -80 to 80 and y from -45 to 45.
    /// </summary>
    public Vector2 fieldSize = new Vector2(160, 90);
    public float topEdge => transform.position.y + (fieldSize.y / 2);
    public float botEdge => transform.position.y - (fieldSize.y / 2);
    public float leftEdge => transform.position.x - (fieldSize.x / 2);
    public float rightEdge => transform.position.x + (fieldSize.x / 2);
    [SyncVar]
    public bool isKickstarted;

    /// <summary>
    /// Head positions after each locally predicted step, oldest first. predictedDirections is
    /// filled in parallel and trimmed by the same amounts.
    /// </summary>
    private List<Vector2> predictedPositions = new List<Vector2>();
    private List<Vector2> predictedDirections = new List<Vector2>();

    public bool controlling;

    /// <summary>
    /// Pending turns. Only the first is used on each step, so two presses within one interval take
    /// effect on two consecutive steps.
    /// </summary>
    private List<Vector2> moveInputQueue = new List<Vector2>();

    /// <summary>
    /// Set by CheckHead when the head touches fruit. Move reads it on its next step and then clears
    /// it.
    /// </summary>
    private bool queueNewPiece;
    private bool isDead;
    public PlayerType playerType;

    private void Start()
    {
        if (!isLocalPlayer) return; // the on-screen buttons steer the player's own snake alone
        ButtonSet.OnUp += OnUp;
        ButtonSet.OnDown += OnDown;
        ButtonSet.OnLeft += OnLeft;
        ButtonSet.OnRight += OnRight;

        // A remote client sends its id to the server, which stores it and may move the start
        // position. A host skips this call.
        if (!isServer && isLocalPlayer)
        {
            CmdSetUserId(GameData.user_id);
        }

        if (isLocalPlayer)
        {
            lastServerUpdateTime = Time.time;

            playerType = GameData.isMaster ? PlayerType.master : PlayerType.observer;
        }
    }

    [Command]
    private void CmdSetUserId(string userId)
    {
        if (GameData.betData == null)
        {
            startOffset.y += UnityEngine.Random.Range(0, 10);
            this.userId = userId;
            return;
        }

        if (userId == GameData.betData.owner_id)
        {
            startOffset.y += 10;
        }

        this.userId = userId;

        playerType = userId == GameData.betData.owner_id ? PlayerType.master : PlayerType.observer;
    }

    /// <summary>
    /// ButtonSet's events are static, so the handlers are removed here to keep the buttons from
    /// calling into a destroyed snake. Removing handlers that were never added, as on non-local
    /// snakes, does nothing.
    /// </summary>
    private void OnDestroy()
    {
        ButtonSet.OnUp -= OnUp;
        ButtonSet.OnDown -= OnDown;
        ButtonSet.OnLeft -= OnLeft;
        ButtonSet.OnRight -= OnRight;
    }

    void OnSnakePiecesChanged(List<NetworkIdentity> oldPieces, List<NetworkIdentity> newPieces)
    {
        if (!isClient) return;

        Debug.Log("Server added a new piece with id: " + newPieces[newPieces.Count - 1].netId);
        foreach (var snakePiece in snakePieces)
        {
            if (snakePiece != null)
                Destroy(snakePiece.gameObject);
        }
        snakePieces.Clear();
        foreach (var piece in newPieces)
        {
            if (piece != null)
            {
                SnakePiece snakePieceScript = piece.GetComponent<SnakePiece>();
                if (snakePieceScript != null)
                    snakePieces.Add(snakePieceScript);
            }
        }
    }

    /// <summary>
    /// Server only. Spawns startingLength pieces in a row that runs left from the head, with index
    /// 0 as the head. Each piece is announced through RpcAddSnakePiece in this order so that client
    /// lists share the same indexing. Setting isKickstarted is what lets Update begin moving the
    /// snake.
    /// </summary>
    public void StartGame()
    {
        if (!isServer) return;

        // Create initial snake pieces
        snakePieces = new List<SnakePiece>();
        for (int i = 0; i < startingLength; i++)
        {
            Vector3 spawnPos = transform.position - (Vector3)startOffset - Vector3.right * i;
            GameObject piece = Instantiate(snakePiecePrefab, spawnPos, Quaternion.identity);
            NetworkServer.Spawn(piece);
            SnakePiece snakePiece = piece.GetComponent<SnakePiece>();
            snakePiece.userId = userId;
            snakePieces.Add(snakePiece);

            // Update all clients about new snake piece
            RpcAddSnakePiece(snakePiece.netIdentity);
        }

        isKickstarted = true;
        isDead = false;
    }

    [ClientRpc]
    private void RpcAddSnakePiece(NetworkIdentity netId)
    {
        if (isServer) return; // the server already holds the piece
        // Add the snake piece to the list of snake pieces
        SnakePiece snakePiece = netId.GetComponent<SnakePiece>();
        if (snakePiece != null)
            snakePieces.Add(snakePiece);
    }

    /// <summary>
    /// Input is read even before the start and after game over. The server checks collisions and
    /// then moves the snake, the owning client predicts its own snake, and other clients only apply
    /// what arrives in RpcReconcileState.
    /// </summary>
    private void Update()
    {
        if (isLocalPlayer)
        {
            ProcessInput();
        }

        if (NetGameManager.instance.gameOver) return;
        if (!isKickstarted) return;

        if (isServer)
        {
            // Collision is tested at the head cell reached on the previous step, before this frame
            // moves it again. A dead snake stops moving.
            CheckHead();
            if (isDead) return;
            Move();
        }
        else if (isLocalPlayer)
        {
            PredictMove();
        }
    }

    /// <summary>
    /// Handles at most one arrow key per frame, checked in the order right, left, up, down.
    /// </summary>
    private void ProcessInput()
    {
        if (Input.GetKeyDown(KeyCode.RightArrow))
        {
            OnRight();
        }
        else if (Input.GetKeyDown(KeyCode.LeftArrow))
        {
            OnLeft();
        }
        else if (Input.GetKeyDown(KeyCode.UpArrow))
        {
            OnUp();
        }
        else if (Input.GetKeyDown(KeyCode.DownArrow))
        {
            OnDown();
        }
    }

    private void OnRight()
    {
        ChangeDir(Vector2.right);
    }

    private void OnLeft()
    {
        ChangeDir(-Vector2.right);
    }

    private void OnUp()
    {
        ChangeDir(Vector2.up);
    }

    private void OnDown()
    {
        ChangeDir(-Vector2.up);
    }

    /// <summary>
    /// Score is a SyncVar, so the new value reaches clients and fires OnScoreChange there. On the
    /// server this also tells clients to play the crunch sound. Move calls this with the default
    /// amount of 1 for each fruit.
    /// </summary>
    public void AddScore(int amount = 1)
    {
        Score += amount;

        if (isServer)
        {
            RpcOnScore();
        }
        else
        {
            OnScore();
        }
    }

    [ClientRpc]
    private void RpcOnScore()
    {
        if (isServer) return; // the server has played the crunch in Move
        OnScore();
    }

    /// <summary>
    /// SyncVar hook. It tells the game manager whether the score belongs to the local player's
    /// snake.
    /// </summary>
    private void OnScoreChange(int oldScore, int newScore)
    {
        NetGameManager.instance.UpdateScore(isLocalPlayer, newScore);
    }

    private void OnScore()
    {
        SFXManager.instance.PlayCrunch();
    }

    /// <summary>
    /// The turn sound plays locally right away, whether or not the turn is accepted later.
    /// </summary>
    private void ChangeDir(Vector2 newDir)
    {
        if (isServer)
        {
            changeDir(newDir);
        }
        else
        {
            CmdChangeDir(newDir);
        }

        SFXManager.instance.PlayTurn();
    }

    /// <summary>
    /// A reversal is checked against curDirection only, not against turns still waiting in the
    /// queue. curDirection changes only when a step takes an entry off the queue. For example,
    /// while moving right with up queued, a press of left is still rejected.
    /// </summary>
    private void changeDir(Vector2 newDir)
    {
        // Ignore if trying to go back
        if (curDirection == -newDir)
            return;

        moveInputQueue.Add(newDir);
    }

    [Command]
    private void CmdChangeDir(Vector2 newDir)
    {
        changeDir(newDir);
    }

    /// <summary>
    /// Mirrors Move for the owning client, but without fruit growth or broadcasting. Each step
    /// records the resulting head position for RpcReconcileState.
    /// </summary>
    private void PredictMove()
    {
        // Update timer locally for responsiveness
        if (moveTimer > 0)
        {
            moveTimer -= Time.deltaTime;
        }
        else
        {
            // Reset timer immediately
            moveTimer = movingInterval;

            // Apply movement locally
            if (moveInputQueue.Count > 0)
            {
                // The bend direction joins the reversed old direction with the new one, giving a
                // diagonal that is not unit length. For example, moving right (1,0) and turning up
                // (0,1) gives (-1,1), and moving up (0,1) and turning left (-1,0) gives (-1,-1).
                Vector2 localBend = Vector2.zero;
                if (curDirection.x != 0)
                {
                    localBend = new Vector2(-curDirection.x, moveInputQueue[0].y);
                }
                else
                {
                    localBend = new Vector2(moveInputQueue[0].x, -curDirection.y);
                }

                curDirection = moveInputQueue[0];

                // assume the server accepted the input we go a head and remove the input
                moveInputQueue.RemoveAt(0);

                // Add bend
                var bend = new BendData
                {
                    position = snakePieces[0].transform.position,
                    direction = localBend
                };
                // The bend is placed at the head's cell before the head moves, so the next piece
                // to step into that cell picks it up.
                bends.Add(bend);
                CmdAddBend(bend);
            }

            // Goes from tail to neck so that each piece copies the position of the piece ahead
            // before that piece has moved. Going the other way would copy positions that had
            // already been updated and pile the body onto the head. The direction is taken from
            // the gap before the piece moves.
            for (int i = snakePieces.Count - 1; i > 0; i--)
            {
                snakePieces[i].direction = (snakePieces[i - 1].transform.position - snakePieces[i].transform.position).normalized;
                snakePieces[i].isHead = false;
                snakePieces[i].transform.position = snakePieces[i - 1].transform.position;

                BendData bendToRemove = null;
                // Check if the snake is on a bend
                foreach (var bend in bends)
                {
                    if (bend.position == snakePieces[i].transform.position)
                    {
                        snakePieces[i].direction = bend.direction;

                        // Only the last piece removes a bend, because every piece ahead of it
                        // still has to pass through that cell.
                        if (i != snakePieces.Count - 1)
                            break;

                        bendToRemove = bend;
                        break;
                    }
                }

                if (bendToRemove != null)
                {
                    bends.Remove(bendToRemove);
                    CmdRemoveBend(bendToRemove);
                }
            }

            // The head moves one cell only after the body has shifted, so the neck lands in the
            // head's old cell.
            snakePieces[0].transform.position += (Vector3)curDirection;
            snakePieces[0].direction = curDirection;
            snakePieces[0].isHead = true;

            // Each axis wraps on its own to the opposite edge. With an 80 right edge, a head at
            // x=80 moving right reaches 81 and is placed at -80.
            if (snakePieces[0].transform.position.x > rightEdge)
            {
                snakePieces[0].transform.position = new Vector2(leftEdge, snakePieces[0].transform.position.y);
            }
            else if (snakePieces[0].transform.position.x < leftEdge)
            {
                snakePieces[0].transform.position = new Vector2(rightEdge, snakePieces[0].transform.position.y);
            }

            if (snakePieces[0].transform.position.y > topEdge)
            {
                snakePieces[0].transform.position = new Vector2(snakePieces[0].transform.position.x, botEdge);
            }
            else if (snakePieces[0].transform.position.y < botEdge)
            {
                snakePieces[0].transform.position = new Vector2(snakePieces[0].transform.position.x, topEdge);
            }

            predictedPositions.Add(snakePieces[0].transform.position);
            predictedDirections.Add(curDirection);
        }
    }

    /// <summary>
    /// The authoritative step on the server. After moving, it sends every piece's position and
    /// direction to all clients.
    /// </summary>
    private void Move()
    {
        if (moveTimer > 0)
        {
            moveTimer -= Time.deltaTime;
        }
        else
        {
            moveTimer = movingInterval;

            if (moveInputQueue.Count > 0)
            {
                Vector2 localBend = Vector2.zero;
                if (curDirection.x != 0)
                {
                    localBend = new Vector2(-curDirection.x, moveInputQueue[0].y);
                }
                else
                {
                    localBend = new Vector2(moveInputQueue[0].x, -curDirection.y);
                }

                curDirection = moveInputQueue[0];

                moveInputQueue.RemoveAt(0);

                // Add bend
                var bend = new BendData
                {
                    position = snakePieces[0].transform.position,
                    direction = localBend
                };
                bends.Add(bend);
                CmdAddBend(bend);
            }

            // Both positions are saved before the body shifts. lastPos is the tail's old cell,
            // where a new piece can appear behind the tail without overlapping it.
            var nextPos = (Vector2)snakePieces[0].transform.position;
            var lastPos = (Vector2)snakePieces[snakePieces.Count - 1].transform.position;
            for (int i = snakePieces.Count - 1; i > 0; i--)
            {
                snakePieces[i].direction = (snakePieces[i - 1].transform.position - snakePieces[i].transform.position).normalized;
                snakePieces[i].isHead = false;
                snakePieces[i].transform.position = snakePieces[i - 1].transform.position;

                BendData bendToRemove = null;
                // Check if the snake is on a bend
                foreach (var bend in bends)
                {
                    if (bend.position == snakePieces[i].transform.position)
                    {
                        snakePieces[i].direction = bend.direction;

                        if (i != snakePieces.Count - 1)
                            break;

                        bendToRemove = bend;
                        break;
                    }
                }

                if (bendToRemove != null)
                {
                    bends.Remove(bendToRemove);
                    CmdRemoveBend(bendToRemove);
                }
            }

            // Growth adds the new piece to the end of the list and announces it in that order,
            // then adds one to the score.
            if (queueNewPiece)
            {
                // Spawn new piece
                GameObject newPiece = Instantiate(snakePiecePrefab, lastPos, Quaternion.identity);
                NetworkServer.Spawn(newPiece);
                SnakePiece snakePiece = newPiece.GetComponent<SnakePiece>();
                snakePiece.userId = userId;
                snakePieces.Add(snakePiece);
                RpcAddSnakePiece(snakePiece.netIdentity);
                SFXManager.instance.PlayCrunch();

                AddScore();

                queueNewPiece = false;
            }

            // The head is placed from the saved position, so the shift above cannot change where
            // it goes.
            snakePieces[0].transform.position = nextPos + curDirection;
            snakePieces[0].direction = curDirection;
            snakePieces[0].isHead = true;

            if (snakePieces[0].transform.position.x > rightEdge)
            {
                snakePieces[0].transform.position = new Vector2(leftEdge, snakePieces[0].transform.position.y);
            }
            else if (snakePieces[0].transform.position.x < leftEdge)
            {
                snakePieces[0].transform.position = new Vector2(rightEdge, snakePieces[0].transform.position.y);
            }

            if (snakePieces[0].transform.position.y > topEdge)
            {
                snakePieces[0].transform.position = new Vector2(snakePieces[0].transform.position.x, botEdge);
            }
            else if (snakePieces[0].transform.position.y < botEdge)
            {
                snakePieces[0].transform.position = new Vector2(snakePieces[0].transform.position.x, topEdge);
            }

            // Send server state to all clients, including owner
            if (isServer)
            {
                // The arrays use the same indices as snakePieces, with index 0 as the head.
                // Receivers depend on this.
                Vector2[] positions = new Vector2[snakePieces.Count];
                Vector2[] directions = new Vector2[snakePieces.Count];
                for (int i = 0; i < snakePieces.Count; i++)
                {
                    positions[i] = snakePieces[i].transform.position;
                    directions[i] = snakePieces[i].direction;
                }
                RpcReconcileState(positions, directions);
            }
        }
    }

    [ClientRpc]
    private void RpcReconcileState(Vector2[] serverPositions, Vector2[] serverDirections)
    {
        if (!isLocalPlayer && !isServer) // Non-owner clients
        {
            // Apply server state directly
            for (int i = 0; i < snakePieces.Count; i++)
            {
                if (i < serverPositions.Length)
                {
                    snakePieces[i].transform.position = serverPositions[i];
                    snakePieces[i].direction = serverDirections[i];
                    snakePieces[i].isHead = i == 0;
                }
            }
        }
        else if (isLocalPlayer) // Owner reconciliation
        {
            // Find matching prediction
            int reconcileIndex = -1;

            // Look for matching server position in our predictions
            for (int i = 0; i < predictedPositions.Count; i++)
            {
                // For example, with predictions (11,10), (12,10), (13,10) and the server head at
                // (12,10), the index is 1, so two entries are removed and (13,10) remains.
                if (Vector2.Distance(predictedPositions[i], serverPositions[0]) < 0.1f)
                {
                    reconcileIndex = i;
                    break;
                }
            }

            if (reconcileIndex >= 0)
            {
                // Remove older predictions
                predictedPositions.RemoveRange(0, reconcileIndex + 1);
                predictedDirections.RemoveRange(0, reconcileIndex + 1);
            }
            else
            {
                // Check if prediction differs significantly from server
                bool needsSync = false;
                float maxDist = 0;

                for (int i = 0; i < snakePieces.Count; i++)
                {
                    if (i < serverPositions.Length)
                    {
                        float dist = Vector2.Distance(snakePieces[i].transform.position, serverPositions[i]);
                        // One unit is a single grid step, so smaller drift is left for later steps
                        // to correct.
                        if (dist > 1f) // Threshold for major desync
                        {
                            maxDist = Mathf.Max(maxDist, dist);
                            needsSync = true;
                        }
                    }
                }

                if (needsSync)
                {
                    // Sync to server state
                    Debug.Log("Syncing local player, max dist: " + maxDist);
                    for (int i = 0; i < snakePieces.Count; i++)
                    {
                        if (i < serverPositions.Length)
                        {
                            snakePieces[i].transform.position = serverPositions[i];
                            snakePieces[i].direction = serverDirections[i];
                            snakePieces[i].isHead = i == 0;
                        }
                    }

                    // Clear predictions since we've synced
                    predictedPositions.Clear();
                    predictedDirections.Clear();
                }
            }

            lastServerUpdateTime = Time.time;
        }
    }

    private void CheckHead()
    {
        // check collision against snake pieces and fruit
        var hits = Physics2D.OverlapCircleAll(snakePieces[0].transform.position, 0.25f);
        foreach (var hit in hits)
        {
            // Check if the hit is a snake piece
            if (hit.GetComponent<SnakePiece>() != null)
            {
                // Check if the hit is not the snake head moving to the same place
                if (hit.transform != snakePieces[0].transform)
                {
                    // Die
                    Debug.Log($"Crashed into {hit.name}", gameObject);
                    isDead = true;
                    NetGameManager.instance.GameOver(playerType == PlayerType.master ? PlayerType.observer : PlayerType.master);
                    SFXManager.instance.PlayDeath();
                }
            }

            if (hit.GetComponent<Fruit>() != null)
            {
                queueNewPiece = true;
                NetGameManager.instance.DestroyFruit(hit.transform.position);
            }
        }
    }


    /// <summary>
    /// Editor drawing of the field bounds and the head's collision circle.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.DrawWireCube(transform.position, new Vector3(fieldSize.x, fieldSize.y));

        if (snakePieces.Count > 0)
            Gizmos.DrawWireSphere(snakePieces[0].transform.position, 0.25f);
    }

    [Command]
    private void CmdAddBend(BendData bend)
    {
        serverBends.Add(bend);
        RpcAddBend(bend);
    }

    [Command]
    private void CmdRemoveBend(BendData bend)
    {
        serverBends.Remove(bend);
        RpcRemoveBend(bend);
    }

    [ClientRpc]
    private void RpcAddBend(BendData bend)
    {
        // The owning client already added the bend in PredictMove, so it skips this one. Removal
        // in RpcRemoveBend follows the same rule.
        if (!isLocalPlayer)
            bends.Add(bend);
    }

    [ClientRpc]
    private void RpcRemoveBend(BendData bend)
    {
        if (!isLocalPlayer)
            bends.Remove(bend);
    }
}
