// Stands in for the phone's step counter: the host reports the sensor's step count (its "steps N"
// command), and a started pedometer passes each reading on.
namespace Plugin.Maui.Pedometer;

public class PedometerData
{
    /// <summary>Steps counted by the sensor since it was switched on.</summary>
    public int NumberOfSteps { get; init; }
}

public interface IPedometer
{
    bool IsSupported { get; }
    bool IsMonitoring { get; }
    PedometerData? PedometerData { get; }
    event EventHandler<PedometerData>? ReadingChanged;
    void Start();
    void Stop();
}

public class Pedometer : IPedometer
{
    public static Pedometer Default { get; } = new();

    public bool IsSupported => true;
    public bool IsMonitoring { get; private set; }
    public PedometerData? PedometerData { get; private set; }
    public event EventHandler<PedometerData>? ReadingChanged;

    public void Start() => IsMonitoring = true;
    public void Stop() => IsMonitoring = false;

    /// <summary>The sensor counts <paramref name="steps"/> in all; a started pedometer reports it.</summary>
    public void Report(int steps)
    {
        PedometerData = new PedometerData { NumberOfSteps = steps };
        if (IsMonitoring)
            ReadingChanged?.Invoke(this, PedometerData);
    }
}
