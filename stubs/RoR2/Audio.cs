// Stand-in for the Wwise sound calls the game uses (AkSoundEngine, AkGameObj, AkAudioListener, AkEvent). Nothing is heard.
using System.Collections.Generic;
using UnityEngine;

public enum AkCurveInterpolation { AkCurveInterpolation_Linear = 4 }

// Each posted event gets an id and is kept with the object it plays on until stopped; bus volumes are kept per emitter and listener.
public static class AkSoundEngine
{
    public sealed class Playing { public uint id; public string eventName; public GameObject gameObject; public bool stopped; }
    static uint lastId;
    internal static readonly List<Playing> plays = new List<Playing>();
    internal static readonly Dictionary<(GameObject emitter, GameObject listener), float> busVolumes = new Dictionary<(GameObject, GameObject), float>();
    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        if (string.IsNullOrEmpty(eventName)) return 0;
        var p = new Playing { id = ++lastId, eventName = eventName, gameObject = gameObject };
        plays.Add(p);
        return p.id;
    }
    public static void StopPlayingID(uint playingId, int transitionDuration, AkCurveInterpolation curve) { foreach (var p in plays) if (p.id == playingId) p.stopped = true; }
    public static void SetGameObjectOutputBusVolume(GameObject emitter, GameObject listener, float volume) => busVolumes[(emitter, listener)] = volume;
}
public class AkGameObj : MonoBehaviour { }
public class AkAudioListener : MonoBehaviour
{
    public class BaseListenerList { public readonly List<AkAudioListener> ListenerList = new List<AkAudioListener>(); }
    public static readonly BaseListenerList DefaultListeners = new BaseListenerList();
    void OnEnable() => DefaultListeners.ListenerList.Add(this);
    void OnDisable() => DefaultListeners.ListenerList.Remove(this);
}
// Posts its event when it starts.
public class AkEvent : MonoBehaviour
{
    public string eventName;
    void Start() => AkSoundEngine.PostEvent(eventName, gameObject);
}
