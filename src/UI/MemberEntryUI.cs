using System;
using System.Collections.Generic;
using TMPro;
using Unity.Services.Friends.Models;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A row of the friends screen: the member's name and buttons that call back with the member's id.
/// </summary>
public class MemberEntryUI : MonoBehaviour
{
    public TextMeshProUGUI nameText;
    public List<Button> buttons = new List<Button>();

    /// <summary>
    /// The callbacks go to the buttons in order.
    /// </summary>
    public void Initialize(Member member, params Action<string>[] callbacks)
    {
        name = member.Profile?.Name ?? member.Id;
        nameText.text = name;
        for (int i = 0; i < callbacks.Length; i++)
        {
            Action<string> callback = callbacks[i];
            buttons[i].onClick.AddListener(() => callback(member.Id));
        }
    }
}
