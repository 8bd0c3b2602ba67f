/*
 * Immutable longitude and latitude pair whose text form, longitude;latitude in round-trip
 * invariant notation, is what BehaviorValue parses back.
 */
using System;
using System.Globalization;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Components;

public readonly record struct GisVector(double Longitude, double Latitude)
{
    public static GisVector Lerp(GisVector start, GisVector end, float fraction)
    {
        // The fraction is clamped, so from (0,0) to (10,20) a fraction of 0.5 gives (5,10) and 1.5
        // gives (10,20).
        fraction = Math.Clamp(fraction, 0.0f, 1.0f);
        return new GisVector(start.Longitude + (end.Longitude - start.Longitude) * fraction, start.Latitude + (end.Latitude - start.Latitude) * fraction);
    }

    public override string ToString() =>
        Longitude.ToString("R", CultureInfo.InvariantCulture) + ";" + Latitude.ToString("R", CultureInfo.InvariantCulture);
}
