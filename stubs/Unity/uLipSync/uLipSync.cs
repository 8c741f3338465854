// Stand-in for the uLipSync package: the lip sync result (LipSyncInfo) and the component that drives a VRM's
// mouth expressions (uLipSyncExpressionVRM), which the project only enables and disables.
using System.Collections.Generic;
using UnityEngine;

namespace uLipSync
{
    public class LipSyncInfo
    {
        public float volume;
        public Dictionary<string, float> phonemeRatios = new Dictionary<string, float>();
    }

    public class uLipSyncExpressionVRM : MonoBehaviour
    {
    }
}
