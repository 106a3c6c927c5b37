// The main camera: follows its target from behind and above.
using UnityEngine;

public class BikeCamera : MonoBehaviour
{
    public Transform target;
    public float distance = 6f;
    public float height = 3f;

    public void setPlayerCamera()
    {
        transform.position = target.position - target.forward * distance + Vector3.up * height;
        transform.LookAt(target);
    }

    void Update()
    {
        if (target != null)
        {
            setPlayerCamera();
        }
    }
}
