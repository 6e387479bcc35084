// Stand-in for the Unity engine: what the plugin calls, and what a host needs to drive it.
using System.Reflection;

namespace UnityEngine;

public class GameObject
{
    // Every object, until the host clears the scene.
    public static List<GameObject> s_scene = new();

    public string name;
    public bool activeSelf = true;
    public Transform transform;
    internal List<Component> m_components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
        s_scene.Add(this);
    }

    /// <summary>
    /// Only this object's flag changes. In Unity, deactivating a parent also makes its children
    /// inactive in the hierarchy, while here children stay active, and both the raycast and
    /// OverlapSphere check only activeSelf.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

    public T GetComponentInParent<T>() =>
        GetComponent<T>() ?? (transform.parent == null ? default : transform.parent.gameObject.GetComponentInParent<T>());

    // Wakes the new component, as the engine does.
    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        m_components.Add(component);
        component.Call("Awake");
        return component;
    }
}

public class Component
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

    /// <summary>
    /// A method that no component has is skipped silently, unlike Unity, whose default SendMessage
    /// logs an error when there is no receiver.
    /// </summary>
    public void SendMessage(string methodName)
    {
        foreach (Component component in gameObject.m_components.ToList())
            component.Call(methodName);
    }

    internal void Call(string methodName) =>
        GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
}

public class Transform : Component
{
    public Vector3 position;
    public Transform parent;
}

public class MonoBehaviour : Component
{
}

public class Collider : Component
{
}

// A UI object's rectangle on the screen.
public class RectTransform : Component
{
    public float x, y, width, height;

    internal bool Contains(Vector3 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
}

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;

    public static float Distance(Vector3 a, Vector3 b) => System.Numerics.Vector3.Distance(new(a.x, a.y, a.z), new(b.x, b.y, b.z));
}

public static class Mathf
{
    public static int Min(int a, int b) => Math.Min(a, b);
}

public enum KeyCode
{
    LeftShift, RightShift
}

public static class Input
{
    public static Vector3 mousePosition;
    // The mouse buttons and keys pressed in this frame.
    public static HashSet<object> s_pressed = new();

    public static bool GetMouseButtonDown(int button) => s_pressed.Contains(button);
    public static bool GetKey(KeyCode key) => s_pressed.Contains(key);
}

public static class Physics
{
    // A collider is a point at its object's position.
    public static Collider[] OverlapSphere(Vector3 origin, float radius) =>
        GameObject.s_scene.Where(o => o.activeSelf).SelectMany(o => o.m_components.OfType<Collider>())
            .Where(c => Vector3.Distance(c.transform.position, origin) <= radius).ToArray();
}
