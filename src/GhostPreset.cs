/*
 * Lists ghost presets as an enum with explicit integers, where zero means Off.
 */
using UnityEngine;

namespace ProceduralLensFlares
{
    public enum GhostPreset
    {
        Off = 0,
        CleanGlass = 1,
        AnamorphicOval = 2,
        HexagonalIris = 3,
        OctagonalCinema = 4,
        HaloRing = 5,
    }
}
