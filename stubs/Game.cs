// Stand-in for the game's own classes that the plugin calls (global namespace). The host sets their
// fields: who grabs what, the game mode and whether the level is generated.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public bool spawned;
    public bool dead;
    public bool grabbed;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    // There is no physics simulation here to make kinematic or indestructible.
    public void OverrideKinematic(float time) { }
    public void OverrideIndestructible(float time) { }
}

public class PhysGrabber : MonoBehaviour
{
    public bool isLocal;
    public PlayerAvatar playerAvatar;
}

public class PlayerAvatar : MonoBehaviour
{
}

public static class GameManager
{
    /// <summary>
    /// 0 is single player, 1 is multiplayer.
    /// </summary>
    public static int gameMode;

    public static bool Multiplayer() => gameMode == 1;
}

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    private void Awake() => Instance = this;
}
