using System;
using System.Collections;
using TMPro;
using UnityEngine;

/// <summary>
/// Covers the screen while a scene or the menu loads, showing the progress until it reaches 100.
/// </summary>
public class LoadingScreen : MonoBehaviour
{
    private static LoadingScreen current;

    public GameObject screen;
    public TextMeshProUGUI progressText;

    private void Awake()
    {
        current = this;
        // Kept across scene loads so it can cover the scene that replaces this one.
        DontDestroyOnLoad(gameObject);
        screen.SetActive(false);
    }

    public static void Show_Static(AsyncOperation operation)
    {
        current.StartCoroutine(current.Track(operation));
    }

    public static void Show_Static(Progress<int> progress)
    {
        current.SetProgress(0);
        progress.ProgressChanged += (_, value) => current.SetProgress(value);
    }

    private IEnumerator Track(AsyncOperation operation)
    {
        while (!operation.isDone)
        {
            SetProgress((int)(operation.progress * 100));
            yield return null;
        }

        SetProgress(100);
    }

    private void SetProgress(int value)
    {
        progressText.text = $"{value}%";
        screen.SetActive(value < 100);
        Debug.Log($"Loading: {value}%");
    }
}
