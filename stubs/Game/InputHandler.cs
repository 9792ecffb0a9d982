// Stand-in for the game's own input handler (see README): a MonoBehaviour in the global
// namespace, as the game has it, whose Update reads the frame's input.
using UnityEngine;

public sealed class InputHandler : MonoBehaviour
{
    public int UpdateCount { get; private set; }

    private void Update() => UpdateCount++;
}
