// Stand-in for PlayMaker's state machine component (see README): a MonoBehaviour in the global
// namespace, as the game has it, with the FSM's name and its current state.
using UnityEngine;

public sealed class PlayMakerFSM : MonoBehaviour
{
    public string FsmName { get; set; } = "";

    public string ActiveStateName { get; set; } = "";
}
