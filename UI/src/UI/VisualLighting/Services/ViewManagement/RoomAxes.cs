using System;

namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>Which of the floor and ceiling drop-downs of the bounds footer changed (a bit mask).</summary>
[Flags]
public enum RoomAxes : byte
{
    None = 0,
    Floor = 1,
    Ceiling = 2
}
