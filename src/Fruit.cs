/*
 * A networked marker with no members; DestroyFruit finds fruit by it.
 */
using Mirror;

public class Fruit : NetworkBehaviour
{
}
