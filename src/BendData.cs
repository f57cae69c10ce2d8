/*
 * A serializable pair of public fields: a position and a direction.
 */
using System;
using UnityEngine;

[Serializable]
public class BendData
{
    public Vector3 position;
    public Vector2 direction;
}
