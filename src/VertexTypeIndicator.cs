using TMPro;
using UnityEngine;

/// <summary>
/// Shows the area type under the meeple being dragged.
/// </summary>
public class VertexTypeIndicator : MonoBehaviour
{
    public TextMeshProUGUI vertexText;

    public void Disable()
    {
        gameObject.SetActive(false);
    }

    public void UpdateVertexText(string text)
    {
        gameObject.SetActive(true);
        vertexText.text = text;
    }
}
