/*
 * Merges engine transforms into one, keeping the result in the simplest specialised form it can.
 * CombineTransformations is the core. It drops null or identity inputs and folds matching standard
 * or quaternion pairs component by component. It folds translate-and-scale-only matrices into a
 * standard, quaternion, translate or scale transform, and otherwise falls back to a
 * TransformGroup. By default it mutates and returns one of its inputs, and passing false for
 * updateExistingTransform makes the folding branches build new objects instead. AddTransformation
 * applies the in-place form to a scene node, GetTotalMeshTransform chains mesh, node and parent
 * transforms with the non-mutating form, and GetCombinedTransformation collapses two transforms
 * into a single matrix.
 */
using System;
using System.Numerics;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;

namespace Telrabex.SharpEngine.Utilities;

public static class TransformationUtils
{
    /// <summary>
    /// Replaces the node's Transform with the merge of its current transform (first argument) and
    /// transformToAdd (second), in the default in-place mode, so the node's existing transform
    /// object may itself be changed and handed back.
    /// </summary>
    public static void AddTransformation(SceneNode sceneNode, Transform transformToAdd)
    {
        // A null addition is a no-op and is checked before the node, so a call with both arguments
        // null returns without throwing.
        if (transformToAdd == null)
            return;

        if (sceneNode == null)
            throw new ArgumentNullException(nameof(sceneNode));

        // If the node has no transform yet, the combine step returns transformToAdd itself, so the
        // node then shares that instance with the caller.
        sceneNode.Transform = CombineTransformations(sceneNode.Transform, transformToAdd);
    }


    /// <summary>
    /// Picks the first rule that matches, in this order: nulls, identities, same-kind standard or
    /// quaternion pairs with matching pivots, a standard or quaternion transform plus a
    /// translate/scale-only one, two translate/scale-only ones, and finally grouping. With
    /// updateExistingTransform false the folding branches build new objects, but the null and
    /// identity shortcuts still return an input instance.
    /// </summary>
    public static Transform CombineTransformations(Transform transform1, Transform transform2, bool updateExistingTransform = true)
    {
        // Null checks come before identity checks so IsIdentity is never read on a null; when both
        // are null the result is null.
        if (transform1 == null)
            return transform2;

        if (transform2 == null)
            return transform1;

        // An identity operand is dropped and the other is returned as is, not copied, so a caller
        // that then mutates the result mutates that input.
        if (transform1.IsIdentity)
            return transform2;

        if (transform2.IsIdentity)
            return transform1;

        // Two StandardTransforms merge by components only when their pivots agree: both unset, or
        // both set and equal by MathUtils.IsSame. With differing pivots the pair falls through to
        // the later rules.
        if (transform1 is StandardTransform standardTransform1 &&
            transform2 is StandardTransform standardTransform2 &&
            (standardTransform1.PivotPoint == null && standardTransform2.PivotPoint == null || standardTransform1.PivotPoint != null && standardTransform2.PivotPoint != null && MathUtils.IsSame(standardTransform1.PivotPoint.Value, standardTransform2.PivotPoint.Value)))
        {
            if (updateExistingTransform)
            {
                // Translations and Euler angles are summed and scales multiplied, e.g. TranslateX
                // 1 and 2 give 3, RotateY 30 and 15 give 45, ScaleX 2 and 0.5 give 1.
                standardTransform1.TranslateX += standardTransform2.TranslateX;
                standardTransform1.TranslateY += standardTransform2.TranslateY;
                standardTransform1.TranslateZ += standardTransform2.TranslateZ;

                standardTransform1.RotateX += standardTransform2.RotateX;
                standardTransform1.RotateY += standardTransform2.RotateY;
                standardTransform1.RotateZ += standardTransform2.RotateZ;

                standardTransform1.ScaleX *= standardTransform2.ScaleX;
                standardTransform1.ScaleY *= standardTransform2.ScaleY;
                standardTransform1.ScaleZ *= standardTransform2.ScaleZ;

                return standardTransform1;
            }
            else
            {
                // Same arithmetic as the in-place branch, but both inputs are left unchanged.
                return new StandardTransform(
                    translateX: standardTransform1.TranslateX + standardTransform2.TranslateX,
                    translateY: standardTransform1.TranslateY + standardTransform2.TranslateY,
                    translateZ: standardTransform1.TranslateZ + standardTransform2.TranslateZ,
                    scaleX: standardTransform1.ScaleX * standardTransform2.ScaleX,
                    scaleY: standardTransform1.ScaleY * standardTransform2.ScaleY,
                    scaleZ: standardTransform1.ScaleZ * standardTransform2.ScaleZ,
                    rotateX: standardTransform1.RotateX + standardTransform2.RotateX,
                    rotateY: standardTransform1.RotateY + standardTransform2.RotateY,
                    rotateZ: standardTransform1.RotateZ + standardTransform2.RotateZ);
            }
        }

        if (transform1 is StandardQuaternionTransform quaternionTransform1 &&
            transform2 is StandardQuaternionTransform quaternionTransform2 &&
            ((quaternionTransform1.PivotPoint == null && quaternionTransform2.PivotPoint == null) || (quaternionTransform1.PivotPoint != null && quaternionTransform2.PivotPoint != null && MathUtils.IsSame(quaternionTransform1.PivotPoint.Value, quaternionTransform2.PivotPoint.Value))))
        {
            // Rotations are merged as the System.Numerics quaternion product in this operand order
            // rather than by summing angles; it is computed once and shared by both branches.
            Quaternion qRotation = quaternionTransform1.GetQuaternion() * quaternionTransform2.GetQuaternion();

            if (updateExistingTransform)
            {
                quaternionTransform1.TranslateX += quaternionTransform2.TranslateX;
                quaternionTransform1.TranslateY += quaternionTransform2.TranslateY;
                quaternionTransform1.TranslateZ += quaternionTransform2.TranslateZ;

                quaternionTransform1.ScaleX *= quaternionTransform2.ScaleX;
                quaternionTransform1.ScaleY *= quaternionTransform2.ScaleY;
                quaternionTransform1.ScaleZ *= quaternionTransform2.ScaleZ;

                quaternionTransform1.QuaternionX = qRotation.X;
                quaternionTransform1.QuaternionY = qRotation.Y;
                quaternionTransform1.QuaternionZ = qRotation.Z;
                quaternionTransform1.QuaternionW = qRotation.W;

                return quaternionTransform1;
            }
            else
            {
                return new StandardQuaternionTransform(
                    translateX: quaternionTransform1.TranslateX + quaternionTransform2.TranslateX,
                    translateY: quaternionTransform1.TranslateY + quaternionTransform2.TranslateY,
                    translateZ: quaternionTransform1.TranslateZ + quaternionTransform2.TranslateZ,
                    scaleX: quaternionTransform1.ScaleX * quaternionTransform2.ScaleX,
                    scaleY: quaternionTransform1.ScaleY * quaternionTransform2.ScaleY,
                    scaleZ: quaternionTransform1.ScaleZ * quaternionTransform2.ScaleZ,
                    quaternionX: qRotation.X,
                    quaternionY: qRotation.Y,
                    quaternionZ: qRotation.Z,
                    quaternionW: qRotation.W);
            }
        }


        // Both flags are computed from the matrix Value, so any Transform subclass can qualify.
        // The branches below read only M41-M43 as translation and the diagonal M11, M22, M33 as
        // scale from such a matrix.
        bool isT1OnlyTranslate = MathUtils.IsOnlyTranslateAndScaleMatrix(transform1.Value);
        bool isT2OnlyTranslate = MathUtils.IsOnlyTranslateAndScaleMatrix(transform2.Value);

        StandardTransform standardTransform;
        Transform genericTransform;
        // transform1 is tried first, so when both are StandardTransforms with differing pivots and
        // transform2 qualifies, transform1 is the one kept and updated.
        if (transform1 is StandardTransform standardTransform1b && isT2OnlyTranslate)
        {
            standardTransform = standardTransform1b;
            genericTransform = transform2;
        }
        else if (transform2 is StandardTransform standardTransform2b && isT1OnlyTranslate)
        {
            standardTransform = standardTransform2b;
            genericTransform = transform1;
        }
        else
        {
            standardTransform = null;
            genericTransform = null;
        }

        // The other transform contributes only translation and diagonal scale; the standard
        // transform's rotation angles stay as they were.
        if (standardTransform != null && genericTransform != null)
        {
            if (updateExistingTransform)
            {
                // e.g. TranslateX 5 and ScaleX 2 combined with a matrix whose M41 is 3 and M11 is
                // 4 end as TranslateX 8 and ScaleX 8.
                standardTransform.TranslateX += genericTransform.Value.M41;
                standardTransform.TranslateY += genericTransform.Value.M42;
                standardTransform.TranslateZ += genericTransform.Value.M43;

                standardTransform.ScaleX *= genericTransform.Value.M11;
                standardTransform.ScaleY *= genericTransform.Value.M22;
                standardTransform.ScaleZ *= genericTransform.Value.M33;

                return standardTransform;
            }
            else
            {
                return new StandardTransform(
                    translateX: standardTransform.TranslateX + genericTransform.Value.M41,
                    translateY: standardTransform.TranslateY + genericTransform.Value.M42,
                    translateZ: standardTransform.TranslateZ + genericTransform.Value.M43,
                    scaleX: standardTransform.ScaleX * genericTransform.Value.M11,
                    scaleY: standardTransform.ScaleY * genericTransform.Value.M22,
                    scaleZ: standardTransform.ScaleZ * genericTransform.Value.M33,
                    rotateX: standardTransform.RotateX,
                    rotateY: standardTransform.RotateY,
                    rotateZ: standardTransform.RotateZ);
            }
        }

        StandardQuaternionTransform quaternionTransform;

        // genericTransform is reassigned on every path here, so nothing from the StandardTransform
        // attempt above carries over.
        if (transform1 is StandardQuaternionTransform quaternionTransform1b && isT2OnlyTranslate)
        {
            quaternionTransform = quaternionTransform1b;
            genericTransform = transform2;
        }
        else if (transform2 is StandardQuaternionTransform quaternionTransform2b && isT1OnlyTranslate)
        {
            quaternionTransform = quaternionTransform2b;
            genericTransform = transform1;
        }
        else
        {
            quaternionTransform = null;
            genericTransform = null;
        }

        // As with the standard case, only translation and diagonal scale are folded in and the
        // quaternion components are kept unchanged.
        if (quaternionTransform != null && genericTransform != null)
        {
            if (updateExistingTransform)
            {
                quaternionTransform.TranslateX += genericTransform.Value.M41;
                quaternionTransform.TranslateY += genericTransform.Value.M42;
                quaternionTransform.TranslateZ += genericTransform.Value.M43;

                quaternionTransform.ScaleX *= genericTransform.Value.M11;
                quaternionTransform.ScaleY *= genericTransform.Value.M22;
                quaternionTransform.ScaleZ *= genericTransform.Value.M33;

                return quaternionTransform;
            }
            else
            {
                return new StandardQuaternionTransform(
                    translateX: quaternionTransform.TranslateX + genericTransform.Value.M41,
                    translateY: quaternionTransform.TranslateY + genericTransform.Value.M42,
                    translateZ: quaternionTransform.TranslateZ + genericTransform.Value.M43,
                    scaleX: quaternionTransform.ScaleX * genericTransform.Value.M11,
                    scaleY: quaternionTransform.ScaleY * genericTransform.Value.M22,
                    scaleZ: quaternionTransform.ScaleZ * genericTransform.Value.M33,
                    quaternionX: quaternionTransform.QuaternionX,
                    quaternionY: quaternionTransform.QuaternionY,
                    quaternionZ: quaternionTransform.QuaternionZ,
                    quaternionW: quaternionTransform.QuaternionW);
            }
        }

        // With both flags set, neither input can be a StandardTransform or
        // StandardQuaternionTransform, since an earlier branch would have absorbed it. The
        // candidate result is the summed translation with the per-axis product of the scales.
        if (isT1OnlyTranslate && isT2OnlyTranslate)
        {
            var translateVector = new Vector3(
                x: transform1.Value.M41 + transform2.Value.M41,
                y: transform1.Value.M42 + transform2.Value.M42,
                z: transform1.Value.M43 + transform2.Value.M43);

            var scaleVector = new Vector3(
                x: transform1.Value.M11 * transform2.Value.M11,
                y: transform1.Value.M22 * transform2.Value.M22,
                z: transform1.Value.M33 * transform2.Value.M33);

            // Exact float equality, so this path is taken only when every per-axis scale product
            // is exactly 1, e.g. 2 and 0.5 on X with 1 on the other axes.
            if (scaleVector == Vector3.One)
            {
                if (updateExistingTransform)
                {
                    // An existing TranslateTransform is reused, preferring transform1; if neither
                    // input is one, or in non-mutating mode, a new TranslateTransform holds the
                    // summed vector.
                    if (transform1 is TranslateTransform translateTransform1)
                    {
                        translateTransform1.X += transform2.Value.M41;
                        translateTransform1.Y += transform2.Value.M42;
                        translateTransform1.Z += transform2.Value.M43;

                        return translateTransform1;
                    }

                    if (transform2 is TranslateTransform translateTransform2)
                    {
                        translateTransform2.X += transform1.Value.M41;
                        translateTransform2.Y += transform1.Value.M42;
                        translateTransform2.Z += transform1.Value.M43;

                        return translateTransform2;
                    }
                }

                return new TranslateTransform(translateVector);
            }


            // Reached only when some scale product differs from 1; with zero total translation the
            // result is a pure scale, e.g. ScaleX 2 and 3 give 6.
            if (translateVector == Vector3.Zero)
            {
                if (updateExistingTransform)
                {
                    // As with translation, transform1 is preferred when both are ScaleTransforms,
                    // and a new ScaleTransform is built if neither is.
                    if (transform1 is ScaleTransform scaleTransform1)
                    {
                        scaleTransform1.ScaleX *= transform2.Value.M11;
                        scaleTransform1.ScaleY *= transform2.Value.M22;
                        scaleTransform1.ScaleZ *= transform2.Value.M33;

                        return scaleTransform1;
                    }

                    if (transform2 is ScaleTransform scaleTransform2)
                    {
                        scaleTransform2.ScaleX *= transform1.Value.M11;
                        scaleTransform2.ScaleY *= transform1.Value.M22;
                        scaleTransform2.ScaleZ *= transform1.Value.M33;

                        return scaleTransform2;
                    }
                }

                return new ScaleTransform(scaleVector);
            }

            // Mixed translation and scale go into a new StandardTransform with zero rotation, even
            // in in-place mode, so neither input is changed on this path.
            return new StandardTransform(translateVector.X, translateVector.Y, translateVector.Z, scaleVector.X, scaleVector.Y, scaleVector.Z, 0, 0, 0);
        }

        // Grouping is reached when at least one input is not translate/scale-only and no standard
        // or quaternion transform could absorb the other.
        if (updateExistingTransform)
        {
            if (transform1 is TransformGroup transformGroup1)
            {
                // A second group is added as a MatrixTransform built from its current Value;
                // Matrix4x4 is a struct, so that matrix is a copy and later edits to transform2 do
                // not alter it.
                if (transform2 is TransformGroup)
                {
                    // Use MatrixTransform to combine the second TransformGroup transformations
                    transformGroup1.Add(new MatrixTransform(transform2.Value));
                }
                else
                {
                    transformGroup1.Add(transform2);
                }

                return transformGroup1;
            }

            if (transform2 is TransformGroup transformGroup2)
            {
                // Inserting at index 0 places transform1 before the group's existing children,
                // matching the transform1-then-transform2 order of the new group built below.
                transformGroup2.Insert(0, transform1);
                return transformGroup2;
            }
        }

        // If none of the above was "triggered", then merge both transforms into a new TransformGroup
        return new TransformGroup { transform1, transform2 };
    }
    /// <summary>
    /// Unlike CombineTransformations this never mutates its inputs: past the null and identity
    /// shortcuts it returns a new MatrixTransform. System.Numerics matrices act on row vectors, so
    /// transform2.Value * transform1.Value applies transform2 first and transform1 second.
    /// </summary>
    public static Transform GetCombinedTransformation(Transform transform1, Transform transform2)
    {
        if (transform1 == null)
            return transform2;

        if (transform2 == null)
            return transform1;

        if (transform1.IsIdentity)
            return transform2;

        if (transform2.IsIdentity)
            return transform1;

        return new MatrixTransform(transform2.Value * transform1.Value);
    }


    /// <summary>
    /// Merges the mesh transform with the node's own Transform, then merges the parent transform in
    /// front of that result, always with updateExistingTransform false. Returns null when none of
    /// the three is set and non-identity. modelNode must not be null, since its members are read
    /// without a check.
    /// </summary>
    public static Transform GetTotalMeshTransform(ModelNode modelNode, Transform parentTransform)
    {
        Transform localTransform;

        // Identity transforms are treated as absent so they never reach CombineTransformations.
        bool hasInitialTransform = modelNode.Transform != null && !modelNode.Transform.IsIdentity;
        var meshTransform = modelNode.GetMeshTransform();

        if (meshTransform != null && !meshTransform.IsIdentity)
        {
            if (hasInitialTransform)
            {
                // The mesh transform goes first and the node transform second; the non-mutating
                // mode keeps this call from changing either object's values.
                localTransform = CombineTransformations(meshTransform, modelNode.Transform, updateExistingTransform: false);
            }
            else
            {
                localTransform = meshTransform;
            }
        }
        else if (hasInitialTransform)
        {
            localTransform = modelNode.Transform;
        }
        else
        {
            localTransform = null;
        }


        

        // If no parent transform, return current transform
        if (parentTransform == null || parentTransform.IsIdentity)
            return localTransform;

        // If there is no local transform, the parent transform is returned
        if (localTransform == null)
            return parentTransform;

        // The parent comes first in the argument order here. Because of the early returns above,
        // the result may be the local or parent instance itself when the other is absent or
        // identity.
        return CombineTransformations(parentTransform, localTransform, updateExistingTransform: false);
    }
}
