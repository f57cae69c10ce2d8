using System;
using UnityEngine;

// The on-screen arrow buttons call Up, Down, Left and Right.
public class ButtonSet : MonoBehaviour
{
    public static event Action OnUp;
    public static event Action OnDown;
    public static event Action OnLeft;
    public static event Action OnRight;

    public void Up()
    {
        OnUp?.Invoke();
    }

    public void Down()
    {
        OnDown?.Invoke();
    }

    public void Left()
    {
        OnLeft?.Invoke();
    }

    public void Right()
    {
        OnRight?.Invoke();
    }
}
