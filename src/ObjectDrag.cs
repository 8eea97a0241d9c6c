/*
 * Moves the object with the mouse while it is held, keeping the offset between the grab point and
 * the object so it does not jump to the cursor. On release it rounds x and y to multiples of the
 * grid size, if one was given, and then runs the callback, if one was given. The two Initialize
 * overloads set these independently, so both can be used together.
 */
using System;
using UnityEngine;

/// <summary>
/// Lets the mouse drag the object; on drop it snaps to the grid, or calls back.
/// </summary>
public class ObjectDrag : MonoBehaviour
{
    private Vector3 gridSize;
    private Action onMoved;
    private Vector3 offset;

    public void Initialize(Vector3 gridSize)
    {
        this.gridSize = gridSize;
    }

    public void Initialize(Action onMoved)
    {
        this.onMoved = onMoved;
    }

    private static Vector3 MouseWorldPosition()
    {
        Vector3 position = Camera.main.ScreenToWorldPoint(Input.mousePosition);
        position.z = 0;
        return position;
    }

    private void OnMouseDown()
    {
        offset = transform.position - MouseWorldPosition();
    }

    private void OnMouseDrag()
    {
        transform.position = MouseWorldPosition() + offset;
    }

    private void OnMouseUp()
    {
        // A zero grid size, which is the default when only the callback overload was used, skips
        // snapping. With a size of (1, 1), a drop at (2.4, -0.6) lands on (2, -1).
        if (gridSize.x > 0 && gridSize.y > 0)
        {
            Vector3 position = transform.position;
            position.x = Mathf.Round(position.x / gridSize.x) * gridSize.x;
            position.y = Mathf.Round(position.y / gridSize.y) * gridSize.y;
            transform.position = position;
        }

        onMoved?.Invoke();
    }
}
