/*
 * Turns a VRM model about the world Y axis so that its face, not just its root, points toward a
 * camera across the horizontal plane. AlignRootTowardCamera finds the Vrm10Instance on or under a
 * root. AlignTransformTowardCamera then measures the current face direction with
 * ResolveVisualFaceDirection and applies only the yaw difference.
 */
using UniVRM10;
using UnityEngine;

public static class VrmFacingUtility
{
    public static void AlignRootTowardCamera(GameObject modelRoot, Camera camera = null)
    {
        if (modelRoot == null)
            return;

        var vrm = modelRoot.GetComponent<Vrm10Instance>();
        if (vrm == null)
            vrm = modelRoot.GetComponentInChildren<Vrm10Instance>();
        if (vrm == null)
            return;

        AlignTransformTowardCamera(vrm.transform, camera);
    }

    public static void AlignTransformTowardCamera(Transform target, Camera camera = null)
    {
        if (target == null)
            return;

        if (camera == null)
            camera = Camera.main;

        // With no camera at all, the local rotation is reset to identity instead of aligned.
        if (camera == null)
        {
            target.localRotation = Quaternion.identity;
            return;
        }

        Vector3 toCamera = camera.transform.position - target.position;
        toCamera.y = 0f;
        // A camera directly above or below leaves no horizontal direction to face.
        if (toCamera.sqrMagnitude < 0.0001f)
            return;

        Vector3 desiredForward = toCamera.normalized;
        Vector3 currentVisual = ResolveVisualFaceDirection(target);
        float currentAngle = Mathf.Atan2(currentVisual.x, currentVisual.z) * Mathf.Rad2Deg;
        float desiredAngle = Mathf.Atan2(desiredForward.x, desiredForward.z) * Mathf.Rad2Deg;
        // DeltaAngle gives the shortest signed turn. A current angle of 170 and a desired angle of
        // -170 give 20, not -340.
        float yawDelta = Mathf.DeltaAngle(currentAngle, desiredAngle);

        if (Mathf.Abs(yawDelta) <= 0.01f)
            return;

        // Pre-multiplying applies the yaw in world space, so any existing tilt of the model is
        // kept.
        target.rotation = Quaternion.Euler(0f, yawDelta, 0f) * target.rotation;
    }

    /// <summary>
    /// Prefers the eye midpoint minus the head position, then the head's forward vector, then the
    /// target's forward vector, then world forward, each flattened to the horizontal plane.
    /// </summary>
    private static Vector3 ResolveVisualFaceDirection(Transform target)
    {
        var animator = target.GetComponentInChildren<Animator>();
        if (animator != null && animator.isHuman)
        {
            var head = animator.GetBoneTransform(HumanBodyBones.Head);
            var leftEye = animator.GetBoneTransform(HumanBodyBones.LeftEye);
            var rightEye = animator.GetBoneTransform(HumanBodyBones.RightEye);
            if (head != null && leftEye != null && rightEye != null)
            {
                Vector3 eyeFront =
                    (leftEye.position + rightEye.position) * 0.5f - head.position;
                eyeFront.y = 0f;
                if (eyeFront.sqrMagnitude > 0.000001f)
                    return eyeFront.normalized;
            }

            if (head != null)
            {
                Vector3 headFront = head.forward;
                headFront.y = 0f;
                if (headFront.sqrMagnitude > 0.000001f)
                    return headFront.normalized;
            }
        }

        Vector3 fallback = target.forward;
        fallback.y = 0f;
        return fallback.sqrMagnitude > 0.000001f ? fallback.normalized : Vector3.forward;
    }
}
