/*
 * Checks snake behaviour through the host's scene. Each test builds a fresh match with
 * Host.BuildScene, which clears the old one, and mostly advances it with Host.Step, one cell per
 * move. It then compares the pieces' cells, head first. Clearing isServer after spawning makes a
 * snake run as a remote owner's client, and clearing isLocalPlayer gives a snake the buttons don't
 * steer.
 */
using System.Linq;
using UnityEngine;
using Xunit;

// The scene is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SnakeTests
{
    /// <summary>
    /// Same start as Host.Main: a zero-time frame so Start runs, then StartGame.
    /// </summary>
    private static SnakeController StartMatch(params Vector2[] fruitCells)
    {
        var snake = Host.BuildScene(fruitCells);
        Scene.RunFrame(0);
        snake.StartGame();
        return snake;
    }

    private static Vector2[] Cells(SnakeController snake) =>
        snake.snakePieces.Select(piece => (Vector2)piece.transform.position).ToArray();

    [Fact]
    public void StartGameMakesThreePiecesInARowWithTheHeadAtTheStartOffset()
    {
        var snake = StartMatch();

        Assert.Equal(new Vector2[] { new(10, 10), new(9, 10), new(8, 10) }, Cells(snake));
    }

    [Fact]
    public void AnArrowKeyTurnsAtTheNextMoveAndTheReverseIsIgnored()
    {
        var snake = StartMatch();
        Host.Step(snake);
        // A lone frame with Up held; the test expects the turn queued, not yet applied.
        Scene.RunFrame(0.1f, KeyCode.UpArrow);
        Assert.Equal(Vector2.right, snake.curDirection);

        Host.Step(snake);
        // From (11,10) the next move goes up to (11,11). Down, the reverse, is dropped, so the
        // head ends at (11,12).
        Host.Step(snake, KeyCode.DownArrow);

        Assert.Equal(new Vector2(11, 12), Cells(snake)[0]);
    }

    [Fact]
    public void TheOnScreenButtonsTurnTheSnake()
    {
        var snake = StartMatch();
        // Instantiate copies the identity's public flags, so this clone is server and local player
        // until the next line clears the latter.
        var other = Object.Instantiate(snake.gameObject, Vector2.zero, Quaternion.identity).GetComponent<SnakeController>();
        other.netIdentity.isLocalPlayer = false;
        other.startOffset = new Vector2(-10, 0);
        other.StartGame();
        // Select is lazy: the taps and steps run only when Assert.Equal enumerates heads, and the
        // check on the other snake relies on that.
        var heads = new[] { Host.buttons.Up, Host.buttons.Left, Host.buttons.Down, Host.buttons.Right }.Select(tap =>
        {
            tap();
            Host.Step(snake);
            return Cells(snake)[0];
        });

        Assert.Equal(new Vector2[] { new(10, 11), new(9, 11), new(9, 10), new(10, 10) }, heads);
        Assert.Equal(new Vector2(14, 0), Cells(other)[0]);
    }

    [Fact]
    public void TheBodyFollowsTheTailClearsTheBendAndTheHeadWrapsAtTheEdge()
    {
        var snake = StartMatch();
        // With a field of 24, the test expects a head leaving y 12 upward to reappear at y -12.
        snake.fieldSize = new Vector2(24, 24);

        Host.Step(snake, KeyCode.UpArrow);
        Assert.Equal(new Vector3(10, 10), Assert.Single(snake.bends).position);
        Host.Step(snake);
        Assert.Equal(new Vector2[] { new(10, 12), new(10, 11), new(10, 10) }, Cells(snake));
        Assert.Empty(snake.bends);
        Host.Step(snake);

        Assert.Equal(new Vector2(10, -12), Cells(snake)[0]);
    }

    [Fact]
    public void EatingAFruitGrowsTheSnakeAtTheTailAndScores()
    {
        var snake = StartMatch(new Vector2(11, 10));
        Host.Step(snake);
        Host.Step(snake);

        Assert.DoesNotContain(Physics2D.OverlapCircleAll(new Vector2(11, 10), 0.1f), hit => hit.GetComponent<Fruit>() != null);
        // Growth keeps the tail at (9,10) instead of advancing it, giving four pieces.
        Assert.Equal(new Vector2[] { new(12, 10), new(11, 10), new(10, 10), new(9, 10) }, Cells(snake));
        Assert.Equal(1, snake.Score);
        Assert.Equal("1", NetGameManager.instance.localScoreText.text);
    }

    [Fact]
    public void TurningIntoItselfEndsTheGameAndNamesTheOtherPlayer()
    {
        var snake = StartMatch(new Vector2(11, 10), new Vector2(12, 10));
        // The head goes to (11,10), (12,10) and (13,10), eating both fruit, then up, left and down
        // onto (12,10), which its body covers.
        foreach (var key in new KeyCode?[] { null, null, null, KeyCode.UpArrow, KeyCode.LeftArrow, KeyCode.DownArrow })
            Host.Step(snake, key);

        Assert.True(NetGameManager.instance.gameOver);
        Assert.Equal("observer wins", NetGameManager.instance.gameOverText.text);
        // After game over, Step's loop ends at once and the head stays on (12,10).
        Host.Step(snake);
        Assert.Equal(new Vector2(12, 10), Cells(snake)[0]);
    }

    [Fact]
    public void ARemotePlayerStartsTenCellsHigherWhenItOwnsTheBetElseZeroToNine()
    {
        var owner = Host.BuildScene();
        // Cleared before the first frame, so Start sees a client-only identity.
        owner.netIdentity.isServer = false;
        Scene.RunFrame(0);
        Assert.Equal(0, owner.startOffset.y);

        var other = Host.BuildScene();
        // The second BuildScene cleared the first scene and reset betData; nulling it before the
        // frame takes the other branch.
        GameData.betData = null;
        other.netIdentity.isServer = false;
        Scene.RunFrame(0);
        Assert.InRange(other.startOffset.y, -10, -1);
    }

    [Fact]
    public void ARemoteOwnersClientPredictsMovesAndBends()
    {
        var snake = StartMatch();
        snake.netIdentity.isServer = false;

        Host.Step(snake);
        Host.Step(snake, KeyCode.UpArrow);

        Assert.Equal(new Vector2[] { new(11, 11), new(11, 10), new(10, 10) }, Cells(snake));
        Assert.Equal(new Vector3(11, 10), Assert.Single(snake.bends).position);
    }
}
