// A rider's progress marker component; the scene only names the type.
using UnityEngine;

public class RankUserProgress : MonoBehaviour
{
}
