// Stand-in for the game's players: the avatar with its chat, health and vision target, and the
// local player's controller.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>
    /// Every message that reached the chat.
    /// </summary>
    public static readonly List<string> chat = new List<string>();

    public bool isDisabled;
    public bool isCrawling;
    public PhotonView photonView;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerHealth playerHealth;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSend(string _message, string localeCode)
    {
        chat.Add(_message);
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    /// <summary>
    /// A player whose health runs out is disabled.
    /// </summary>
    public void Hurt(int damage)
    {
        health = Mathf.Max(0, health - damage);
        if (health == 0) GetComponent<PlayerAvatar>().isDisabled = true;
    }
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float playerOriginalSprintSpeed = 5f;
    public float SprintSpeed = 5f;

    private void Awake()
    {
        instance = this;
    }
}

public class PlayerTumble : MonoBehaviour
{
}
