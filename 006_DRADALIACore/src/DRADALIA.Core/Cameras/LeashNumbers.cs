namespace DRADALIA.Core.Cameras;

/// <summary>The distances, heights and rates of a leashed camera.</summary>
public readonly record struct LeashNumbers(float Near, float Far, float OrbitLow, float OrbitHigh, float Rise,
    float Behind, float AimRate, float Rate, float AimMost, float Most);
