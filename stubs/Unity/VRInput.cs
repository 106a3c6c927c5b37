// Stand-in for Unity's VR Samples asset (VRStandardAssets.Utils.VRInput): the host's VR click raises OnClick.
using System;
using UnityEngine;

namespace VRStandardAssets.Utils
{
    public class VRInput : MonoBehaviour
    {
        public event Action OnClick;

        public void Click()
        {
            OnClick?.Invoke();
        }
    }
}
