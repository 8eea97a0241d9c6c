using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One local player slot of the setup screen.
/// </summary>
public class WaitingPlayerUI : MonoBehaviour
{
    public Image colorIcon;
    public TMP_InputField nameInput;
}
