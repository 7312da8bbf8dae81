namespace ManifoldSharp;

/// <summary>Process-wide boolean policy knobs.</summary>
public static class BooleanConfig
{
    /// <summary>
    /// The engine is stored as an int so a volatile field can be used; 0 is Exact, so the
    /// zero-initialized default is Exact.
    /// </summary>
    private static volatile int booleanEngineDefault;

    /// <summary>Set the default boolean engine.</summary>
    public static void SetDefaultEngine(BooleanEngine engine) =>
        booleanEngineDefault = engine switch
        {
            BooleanEngine.Exact => 0,
            BooleanEngine.Robust => 1,
            BooleanEngine.Auto => 2,
            _ => throw new ArgumentOutOfRangeException(nameof(engine), $"Unknown BooleanEngine value: {(int)engine}"),
        };

    /// <summary>Return the currently configured default boolean engine.</summary>
    public static BooleanEngine DefaultEngine() =>
        booleanEngineDefault switch
        {
            1 => BooleanEngine.Robust,
            2 => BooleanEngine.Auto,
            _ => BooleanEngine.Exact,
        };

    /// <summary>Restore policy knobs to their defaults.</summary>
    public static void ResetToDefaults() => SetDefaultEngine(BooleanEngine.Exact);
}

/// <summary>
/// Global quality control functions for circle tessellation.
/// </summary>
public static class Quality
{
    private static readonly object SyncRoot = new();
    private static double minCircularAngle = 10.0;
    private static double minCircularEdgeLength = 1.0;
    private static int circularSegments = 0;

    /// <summary>Set the minimum circular angle in degrees.</summary>
    public static void SetMinCircularAngle(double angle)
    {
        lock (SyncRoot)
        {
            minCircularAngle = angle;
        }
    }

    /// <summary>Set the minimum circular edge length.</summary>
    public static void SetMinCircularEdgeLength(double length)
    {
        lock (SyncRoot)
        {
            minCircularEdgeLength = length;
        }
    }

    /// <summary>Set the exact segment count for circles. Setting to 0 restores the formula.</summary>
    public static void SetCircularSegments(int n)
    {
        lock (SyncRoot)
        {
            circularSegments = n;
        }
    }

    /// <summary>Return the number of segments that would be used for a circle of the given radius.</summary>
    public static int GetCircularSegments(double radius)
    {
        double angle;
        double length;
        int segments;
        lock (SyncRoot)
        {
            angle = minCircularAngle;
            length = minCircularEdgeLength;
            segments = circularSegments;
        }

        // A positive fixed count overrides the formula; zero or a negative count falls through to
        // it.
        if (segments > 0) return segments;
        // With the default of 10 degrees this gives 36.
        int forAngle = (int)(360.0 / angle);
        // Circumference divided by edge length; for radius 2 with length 1 this is 12.
        int forLength = (int)(2.0 * Math.Abs(radius) * Math.PI / length);
        // Adding 3 and then rounding down to a multiple of 4 rounds up to the nearest multiple of
        // 4: min 12 becomes 15, then 12, and 13 becomes 16.
        int result = Math.Min(forAngle, forLength) + 3;
        // At least 4 segments are always used, even for a zero radius.
        return Math.Max(result - result % 4, 4);
    }

    /// <summary>Restore defaults (10.0, 1.0, and 0).</summary>
    public static void ResetToDefaults()
    {
        lock (SyncRoot)
        {
            minCircularAngle = 10.0;
            minCircularEdgeLength = 1.0;
            circularSegments = 0;
        }
    }
}
