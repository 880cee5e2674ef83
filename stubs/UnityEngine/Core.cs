// Stand-in for the Unity engine (UnityEngine): plain types with the members the mod calls.
using System;
namespace UnityEngine
{
    public class Object : Il2CppSystem.Object { }
    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class GameObject : Object { }
    public class Transform : Component { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class Sprite : Object { }
    public class Material : Object { }
    public class AudioClip : Object { }
    public class AudioSource : Behaviour { }
    public struct Color { }
    public struct Rect { }
    public struct Vector3 { }
    public struct Quaternion { }
    public class GUIStyle { }
    public enum CursorLockMode { None, Locked, Confined }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
}
namespace UnityEngine.UI { public class Text : Behaviour { } }
namespace UnityEngine.SceneManagement { public struct Scene { } }
namespace UnityEngine.EventSystems { public class EventSystem : Behaviour { } }
