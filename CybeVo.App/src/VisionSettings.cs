/*
 * Keeps one process-wide vision mode and raises Changed, with a null sender, when it changes.
 */
using System;

namespace CybeVo.App;

public static class VisionSettings
{
    private static VisionMode _vision;

    public static VisionMode Vision
    {
        get => _vision;
        set
        {
            // Reassigning the current value raises nothing.
            if (_vision != value)
            {
                _vision = value;
                Changed?.Invoke(null, EventArgs.Empty);
            }
        }
    }

    public static event EventHandler? Changed;
}
