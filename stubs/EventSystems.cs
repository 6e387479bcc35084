// Stand-in for Unity's UI events: the raycast that finds what the pointer is over.
namespace UnityEngine.EventSystems;

public class EventSystem : MonoBehaviour
{
    public static EventSystem current;

    private void Awake() => current = this;

    // Hits each active UI object whose rectangle holds the pointer.
    public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) =>
        raycastResults.AddRange(GameObject.s_scene
            .Where(o => o.activeSelf && o.GetComponent<RectTransform>()?.Contains(eventData.position) == true)
            .Select(o => new RaycastResult { gameObject = o }));
}

public class PointerEventData
{
    public Vector3 position;

    public PointerEventData(EventSystem eventSystem)
    {
    }
}

public struct RaycastResult
{
    public GameObject gameObject;
}
