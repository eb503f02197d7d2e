// Stand-in for the Unity engine (UnityEngine): logging, screen, camera projection, immediate-mode GUI. Not the real product.
using System;
namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }

    public static class Screen
    {
        public static int width => StandIn.screenWidth;
        public static int height => StandIn.screenHeight;
    }

    // A perspective camera: world points to viewport (0..1 across the screen, z = depth along its forward).
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float aspect => (float)Screen.width / Screen.height;
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * v.z;
            return h == 0f ? new Vector3(0.5f, 0.5f, v.z) : new Vector3(0.5f + 0.5f * v.x / (h * aspect), 0.5f + 0.5f * v.y / h, v.z);
        }
    }

    // The OnGUI pass runs a Layout event, then a Repaint event, once a frame.
    public enum EventType { Repaint = 7, Layout = 8 }
    public class Event
    {
        public EventType type;
        public static Event current { get; internal set; } = new Event { type = EventType.Repaint };
    }

    // Nothing is drawn.
    public static class GUI
    {
        public static Color color = Color.white;
        public static void DrawTexture(Rect position, Texture image) { }
    }
}
