using UnityEngine;

/// <summary>
/// A shown invitation to join another player's game; MultiplayerManager keeps the ones it shows.
/// </summary>
public class GameInvite : MonoBehaviour
{

}
