using System;

/// <typeparam name="T">type of value stored, in this class value equality is checked using Equals so make sure it's valid.</typeparam>
public class CallbackValue<T>
{
    private T cachedValue;
    /// <summary>
    /// Public field: assigning with = replaces every existing subscriber.
    /// </summary>
    public Action<T> onChanged;

    public CallbackValue()
    {

    }

    public CallbackValue(T cachedValue)
    {
        this.cachedValue = cachedValue;
    }

    /// <summary>
    /// If set value to this Value it will call callbacks
    /// </summary>
    public T Value
    {
        get => cachedValue;

        // A null cached value never counts as equal, so assigning null again still fires
        // onChanged.
        set
        {
            // only set if value is different
            if (cachedValue != null && cachedValue.Equals(value))
                return;
            // value is different, update cached value and call callbacks
            cachedValue = value;
            onChanged?.Invoke(cachedValue);
        }
    }

    /// <summary>
    /// Always fires onChanged, even when value equals the cached one.
    /// </summary>
    public void ForceSet(T value)
    {
        cachedValue = value;
        onChanged?.Invoke(cachedValue);
    }

    /// <summary>
    /// Set value without call callbacks
    /// </summary>
    public void SetNoCallback(T value)
    {
        cachedValue = value;
    }
}
