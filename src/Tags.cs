/*
 * Two MonoBehaviour components whose only state is a public integer Index, stored per game object.
 */
using UnityEngine;

namespace IxraTia
{
    public class BlockTag : MonoBehaviour
    {
        public int Index;
    }

    public class HandleTag : MonoBehaviour
    {
        public int Index;
        public const int Top = 0b100;
        public const int Arrow = 100;
    }
}
