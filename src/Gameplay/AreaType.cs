namespace Gameplay {
    /// <summary>
    /// Field is a city, Meadow a field, Yard a monastery.
    /// </summary>
    public enum AreaType {
        Field,
        Road,
        Meadow,
        Yard
    }
}
