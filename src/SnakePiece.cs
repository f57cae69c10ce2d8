/*
 * Plain networked fields for a piece: a user id, a direction and a head flag.
 */
using UnityEngine;
using Mirror;

public class SnakePiece : NetworkBehaviour
{
    public string userId;
    public Vector2 direction;
    public bool isHead;
}
