/*
 * Checks engine-level rules without starting the App. TestEnvironment.Fresh resets state, the
 * sample VRM is loaded directly from streaming assets with Vrm10.LoadBytesAsync, and EngineLoop
 * advances frames until the load task completes. One test checks the humanoid rig and the
 * expression set, and that bytes which are not a VRM fault the task. The other builds a camera, an
 * affection manager and a TouchReactor by hand, then clicks the head's collider.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UniVRM10;
using Xunit;

public class AvatarRulesTests
{
    static Vrm10Instance LoadSample()
    {
        var load = Vrm10.LoadBytesAsync(File.ReadAllBytes(Path.Combine(Application.streamingAssetsPath, VrmPlayerSetup.DefaultStreamingVrmRelativePath)));
        // RunUntil returns false if the 10 runs out first, so a stuck load fails here instead of
        // blocking on Result.
        Assert.True(EngineLoop.RunUntil(() => load.IsCompleted, 10));
        return load.Result;
    }

    [Fact]
    public void VrmLoaderBuildsBonesAndExpressions()
    {
        TestEnvironment.Fresh();
        var vrm = LoadSample();
        var animator = vrm.GetComponent<Animator>();
        Assert.True(animator.isHuman);
        // The head sits at a height of 1.45 to 3 decimals and is parented to the neck. The runtime
        // exposes 14 expression weights.
        Assert.Equal(1.45f, animator.GetBoneTransform(HumanBodyBones.Head).position.y, 3);
        Assert.Same(animator.GetBoneTransform(HumanBodyBones.Neck), animator.GetBoneTransform(HumanBodyBones.Head).parent);
        Assert.Equal(14, vrm.Runtime.Expression.GetWeights().Count);
        vrm.Runtime.Expression.SetWeight(ExpressionKey.Happy, 1f);
        Assert.Equal(1f, vrm.Runtime.Expression.GetWeight(ExpressionKey.Happy));

        // Four arbitrary bytes are not a VRM file, so the task must end faulted.
        var notVrm = Vrm10.LoadBytesAsync(new byte[] { 1, 2, 3, 4 });
        EngineLoop.RunUntil(() => notVrm.IsCompleted, 10);
        Assert.True(notVrm.IsFaulted);
    }

    [Fact]
    public void ClickOnTheHeadHitsItsSphereColliderAndReacts()
    {
        TestEnvironment.Fresh();
        var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        // The camera stands 6 units out at a height of 1.3 and is turned 180 degrees to face back
        // toward the origin, where the model is placed.
        cameraObject.transform.position = new Vector3(0f, 1.3f, 6f);
        cameraObject.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        var camera = cameraObject.AddComponent<Camera>();
        var affection = AffectionRatingManager.EnsureExists();
        var player = new GameObject("Player");
        player.AddComponent<TouchReactor>();
        var vrm = LoadSample();
        vrm.transform.SetParent(player.transform, false);
        EngineLoop.RunFrames(2); // TouchReactor finds the model and adds its colliders

        var head = vrm.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Head);
        Vector3 screen = camera.WorldToScreenPoint(head.position);
        // The ray through the head's screen point is tested against the HeadTouch layer only, and
        // the collider it hits is on the head bone itself.
        Assert.True(Physics.Raycast(camera.ScreenPointToRay(screen), out var hit, 100f, LayerMask.GetMask("HeadTouch")));
        Assert.Same(head, hit.transform);

        // A click on an empty corner leaves affection at 0, while the later head click raises it
        // to 1.
        Mouse.current.ClickForOneFrame(5f, 5f); // empty corner
        EngineLoop.RunFrames(2);
        Assert.Equal(0, affection.Rating);
        Mouse.current.ClickForOneFrame(screen.x, screen.y);
        EngineLoop.RunFrames(2);
        Assert.Equal(1, affection.Rating);
    }
}
