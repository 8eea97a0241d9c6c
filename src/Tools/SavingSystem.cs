using System;
using System.IO;
using UnityEngine;

namespace Tools
{
    public static class SavingSystem
    {
        /// <summary>
        /// Reads the save of a slot from persistentDataPath; null when the slot has none.
        /// </summary>
        public static SaveData Load(int id)
        {
            string path = Path.Combine(Application.persistentDataPath, $"save{id}.json");
            if (!File.Exists(path)) return null;

            return JsonUtility.FromJson<SaveData>(File.ReadAllText(path));
        }
    }

    [Serializable]
    public class SaveData
    {
        public int ID;
    }
}
