/*
 * Sends messages to the Unity console and, once an instance has woken, also into an on-screen log
 * list. Awake stores the instance in a static field, through which the static methods reach the
 * scene's prefab and parent objects. CreateText copies a text object at a world position projected
 * into screen space.
 */
using Gameplay;

using System.Collections.Generic;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace Carcassonne
{
    public class Debug : MonoBehaviour
    {
        private static Debug current;

        public Transform logContent;
        public GameObject logObjectPrefab;
        public TextMeshProUGUI simpleText;
        private static Dictionary<AreaType, Color> colors = new Dictionary<AreaType, Color>();

        void Awake()
        {
            current = this;
            try
            {
                // Dictionary.Add throws if the key already exists, as when a later instance wakes,
                // and the empty catch lets those repeats pass silently.
                colors.Add(AreaType.Field, Color.yellow);
                colors.Add(AreaType.Road, Color.gray);
                colors.Add(AreaType.Meadow, Color.green);
                colors.Add(AreaType.Yard, Color.red);
            }
            catch { }
        }

        public static void LogInGame(object toLog, bool fadeOut = true)
        {
            UnityEngine.Debug.Log(toLog);
            // Until an instance has woken, messages reach only the console.
            current?.LogNotStatic(toLog, fadeOut);
        }
        public static void Log(object toLog)
        {
            UnityEngine.Debug.Log(toLog);
        }
        public static void LogError(object toLog)
        {
            UnityEngine.Debug.LogError(toLog);
        }
        public static void ShowError(object toLog)
        {
            UnityEngine.Debug.LogError(toLog);
        }

        public static TextMeshProUGUI CreateText(object toLog, Vector3 position)
        {
            return current.CreateTextNotStatic(toLog, position);
        }

        void LogNotStatic(object toLog, bool fadeOut = true)
        {
            var textObj = Instantiate(logObjectPrefab, logContent);
            // The newest entry goes first, so the list reads from newest to oldest.
            textObj.transform.SetAsFirstSibling();
            var myText = textObj.GetComponent<TextMeshProUGUI>();
            myText.text = toLog.ToString();
            if (fadeOut)
            {
                // Alpha goes from 1 to 0 over 3 seconds after a 2-second delay, and the entry is
                // then destroyed, so it lasts about 5 seconds.
                LeanTween.value(myText.gameObject, (Color a) => { myText.color = a; }, new Color(1, 1, 1, 1), new Color(1, 1, 1, 0), 3).setDelay(2).setOnComplete(() => { Destroy(textObj); });
            }
        }
        TextMeshProUGUI CreateTextNotStatic(object toLog, Vector3 position)
        {
            var screenPoint = Camera.main.WorldToScreenPoint(position);
            var textObj = Instantiate(simpleText.gameObject, screenPoint, Quaternion.identity, transform);
            var myText = textObj.GetComponent<TextMeshProUGUI>();
            myText.text = toLog.ToString();
            return myText;
        }
    }
}
