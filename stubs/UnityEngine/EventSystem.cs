// Stand-in for Unity's UI EventSystem (see README): its Update counts the frames it has run.
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public int UpdateCount { get; private set; }

        protected virtual void Update() => UpdateCount++;
    }
}
