// Stand-in for the game's networking namespace: one process is both server and client, so only the manager's handle exists.
using UnityEngine;

namespace RoR2.Networking
{
    public class NetworkManagerSystem : MonoBehaviour
    {
    }
}
