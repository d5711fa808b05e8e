/*
 * Per-hit effect record: the hit component and weapon flag, its trail renderers, particle systems
 * and lights each paired with a bool array, plus culled, listed and dead flags.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace myfpsmodd
{
    internal sealed class fxentryyy
    {
        public Component hitzzz;
        public bool weaponzzz;

        public TrailRenderer[] trailzzz;
        public bool[] trailwaszzz;

        public ParticleSystem[] partzzz;
        public bool[] partwaszzz;

        public Light[] lightzzz;
        public bool[] lightwaszzz;

        public bool culledzzz;
        public bool inlistzzz;
        public bool deadzzz;
    }
}
