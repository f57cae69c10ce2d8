/*
 * Plays the crunch, turn and death clips as one-shots on one AudioSource. Awake stores the newest
 * instance for static access.
 */
using UnityEngine;

public class SFXManager : MonoBehaviour
{
    public static SFXManager instance;
    public AudioSource audioSource;
    public AudioClip crunchClip;
    public AudioClip turnClip;
    public AudioClip deathClip;

    private void Awake()
    {
        instance = this;
    }

    public void PlayCrunch()
    {
        audioSource.PlayOneShot(crunchClip);
    }

    public void PlayTurn()
    {
        audioSource.PlayOneShot(turnClip);
    }

    public void PlayDeath()
    {
        audioSource.PlayOneShot(deathClip);
    }
}
