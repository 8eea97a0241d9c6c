using Managers;
using TMPro;
using Tools;
using UnityEngine;
using UnityEngine.UI;

namespace UI_Scripts
{
    /// <summary>
    /// A save slot button: an empty slot starts a new game, a saved one loads it.
    /// </summary>
    public class SaveUI : MonoBehaviour
    {
        public Button button;
        public TextMeshProUGUI label;

        public void Initialize(int idx, SaveData save)
        {
            label.text = save == null ? $"Slot {idx}: empty" : $"Slot {idx}: saved game";
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                if (save == null)
                    SavingManager.CreateNewSave(idx);
                else
                    SavingManager.LoadGame(save);
            });
        }
    }
}
