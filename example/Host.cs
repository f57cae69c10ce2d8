using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Mirror;
using Object = UnityEngine.Object;

// The Unity host's part, and no more: builds the scene, runs frames and takes the keyboard from standard input.
// Arguments are fruit cells X,Y; each input line is up, down, left, right, "tap" and one of them, or empty.
public static class Host
{
    /// <summary>
    /// The ButtonSet of the Managers clone. Its events are static, so tapping this instance reaches
    /// every listener.
    /// </summary>
    public static ButtonSet buttons;

    public static SnakeController BuildScene(params Vector2[] fruitCells)
    {
        Scene.Clear();
        GameData.user_id = "host";
        GameData.isMaster = true;
        GameData.betData = new BetData { owner_id = "host" };

        var managers = new GameObject("Managers");
        var gameManager = managers.AddComponent<NetGameManager>();
        gameManager.localScoreText = new GameObject("Local score").AddComponent<Text>();
        gameManager.otherScoreText = new GameObject("Other score").AddComponent<Text>();
        gameManager.gameOverText = new GameObject("Game over").AddComponent<Text>();
        var sfx = managers.AddComponent<SFXManager>();
        sfx.audioSource = managers.AddComponent<AudioSource>();
        sfx.crunchClip = new AudioClip { name = "crunch" };
        sfx.turnClip = new AudioClip { name = "turn" };
        sfx.deathClip = new AudioClip { name = "death" };
        managers.AddComponent<ButtonSet>();
        // Only this clone enters the scene and gets Awake, so NetGameManager.instance and
        // SFXManager.instance point at it. Its fields still hold the Text, AudioSource and clips
        // made above, because Instantiate copies references.
        buttons = Object.Instantiate(managers, Vector2.zero, Quaternion.identity).GetComponent<ButtonSet>();

        var piece = new GameObject("Snake piece");
        piece.AddComponent<NetworkIdentity>();
        piece.AddComponent<SnakePiece>();
        piece.AddComponent<Collider2D>();

        var fruit = new GameObject("Fruit");
        fruit.AddComponent<NetworkIdentity>();
        fruit.AddComponent<Fruit>();
        fruit.AddComponent<Collider2D>();
        foreach (var cell in fruitCells)
            NetworkServer.Spawn(Object.Instantiate(fruit, cell, Quaternion.identity));

        var snake = new GameObject("Snake");
        snake.AddComponent<NetworkIdentity>();
        snake.AddComponent<SnakeController>().snakePiecePrefab = piece;
        var player = Object.Instantiate(snake, Vector2.zero, Quaternion.identity);
        NetworkServer.Spawn(player);
        // Awake has already run without these flags; Start, at the first RunFrame, sees them.
        player.GetComponent<NetworkIdentity>().isLocalPlayer = true;
        return player.GetComponent<SnakeController>();
    }

    // Runs frames until the snake has moved once or the game is over (for a second at most),
    // then a frame of no time, in which the head meets what it has moved onto.
    public static void Step(SnakeController snake, KeyCode? keyDown = null)
    {
        var head = snake.snakePieces[0].transform.position;
        Scene.RunFrame(0.1f, keyDown);
        // Record equality on Vector3 ends the loop on the frame the head changes cell. Frames 1 to
        // 9 plus the first make at most 10 frames of 0.1 s. The key is held only in the first
        // frame, since later calls pass none.
        for (int frame = 1; frame < 10 && head == snake.snakePieces[0].transform.position && !NetGameManager.instance.gameOver; frame++)
            Scene.RunFrame(0.1f);
        Scene.RunFrame(0);
    }

    public static void Main(string[] args)
    {
        // Each argument is split at its comma and parsed as X, then Y. All parsing finishes before
        // BuildScene, so a bad argument throws before the scene is touched.
        var snake = BuildScene(args.Select(arg => arg.Split(',')).Select(xy => new Vector2(float.Parse(xy[0]), float.Parse(xy[1]))).ToArray());
        // A zero-time frame runs Start on each new behaviour before StartGame.
        Scene.RunFrame(0);
        snake.StartGame();
        var keys = new Dictionary<string, KeyCode>
        {
            ["up"] = KeyCode.UpArrow, ["down"] = KeyCode.DownArrow, ["left"] = KeyCode.LeftArrow, ["right"] = KeyCode.RightArrow
        };
        var taps = new Dictionary<string, Action>
        {
            ["tap up"] = buttons.Up, ["tap down"] = buttons.Down, ["tap left"] = buttons.Left, ["tap right"] = buttons.Right
        };
        Print(snake);
        string line;
        while (!NetGameManager.instance.gameOver && (line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Tap words are not in keys, so a tap is followed by a Step with no key. Any other
            // line, including an empty one, just runs a Step.
            if (taps.TryGetValue(line, out var tap)) tap();
            Step(snake, keys.TryGetValue(line, out var key) ? key : null);
            Print(snake);
        }
    }

    private static void Print(SnakeController snake)
    {
        var manager = NetGameManager.instance;
        // The score Text stays null until UpdateScore writes it, which is why 0 is printed as a
        // fallback; the cast drops z.
        Console.WriteLine($"head {(Vector2)snake.snakePieces[0].transform.position}, length {snake.snakePieces.Count}, score {manager.localScoreText.text ?? "0"}" + (manager.gameOver ? ", " + manager.gameOverText.text : ""));
    }
}
