/*
 * Per-hit effect record: the hit component and weapon flag, its trail renderers, particle systems
 * and lights each paired with a bool array, plus culled, listed and dead flags.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace myfpsmodd
{
    internal sealed class FxEntry
    {
        public Component component;
        public bool isWeapon;

        public TrailRenderer[] trails;
        public bool[] trailWasEmitting;

        public ParticleSystem[] particles;
        public bool[] particleWasEmitting;

        public Light[] lights;
        public bool[] lightWasEnabled;

        public bool culled;
        public bool listed;
        public bool dead;
    }
}
