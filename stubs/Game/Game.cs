// Stand-in for the game's classes that the plug-in uses (Assembly-CSharp, global namespace): the
// musical valuables, the player, the level and the input manager, with only the members it calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// One instrument: musicKeys holds one Sound per key group; a key index is group x numberOfOctaves
// + semitones above that group's clip
public class MusicalValuableLogic : MonoBehaviour
{
    public List<Sound> musicKeys = new List<Sound>();
    public int numberOfOctaves;
    int numberOfKeys;

    void Awake() { numberOfKeys = musicKeys.Count; }

    public void PlayKey(int key, int _)
    {
        Sound sound = musicKeys[key / numberOfOctaves];
        sound.Pitch = (float)Math.Pow(2.0, key % numberOfOctaves / 12.0);
        sound.Source.clip = sound.Sounds[0];
        sound.Source.pitch = sound.Pitch;
        sound.Source.Play();
    }

    public void MusicKeyPressedRPC(int key, int _) { PlayKey(key, _); }
}

public class Sound
{
    public AudioClip[] Sounds;
    public AudioSource Source;
    public float Pitch;
}

public class PhysGrabObject : MonoBehaviour
{
    public Vector3 midPoint;
}

public class PhysGrabObjectGrabArea : MonoBehaviour { }

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    void Awake() { instance = this; }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    float disabledUntil;
    void Awake() { instance = this; }

    public void InputDisable(float time) { disabledUntil = Time.unscaledTime + time; }

    public bool InputDisabled { get { return Time.unscaledTime < disabledUntil; } }
}

public class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    float unlockTimer;
    void Awake() { instance = this; }
}

// Getters of the player's input; NoInlining so that the plug-in's Harmony prefixes are reached
public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyDown(KeyCode key) { return Input.GetKeyDown(key); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMovementX() { return (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 GetMovement() { return new Vector2(GetMovementX(), (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f)); }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    void Awake() { Instance = this; }
}

public class Level : UnityEngine.Object { }

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    void Awake() { instance = this; }
}

public static class SemiFunc
{
    // A level runs while the host has one set
    public static bool RunIsLevel() { return RunManager.instance != null && RunManager.instance.levelCurrent != null; }
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;
    void Awake() { instance = this; }
}
