/*
 * Shows a spinner at a given position, or at this object's own position, until a task completes.
 * It runs a coroutine on the instance that woke last, so both static overloads need a Load to have
 * woken first.
 */
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// A spinner shown while a service call runs.
/// </summary>
public class Load : MonoBehaviour
{
    private static Load current;

    public GameObject spinner;

    private void Awake()
    {
        current = this;
        spinner.SetActive(false);
    }

    public static void Show_Static(Task task)
    {
        Show_Static(task, current.transform.position);
    }

    public static void Show_Static(Task task, Vector3 position)
    {
        current.StartCoroutine(current.Show(task, position));
    }

    private IEnumerator Show(Task task, Vector3 position)
    {
        spinner.transform.position = position;
        spinner.SetActive(true);
        // Checked once per frame; a faulted or cancelled task also counts as completed and hides
        // the spinner.
        yield return new WaitUntil(() => task.IsCompleted);
        spinner.SetActive(false);
    }
}
