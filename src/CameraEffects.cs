/*
 * Drives the main camera's orthographic size and orientation. While a stretch is active, Update
 * eases the size toward a point between minFov and maxFov chosen by the stretch factor. Releasing
 * ends that easing and hands the size to an elastic tween back to minFov. SetUpsideDown flips the
 * view for the other side of the field.
 */
using UnityEngine;
using DG.Tweening;

[RequireComponent(typeof(Camera))]
public class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;

    [SerializeField] private float minFov = 5f;
    [SerializeField] private float maxFov = 10f;
    [SerializeField] private float fovSpeed = 10f;

    [SerializeField] private float bounceDuration = 0.35f;
    [SerializeField] private float bounceElasticity = 0.7f;
    [SerializeField] private float bounceOvershoot = 0.2f;

    private Camera cam;
    [SerializeField] private float stretchFactor;
    [SerializeField] private bool isBeingStretched;

    private void Awake()
    {
        instance = this;

        cam = Camera.main;
    }

    /// <summary>
    /// Lerp by deltaTime times fovSpeed closes a fixed share of the gap each frame; factor 0.5 with
    /// sizes 5 and 10 targets 7.5.
    /// </summary>
    private void Update()
    {
        if (isBeingStretched)
        {
            var targetSize = minFov + stretchFactor * (maxFov - minFov);

            cam.orthographicSize = Mathf.Lerp(cam.orthographicSize, targetSize, Time.deltaTime * fovSpeed);
        }
    }

    public void SetStretchFactor(float stretchFactor)
    {
        this.stretchFactor = stretchFactor;
        isBeingStretched = true;
    }

    public void SetUpsideDown(bool isUpsideDown)
    {
        // Rotating 180 degrees also mirrors the camera's y position, keeping it positive when
        // flipped and negative otherwise.
        if (isUpsideDown)
        {
            transform.rotation = Quaternion.Euler(0, 0, 180);
            transform.position = new Vector3(transform.position.x, Mathf.Abs(transform.position.y),
                transform.position.z);
        }
        else
        {
            transform.rotation = Quaternion.Euler(0, 0, 0);
            transform.position = new Vector3(transform.position.x, -Mathf.Abs(transform.position.y),
                transform.position.z);
        }
    }

    public void ReleaseStretchFactor()
    {
        stretchFactor = 0;
        // Clearing the flag first keeps Update from fighting the tween over orthographicSize.
        isBeingStretched = false;
        cam.DOOrthoSize(minFov, bounceDuration)
            .SetEase(Ease.OutElastic, bounceElasticity, bounceOvershoot)
            .OnComplete(() => { stretchFactor = 0; });
    }
}
