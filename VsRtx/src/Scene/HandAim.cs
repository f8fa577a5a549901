/*
 * Measures how far a held item's lens axis misses a world target for a trial shoulder rotation. It
 * rebuilds the arm chain torso → shoulder → elbow → hand in scratch matrices and reads the held
 * matrix from the solved hand. The shoulder's degree offsets live on a shared pose and are
 * borrowed: Residual writes trial values and puts the saved ones back before returning, and
 * Release zeroes them and drops the reference. Matches checks the torso-to-shoulder link against
 * the animated matrices, and Solve3 solves a 3×3 linear system. All matrices are 16-float,
 * column-major 4×4 arrays with translation in elements 12 to 14.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace VsRtx.Scene;

/// <summary>
/// Aim a held point at a chosen world target.
///
/// A held item's pose depends only on <em>that</em> arm. Aim is therefore the
/// shoulder that arm obtains. The upper arm is parented by the shared torso, so
/// the complete torso-to-hand chain is solved rather than translating held
/// geometry after it has already been mounted.
/// </summary>
internal sealed class HandAim
{
    /// <summary>
    /// Supplies the logger for Report.
    /// </summary>
    private ICoreClientAPI capi;

    /// <summary>Maximum shoulder correction accepted along one axis.</summary>
    private const float MaxDegrees = 85f;

    /// <summary>Quantisation step. Small shoulder excursion remains visually continuous.</summary>
    private const float StepDegrees = 0.5f;

    /// <summary>Small target changes are considered relaxed once the pose agrees to within this.</summary>
    private const float Damping = 0.02f;

    /// <summary>Continuous correction rate. The solve yields toward its quantized equilibrium.</summary>
    private const float FollowPerSecond = 18f;

    /// <summary>Wall clock carrying the continuous correction.</summary>
    private readonly System.Diagnostics.Stopwatch clock;

    /// <summary>Matrix scratch spaces, reused every frame.</summary>
    private readonly float[] torsoTimesUpper;
    /// <summary>
    /// In Residual, upper receives torso × shoulder, lower upper × elbow and anchor lower × hand;
    /// local holds each child's local transform and is overwritten by every Chain and Matches call,
    /// so its content never survives from one call to the next.
    /// </summary>
    private readonly float[] upper;
    private readonly float[] lower;
    private readonly float[] anchor;
    private readonly float[] local;
    private readonly float[] identity;
    private readonly float[] heldInverse;
    private readonly float[] bodyModel;

    private double lastSeconds;

    // Change-only log line.
    private string reported;

    // The element whose rotation is borrowed for the solve and returned afterwards.
    private ElementPose shoulderSet;

    public HandAim(ICoreClientAPI api)
    {
        capi = api;
        clock = System.Diagnostics.Stopwatch.StartNew();
        torsoTimesUpper = new float[16];
        upper = new float[16];
        lower = new float[16];
        anchor = new float[16];
        local = new float[16];
        identity = Vintagestory.API.MathTools.Mat4f.Create();
        heldInverse = new float[16];
        bodyModel = new float[16];
    }

    /// <summary>
    /// Turns the holder's shoulder so the held item's lens axis (<paramref name="axis"/> through
    /// <paramref name="point"/>, in the item's own space) points at <paramref name="target"/>. One
    /// Newton step a frame on the three shoulder offsets, with the derivatives taken by trial, then
    /// quantised, clamped and eased toward, so the arm settles without twitching.
    /// </summary>
    public void Aim(Entity entity, ItemSlot slot, bool right, float[] heldModel, Vec3d camera, Vec3d target, double[] point, double[] axis)
    {
        var animator = (entity as EntityAgent)?.AnimManager?.Animator;
        var attached = animator?.GetAttachmentPointPose(right ? "RightHand" : "LeftHand");
        var side = right ? "R" : "L";
        var torso = animator?.GetPosebyName("UpperTorso");
        var shoulder = animator?.GetPosebyName("UpperArm" + side);
        var elbow = animator?.GetPosebyName("LowerArm" + side);
        var hand = attached?.CachedPose;
        if (torso == null || shoulder == null || elbow == null || hand == null)
        {
            Report("the holder's shape has no torso, upper arm, lower arm and hand to aim with.");
            Release();
            return;
        }
        int version = entity.Properties?.Client?.LoadedShapeForEntity?.AnimationsVersion ?? 0;
        if (!Matches(torso, shoulder, version))
        {
            Report("the upper arm does not hang from the torso in this pose; left as animated.");
            Release();
            return;
        }
        var info = capi.Render.GetItemStackRenderInfo(slot, right ? EnumItemRenderTarget.HandTp : EnumItemRenderTarget.HandTpOff, 0);
        // The body's matrix is what the held matrix was built on: held = body × hand part, so
        // body = held × (hand part)⁻¹, the hand part being the held matrix on an identity body.
        var handPart = ItemMeshes.HeldMatrix(identity, attached, info);
        if (handPart == null || Mat4f.Invert(heldInverse, handPart) == null)
        {
            Report("the held item has no transform to aim.");
            return;
        }
        Mat4f.Mul(bodyModel, heldModel, heldInverse);
        if (!ReferenceEquals(shoulderSet, shoulder)) Release();

        float[] now = [shoulder.degOffX, shoulder.degOffY, shoulder.degOffZ];
        Span<double> r0 = stackalloc double[3], rk = stackalloc double[3];
        if (!Residual(torso, shoulder, elbow, hand, attached, info, version, now, camera, target, point, axis, r0)) return;
        var jacobian = new double[3, 3];
        for (int k = 0; k < 3; k++)
        {
            var trial = (float[])now.Clone();
            trial[k] += StepDegrees;
            if (!Residual(torso, shoulder, elbow, hand, attached, info, version, trial, camera, target, point, axis, rk)) return;
            for (int r = 0; r < 3; r++) jacobian[r, k] = (rk[r] - r0[r]) / StepDegrees;
        }
        var step = Solve3(jacobian, [-r0[0], -r0[1], -r0[2]]);
        if (step == null)
        {
            Report("the arm cannot turn toward the target from this pose.");
            return;
        }
        double seconds = clock.Elapsed.TotalSeconds;
        // Eases toward the solve: a longer frame moves further, never past it.
        float follow = 1f - MathF.Exp(-FollowPerSecond * (float)Math.Min(0.25, seconds - lastSeconds));
        lastSeconds = seconds;
        for (int k = 0; k < 3; k++)
        {
            float wanted = Math.Clamp(MathF.Round((now[k] + (float)step[k]) / StepDegrees) * StepDegrees, -MaxDegrees, MaxDegrees);
            now[k] = Math.Abs(wanted - now[k]) < Damping ? wanted : now[k] + (wanted - now[k]) * follow;
        }
        Restore(shoulder, now);
        shoulderSet = shoulder;
        Report("following the target.");
    }

    /// <summary>Log a resolution only when it differs from the last one reported.</summary>
    private void Report(string what)
    {
        // Plain string equality drops a repeat of the last message; because reported starts null,
        // a null message is also dropped until something else has been logged.
        if (what == reported) return;
        reported = what;
        capi.Logger.Notification("[vspt] Arm aim: " + what);
    }

    /// <summary>Return the borrowed shoulder's offsets to zero and let it go.</summary>
    public void Release()
    {
        if (shoulderSet != null)
        {
            // The offsets go to zero rather than to values saved earlier, so the shoulder is left
            // with no correction; clearing the field afterwards makes a second Release do nothing.
            shoulderSet.degOffX = 0;
            shoulderSet.degOffY = 0;
            shoulderSet.degOffZ = 0;
            shoulderSet = null;
        }
    }

    /// <summary>Restore borrowed shared-pose fields after a speculative solve.</summary>
    private static void Restore(ElementPose shoulder, float[] offsets)
    {
        // offsets[0..2] are read as X, Y, Z degrees, so the array needs at least three elements.
        shoulder.degOffX = offsets[0];
        shoulder.degOffY = offsets[1];
        shoulder.degOffZ = offsets[2];
    }

    // The ground truth guard: the torso's model matrix times the shoulder's local
    // transform must reproduce the shoulder's animated model matrix.
    private bool Matches(ElementPose torso, ElementPose shoulder, int version)
    {
        // Builds torso × shoulder-local into torsoTimesUpper and compares all 16 elements with an
        // absolute tolerance of 0.001; a single element off by 0.002 fails the whole check.
        Vintagestory.API.MathTools.Mat4f.Identity(local);
        shoulder.ForElement.GetLocalTransformMatrix(version, local, shoulder);
        Vintagestory.API.MathTools.Mat4f.Mul(torsoTimesUpper, torso.AnimModelMatrix, local);
        for (int i = 0; i < 16; i++)
            if (Math.Abs(torsoTimesUpper[i] - shoulder.AnimModelMatrix[i]) > 0.001f) return false;
        return true;
    }

    /// <summary>
    /// Residual for the whole attachment chain with the shoulder set to
    /// <paramref name="offsets"/>: the held axis against the direction from the
    /// held point to the target. False when the held matrix or either direction
    /// is unavailable.
    /// </summary>
    private bool Residual(ElementPose torso, ElementPose shoulder, ElementPose elbow, ElementPose hand, AttachmentPointAndPose attached, ItemRenderInfo info, int version, float[] offsets, Vec3d camera, Vec3d target, double[] point, double[] axis, Span<double> residual)
    {
        // The trial offsets are live only for the shoulder's own Chain step and the saved values
        // are written straight back, so the shared pose is unchanged when Residual returns,
        // including on the false paths below.
        float savedX = shoulder.degOffX;
        float savedY = shoulder.degOffY;
        float savedZ = shoulder.degOffZ;
        shoulder.degOffX = offsets[0];
        shoulder.degOffY = offsets[1];
        shoulder.degOffZ = offsets[2];
        Chain(torso, shoulder, version, upper);
        shoulder.degOffX = savedX;
        shoulder.degOffY = savedY;
        shoulder.degOffZ = savedZ;
        // Elbow and hand keep their current local transforms but are parented on the matrix just
        // built rather than on their own animated matrices, so the trial shoulder carries through
        // to the hand.
        Chain(upper, elbow, version, lower);
        Chain(lower, hand, version, anchor);
        // A new attachment carries the solved hand matrix in place of the animated one and keeps
        // the original attach point and cached pose, so HeldMatrix sees the trial arm.
        AttachmentPointAndPose pose = new AttachmentPointAndPose { AnimModelMatrix = anchor, AttachPoint = attached.AttachPoint, CachedPose = attached.CachedPose };
        float[] held = ItemMeshes.HeldMatrix(bodyModel, pose, info);
        if (held == null) return false;
        // The held matrix gives positions relative to the camera, so camera is added for world
        // coordinates; translation elements 12 to 14 enter the point but not the axis.
        double x = camera.X + held[0] * point[0] + held[4] * point[1] + held[8] * point[2] + held[12];
        double y = camera.Y + held[1] * point[0] + held[5] * point[1] + held[9] * point[2] + held[13];
        double z = camera.Z + held[2] * point[0] + held[6] * point[1] + held[10] * point[2] + held[14];
        double ax = held[0] * axis[0] + held[4] * axis[1] + held[8] * axis[2];
        double ay = held[1] * axis[0] + held[5] * axis[1] + held[9] * axis[2];
        double az = held[2] * axis[0] + held[6] * axis[1] + held[10] * axis[2];
        double an = Math.Sqrt(ax * ax + ay * ay + az * az);
        double dx = target.X - x;
        double dy = target.Y - y;
        double dz = target.Z - z;
        double dn = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (an < 1e-9 || dn < 1e-6) return false;
        // Each term is a difference of unit vectors, so components lie in [-2, 2] and all three
        // are zero when the axis points straight at the target; axis (1, 0, 0) with the target
        // straight above gives (1, -1, 0).
        residual[0] = ax / an - dx / dn;
        residual[1] = ay / an - dy / dn;
        residual[2] = az / an - dz / dn;
        return true;
    }

    /// <summary>
    /// Parents on the element's current animated model matrix.
    /// </summary>
    private void Chain(ElementPose parent, ElementPose child, int version, float[] output)
    {
        Chain(parent.AnimModelMatrix, child, version, output);
    }

    /// <summary>
    /// output = parent × the child's local transform, with local reset to identity before the
    /// child's transform is written into it.
    /// </summary>
    private void Chain(float[] parent, ElementPose child, int version, float[] output)
    {
        Vintagestory.API.MathTools.Mat4f.Identity(local);
        child.ForElement.GetLocalTransformMatrix(version, local, child);
        Vintagestory.API.MathTools.Mat4f.Mul(output, parent, local);
    }

    /// <summary>
    /// Cramer's rule: each unknown is det(a with column c replaced by b) / det(a). A determinant
    /// under 1e-18 in magnitude counts as singular and gives null. For a = identity and b = (1, 2,
    /// 3), det is 1 and the result is (1, 2, 3).
    /// </summary>
    private static double[] Solve3(double[,] a, double[] b)
    {
        double det = a[0, 0] * (a[1, 1] * a[2, 2] - a[1, 2] * a[2, 1])
                   - a[0, 1] * (a[1, 0] * a[2, 2] - a[1, 2] * a[2, 0])
                   + a[0, 2] * (a[1, 0] * a[2, 1] - a[1, 1] * a[2, 0]);
        if (Math.Abs(det) < 1e-18) return null;
        var result = new double[3];
        for (int c = 0; c < 3; c++)
        {
            // A fresh clone per column keeps a intact for the next column.
            var m = (double[,])a.Clone();
            for (int r = 0; r < 3; r++) m[r, c] = b[r];
            result[c] = (m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
                       - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                       + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0])) / det;
        }
        return result;
    }
}
