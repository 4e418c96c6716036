// Stand-in for the game's small helpers (Utils, StringExtensionMethods, ZLog, Version, DUtils) and its
// per-frame updater lists (IMonoUpdater, MonoUpdaters, MonoUpdatersExtra). Not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same number for the same text in every run.
    public static int GetStableHashCode(this string str)
    {
        uint h = 2166136261u;
        foreach (char c in str)
        {
            h = (h ^ c) * 16777619u;
        }
        return (int)h;
    }
}

public static class Utils
{
    public static float DistanceSqr(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, y = v1.y - v0.y, z = v1.z - v0.z;
        return x * x + y * y + z * z;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);

    // 0 below min, 1 above max, linear between.
    public static float LerpStep(float l, float h, float v) => Mathf.Clamp01((v - l) / (h - l));

    public static Camera GetMainCamera() => Camera.main;

    // The name without the "(Clone)" Instantiate adds.
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
}

public static class DUtils
{
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;
    public static float SmoothStep(float p_Min, float p_Max, float p_X)
    {
        float t = Mathf.Clamp01((p_X - p_Min) / (p_Max - p_Min));
        return t * t * (3f - 2f * t);
    }
}

public static class ZLog
{
    public static void Log(object o) => Console.WriteLine(o);
}

public static class Version
{
    public static string GetVersionString(bool includeMercurialHash = false) => "0.0.1-standin";
}

public interface IMonoUpdater
{
    void CustomFixedUpdate(float deltaTime);
    void CustomUpdate(float deltaTime, float time);
    void CustomLateUpdate(float deltaTime);
}

public static class MonoUpdatersExtra
{
    // Runs CustomUpdate on a copy of the list, so members may leave it while it runs.
    public static void CustomUpdate(List<IMonoUpdater> container, List<IMonoUpdater> source, float deltaTime, float time)
    {
        container.Clear();
        container.AddRange(source);
        foreach (IMonoUpdater u in container) u.CustomUpdate(deltaTime, time);
    }

    public static void CustomLateUpdate(List<IMonoUpdater> container, List<IMonoUpdater> source, float deltaTime)
    {
        container.Clear();
        container.AddRange(source);
        foreach (IMonoUpdater u in container) u.CustomLateUpdate(deltaTime);
    }
}

// The one behaviour that ticks every updater list each frame.
public class MonoUpdaters : MonoBehaviour
{
    private readonly List<IMonoUpdater> m_update = new List<IMonoUpdater>();

    private static List<IMonoUpdater>[] Lists()
        => new[] { ZSyncTransform.Instances, InstanceRenderer.Instances, LightFlicker.Instances, ZSFX.Instances, EffectArea.Instances };

    private void Update()
    {
        float dt = Time.deltaTime, time = Time.time;
        foreach (List<IMonoUpdater> list in Lists()) MonoUpdatersExtra.CustomUpdate(m_update, list, dt, time);
    }

    private void LateUpdate()
    {
        float dt = Time.deltaTime;
        foreach (List<IMonoUpdater> list in Lists()) MonoUpdatersExtra.CustomLateUpdate(m_update, list, dt);
    }
}
