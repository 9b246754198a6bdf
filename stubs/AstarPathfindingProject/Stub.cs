// Stand-in for the pathfinding package: one agent component with the movement fields the plugins scale.
using UnityEngine;

namespace Pathfinding
{
    public class AstarAgent : MonoBehaviour
    {
        public float maxSpeed = 5f;
        public float maxAcceleration = 10f;
    }
}
