using System.Linq;
using UnityEngine;
using Xunit;

// The scene is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SnakeTests
{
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
}
