// Stand-in for the game's world classes: the world manager (whether the world has started, the
// local player and its cameras), the player characters' registry, and the world menu manager
// with its hold-TAB details overlay and the FPS read-out inside it.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class WorldManager : MonoBehaviour
{
    public static WorldManager instance;
    public static PlayerCharacter localPlayerCharacter;

    public bool hasStarted;
    public bool localPlayerFullyReady;
    public PlayerCameraReferences playerCameraReferences;

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        hasStarted = true;
    }

    // The local player counts as ready once it is spawned and live.
    private void Update()
    {
        localPlayerFullyReady = hasStarted && localPlayerCharacter != null && localPlayerCharacter.isActiveAndEnabled;
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        localPlayerCharacter = null;
    }
}

public class PlayerCameraReferences : MonoBehaviour
{
    public Camera playerCamera;
    public Camera playerUICamera;
}

public class PlayerCharacter : MonoBehaviour
{
    public static Il2CppSystem.Collections.Generic.List<PlayerCharacter> allPlayerCharacters = new();

    public bool isLocalPlayer;

    private void Awake()
    {
        allPlayerCharacters.Add(this);
    }

    private void Start()
    {
        if (isLocalPlayer) WorldManager.localPlayerCharacter = this;
    }

    private void OnDestroy()
    {
        for (int i = allPlayerCharacters.Count - 1; i >= 0; i--)
            if (ReferenceEquals(allPlayerCharacters[i], this)) allPlayerCharacters.RemoveAt(i);
        if (WorldManager.localPlayerCharacter == this) WorldManager.localPlayerCharacter = null;
    }
}

public class WorldMenuManager : MonoBehaviour
{
    public Transform detailsOverlay;
    public bool detailsHeld;

    // The details overlay is shown while TAB is held.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (detailsOverlay != null && detailsOverlay.gameObject.activeSelf != detailsHeld)
            detailsOverlay.gameObject.SetActive(detailsHeld);
    }
}

public class FPSDisplay : MonoBehaviour
{
    public TMP_Text textField;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (textField == null || Time.unscaledDeltaTime <= 0f) return;
        textField.text = (int)Math.Round(1f / Time.unscaledDeltaTime) + " FPS";
    }
}
