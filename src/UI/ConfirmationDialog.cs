/*
 * One dialog per scene, reached through static methods that forward to the instance Awake stored.
 * Open shows Yes and No, or OK alone, and keeps the action. Confirm hides the dialog before
 * running the action, while Cancel only hides it.
 */
using System;
using TMPro;
using UnityEngine;

/// <summary>
/// A message with Yes and No, or with OK alone; Yes and OK run the given action.
/// </summary>
public class ConfirmationDialog : MonoBehaviour
{
    /// <summary>
    /// Stays null until an instance wakes, so the static methods throw NullReferenceException if
    /// they are called earlier.
    /// </summary>
    private static ConfirmationDialog current;

    public GameObject dialog;
    public TextMeshProUGUI messageText;
    public GameObject confirmButton;
    public GameObject cancelButton;
    public GameObject okButton;

    private Action onConfirm;

    private void Awake()
    {
        current = this;
        dialog.SetActive(false);
    }

    public static void InitializeConfirmation_Static(string message, Action onConfirm)
    {
        current.Open(message, onConfirm, true);
    }

    public static void InitializeOK_Static(string message, Action onOk = null)
    {
        current.Open(message, onOk, false);
    }

    private void Open(string message, Action action, bool askConfirmation)
    {
        messageText.text = message;
        // A second Open before an answer replaces the pending action, and the earlier action never
        // runs.
        onConfirm = action;
        confirmButton.SetActive(askConfirmation);
        cancelButton.SetActive(askConfirmation);
        okButton.SetActive(!askConfirmation);
        dialog.SetActive(true);
        Debug.Log("Dialog: " + message);
    }

    public void Confirm()
    {
        dialog.SetActive(false);
        // The action runs after hiding, so an action that opens a new dialog leaves that new
        // dialog visible.
        onConfirm?.Invoke();
    }

    public void Cancel()
    {
        dialog.SetActive(false);
    }
}
