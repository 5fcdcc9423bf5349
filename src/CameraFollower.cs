/*
 * Eases the camera toward a target each late frame, keeping the offset it had when SetTarget was
 * called.
 */
using UnityEngine;

public class CameraFollower : MonoBehaviour
{
    [SerializeField] private Vector3 offset;
    [SerializeField] private bool autoOffset;
    [SerializeField] private float smoothness = .1f;
    [SerializeField] private Transform target;

    private void LateUpdate()
    {
        if (target == null) return;
        // Smoothness 0.1 closes a tenth of the remaining gap each frame.
        transform.position = Vector3.Lerp(transform.position, target.position + offset, smoothness);
    }

    public void SetTarget(Transform _target)
    {
        target = _target;
        offset = transform.position - target.position;
    }
}
