/*
 * Fills each save-slot entry in the UI with the save stored at its index, and starts play by
 * setting GameManager's current save and new-game flag, then loading the gameplay scene
 * asynchronously behind the loading screen.
 */
using System.Collections.Generic;
using UnityEngine;
using Tools;
using UI_Scripts;
using UnityEngine.SceneManagement;

namespace Managers
{
    public class SavingManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so the static methods' callers should reach it only after this object
        /// has woken.
        /// </summary>
        public static SavingManager Instance;

        [SerializeField] private List<SaveUI> saveUIs = new List<SaveUI>();

        private void Awake()
        {
            Instance = this;
        }

        public void Initialize()
        {
            // List position is the slot index: entry 0 shows SavingSystem.Load(0), entry 1 shows
            // Load(1).
            for (int i = 0; i < saveUIs.Count; i++)
            {
                SaveData save = SavingSystem.Load(i);
                saveUIs[i].Initialize(i, save);
            }
        }

        public static void CreateNewSave(int idx)
        {
            GameManager.CurrentSave = new SaveData
            {
                ID = idx
            };
            // Both fields are set before the scene load begins.
            GameManager.newGame = true;

            LoadingScreen.Show_Static(SceneManager.LoadSceneAsync("GameplayScene"));
        }

        public static void LoadGame(SaveData save)
        {
            GameManager.CurrentSave = save;
            GameManager.newGame = false;

            Debug.Log("Begin load.");
            LoadingScreen.Show_Static(SceneManager.LoadSceneAsync("GameplayScene"));
        }
    }
}
