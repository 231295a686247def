namespace DomainData.Arrangement
{
    using System;

    /// <summary>
    /// Immutable value object holding per-surface reflectance values inferred
    /// from the room geometry.
    /// </summary>
    public record RoomReflectances(double Ceiling, double Walls, double Floor) :
        IEquatable<RoomReflectances>
    {
    }
}
