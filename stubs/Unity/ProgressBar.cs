// Stand-in for the Progress Bar asset (ProgressBar.ProgressRadialBehaviour): holds the shown value, 0..100.
using UnityEngine;

namespace ProgressBar
{
    public class ProgressRadialBehaviour : MonoBehaviour
    {
        private float m_Value;

        public float Value
        {
            get { return m_Value; }
            set { m_Value = Mathf.Clamp(value, 0f, 100f); }
        }
    }
}
