// Stand-in for LeanTween: value and moveY tweens that run over the host's frames, with delay and
// completion callbacks.
using System;
using UnityEngine;

public class LTDescr
{
    internal float delay, start = Time.time;
    internal Action onComplete;
    public LTDescr setDelay(float d) { delay = d; return this; }
    public LTDescr setOnComplete(Action a) { onComplete = a; return this; }
}

public static class LeanTween
{
    /// Calls set with the value for the elapsed share of time on each frame until done.
    static LTDescr Run(GameObject owner, float time, Action<float> set)
    {
        var d = new LTDescr();
        Host.tweens.Add(() =>
        {
            if (owner == null) return false;
            float t = Mathf.Clamp01(time <= 0 ? 1 : (Time.time - d.start - d.delay) / time);
            if (Time.time - d.start < d.delay) return true;
            set(t);
            if (t < 1) return true;
            d.onComplete?.Invoke();
            return false;
        });
        return d;
    }

    public static LTDescr value(GameObject gameObject, Action<Color> callOnUpdate, Color from, Color to, float time) =>
        Run(gameObject, time, t => callOnUpdate(Color.Lerp(from, to, t)));

    public static LTDescr moveY(RectTransform rectTrans, float to, float time)
    {
        float from = rectTrans.localPosition.y;
        return Run(rectTrans.gameObject, time, t => rectTrans.localPosition = new Vector3(rectTrans.localPosition.x, from + (to - from) * t, rectTrans.localPosition.z));
    }
}
