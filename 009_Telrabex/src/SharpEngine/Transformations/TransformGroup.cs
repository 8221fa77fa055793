#nullable enable
using System;
using System.Collections.Generic;
using System.Collections;
using System.Numerics;

namespace Telrabex.SharpEngine.Transformations;

/// <summary>
/// TransformGroup enables to group several transformations (like translate, rotation and scale) into one Transform object.
/// </summary>
public class TransformGroup : Transform, IList<Transform>, IList
{
    /// <summary>
    /// Order matters, because UpdateMatrix multiplies in list order. While a transform is in this
    /// list, its ParentTransform is this group and this group is subscribed to its Changed event.
    /// </summary>
    private readonly List<Transform> _transforms;


    /// <summary>
    /// Gets the number of Transform objects in this group
    /// </summary>
    public int Count
    {
        get { return _transforms.Count; }
    }

    /// <summary>
    /// Gets or sets the Transform at the specified index
    /// </summary>
    /// <param name="index">index</param>
    /// <returns>Transform</returns>
    public Transform this[int index]
    {
        get { return _transforms[index]; }
        set { SetTransform(index, value); }
    }


    /// <summary>
    /// Adds the Transform to the end of this TransformGroup.
    /// </summary>
    /// <param name="transform">Transform</param>
    public void Add(Transform transform)
    {
        AddTransform(transform);
    }

    /// <summary>
    /// Adds multiple transform to the end of this TransformGroup.
    /// </summary>
    /// <param name="transformations">transformations collection</param>
    public void AddRange(IEnumerable<Transform> transformations)
    {
        foreach (var transform in transformations)
            AddTransform(transform);
    }

    /// <summary>
    /// Removes all the Transform objects from the TransformGroup.
    /// </summary>
    public void Clear()
    {
        RemoveAllTransforms();
    }

    /// <summary>
    /// Copies all Transform objects to an array.
    /// </summary>
    public void CopyTo(Transform[] array, int index)
    {
        _transforms.CopyTo(array, index);
    }

    /// <summary>
    /// Determines whether this TransformGroup contains the specified Transform.
    /// </summary>
    /// <param name="transform">Transform to find</param>
    /// <returns>true if found</returns>
    public bool Contains(Transform transform)
    {
        return _transforms.Contains(transform);
    }
    /// <summary>
    /// Returns an enumerator that iterates through the collection.
    /// </summary>
    /// <returns>A System.Collections.Generic.IEnumerator that can be used to iterate through the collection.</returns>
    public IEnumerator<Transform> GetEnumerator()
    {
        return _transforms.GetEnumerator();
    }

    /// <summary>
    /// Returns the index of the first occurrence of Transform with the specified value in the TransformGroup.
    /// </summary>
    public int IndexOf(Transform transform)
    {
        return _transforms.IndexOf(transform);
    }

    /// <summary>
    /// Inserts the Transform to the specified index of this TransformGroup.
    /// </summary>
    public void Insert(int index, Transform transform)
    {
        InsertTransform(transform, index);
    }

    /// <summary>
    /// Removes the first occurrence of a Transform from this TransformGroup.
    /// </summary>
    /// <returns>Returns true if Transform was successfully removed; otherwise, false.</returns>
    public bool Remove(Transform transform)
    {
        // A transform that is not in this group returns false instead of throwing.
        int index = _transforms.IndexOf(transform);

        if (index < 0)
            return false;

        RemoveTransform(index);
        return true;
    }

    /// <summary>
    /// Removes the Transform at the specified index from this TransformGroup.
    /// </summary>
    public void RemoveAt(int index)
    {
        RemoveTransform(index);
    }


    #region IList Interface
    bool ICollection<Transform>.IsReadOnly
    {
        get { return false; }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return _transforms.GetEnumerator();
    }

    bool ICollection.IsSynchronized
    {
        get { return false; }
    }

    object ICollection.SyncRoot
    {
        get { return ((ICollection)_transforms).SyncRoot; }
    }

    void ICollection.CopyTo(Array array, int index)
    {
        if (array == null)
            throw new ArgumentNullException("array");

        if (array.Rank != 1)
            throw new ArgumentException("Unsupported number of dimensions", "array");

        if (array.GetLowerBound(0) != 0)
            throw new ArgumentException("Non zero lower bounds", "array");

        if (index < 0)
            throw new ArgumentOutOfRangeException("index");

        // Example: an array of length 5 with index 3 leaves room for 2, so a group of 3 throws.
        if ((array.Length - index) < Count)
            throw new ArgumentOutOfRangeException("index");

        // Through array covariance, this also matches arrays whose element type derives from
        // Transform.
        if (array is Transform[] transformArray)
        {
            _transforms.CopyTo(transformArray, index);
        }
        else
        {
            Type? elementType = array.GetType().GetElementType();
            Type targetType = typeof(Transform);

            // The element type must be related to Transform in one direction or the other.
            // Value-type arrays such as int[] fail here.
            if (elementType == null || !(elementType.IsAssignableFrom(targetType) || targetType.IsAssignableFrom(elementType)))
            {
                throw new ArgumentException("Invalid array type", "array");
            }

            // Only reference-type arrays get past this check. They are written element by element
            // through object[].
            if (array is not object[] objectArray)
            {
                throw new ArgumentException("Invalid array type", "array");
            }

            int count = _transforms.Count;
            for (int i = 0; i < count; ++i)
            {
                objectArray[index++] = _transforms[i];
            }
        }
    }

    object? IList.this[int index]
    {
        get { return _transforms[index]; }
        set
        {
            if (value is not Transform transform)
                throw new ArgumentException("value is not SceneNode");

            SetTransform(index, transform);
        }
    }

    bool System.Collections.IList.IsReadOnly
    {
        get { return false; }
    }

    bool System.Collections.IList.IsFixedSize
    {
        get { return false; }
    }

    int IList.Add(object? value)
    {
        if (value is not Transform transform)
            throw new ArgumentException("value is not derived from Transform");

        AddTransform(transform);

        // This count works because if the node is already added to this group,
        // then added transform cannot raise an exception (because of a different transform group)
        return Count - 1;
    }

    bool IList.Contains(object? value)
    {
        return value is Transform transform && Contains(transform);
    }

    int IList.IndexOf(object? value)
    {
        if (value is not Transform sceneNode)
            return -1;

        return IndexOf(sceneNode);
    }

    void IList.Insert(int index, object? value)
    {
        if (value is not Transform transform)
            throw new ArgumentException("value is not derived from Transform");

        InsertTransform(transform, index);
    }

    void IList.Remove(object? value)
    {
        if (value is not Transform transform)
            throw new ArgumentException("value is not derived from Transform");

        RemoveTransform(transform);
    }
    #endregion

    /// <summary>
    /// Constructor
    /// </summary>
    public TransformGroup()
    {
        _transforms = new List<Transform>();
    }

    /// <summary>
    /// Adds the Transform to the end of this TransformGroup
    /// </summary>
    /// <param name="transform">Transform</param>
    /// <param name="index">optional index to insert</param>
    /// <exception cref="ArgumentNullException">Thrown when Transform is null</exception>
    /// <exception cref="InvalidOperationException">Thrown when Transform is already added to a group</exception>
    private void AddTransform(Transform transform, int index = -1)
    {
        if (transform == null)
            throw new ArgumentNullException(nameof(transform));

        // A transform can belong to at most one group. This also rejects adding the same instance
        // to this group twice, so the list never holds duplicates. The checks run before the list
        // is touched, so a throw leaves the group unchanged.
        if (transform.ParentTransform != null)
        {
            if (transform.ParentTransform == this)
                throw new InvalidOperationException("The Transform is already added to this TransformGroup");

            throw new InvalidOperationException("Cannot add the Transform to a TransformGroup because it was already added to another TransformGroup");
        }

        if (index >= 0)
            _transforms.Insert(index, transform);
        else
            _transforms.Add(transform);

        transform.ParentTransform = this;
        // Subscribing lets any member change recompute this group's matrix. That in turn raises
        // this group's Changed, so enclosing groups update too.
        transform.Changed += Node_Changed;

        UpdateMatrix();
    }

    private void InsertTransform(Transform transform, int index)
    {
        AddTransform(transform, index);
    }

    /// <summary>
    /// Removes the Transform from this TransformGroup
    /// </summary>
    /// <param name="transform">Transform</param>
    /// <exception cref="ArgumentNullException">Thrown when Transform is null</exception>
    /// <exception cref="InvalidOperationException">Thrown when Transform is added to a different group</exception>
    private void RemoveTransform(Transform transform)
    {
        if (transform == null)
            throw new ArgumentNullException(nameof(transform));

        // A transform in no group is ignored silently, while one owned by another group throws.
        if (transform.ParentTransform == null)
            return;

        if (transform.ParentTransform != this)
            throw new InvalidOperationException("Cannot remove Transform because it is added to a different TransformGroup");

        // Unsubscribing means the removed transform no longer updates this group.
        transform.Changed -= Node_Changed;
        transform.ParentTransform = null;

        _transforms.Remove(transform);

        UpdateMatrix();
    }

    private void RemoveTransform(int index, bool updateMatrix = true)
    {
        if (index < 0 || index >= _transforms.Count)
            throw new ArgumentOutOfRangeException(nameof(index));

        var removedTransform = _transforms[index];
        removedTransform.Changed -= Node_Changed;
        removedTransform.ParentTransform = null;

        _transforms.RemoveAt(index);

        UpdateMatrix();
    }

    private void SetTransform(int index, Transform newTransform)
    {
        // Removing first clears ParentTransform, so writing the same instance back to its own
        // index is allowed. Each step recomputes the matrix, so Changed can be raised twice.
        if (index < 0 || index >= _transforms.Count)
            throw new ArgumentOutOfRangeException(nameof(index));

        if (newTransform == null)
            throw new ArgumentNullException(nameof(newTransform));

        if (newTransform.ParentTransform != null && !ReferenceEquals(_transforms[index], newTransform))
        {
            if (newTransform.ParentTransform == this)
                throw new InvalidOperationException("The Transform is already added to this TransformGroup");

            throw new InvalidOperationException("Cannot add the Transform to a TransformGroup because it was already added to another TransformGroup");
        }

        RemoveTransform(index);
        InsertTransform(newTransform, index);
    }

    private void RemoveAllTransforms()
    {
        if (_transforms.Count == 0)
            return;

        // Removing must be done from last to first item
        for (int i = _transforms.Count - 1; i >= 0; i--)
            RemoveTransform(i, updateMatrix: false);

        _transforms.Clear();
    }

    private void Node_Changed(object? sender, EventArgs e)
    {
        UpdateMatrix();
    }

    /// <summary>
    /// Updates the Value matrix by combining all Transform objects in the group exactly in the specified order.
    /// </summary>
    protected void UpdateMatrix()
    {
        // Starting from Identity means an empty group, or one whose members are all identity,
        // yields Identity.
        Matrix4x4 combinedMatrix = Matrix4x4.Identity;

        // With row vectors, the first member in the list is applied first. Example: [translate
        // (1,0,0), uniform scale 2] maps the origin to (1,0,0) and then (2,0,0); the reverse order
        // gives (1,0,0).
        int count = _transforms.Count;
        for (int i = 0; i < count; i++)
        {
            var transform = _transforms[i];

            // Do matrix multiplication only for non-Identity Transforms
            if (!transform.IsIdentity)
                combinedMatrix *= transform.transformMatrix;
        }

        // Changed is raised only when the product differs exactly from the stored matrix. A member
        // change that leaves the product the same raises nothing.
        if (combinedMatrix != transformMatrix)
        {
            if (combinedMatrix.IsIdentity)
            {
                // When the group is already identity, neither the stored matrix nor the event is
                // touched; Value returns Identity regardless.
                if (!IsIdentity) // Change only if state has changed; otherwise do nothing
                {
                    transformMatrix = combinedMatrix;
                    IsIdentity = true;

                    OnChanged();
                }
            }
            else
            {
                transformMatrix = combinedMatrix;
                IsIdentity = false;

                OnChanged();
            }
        }
    }

    /// <summary>
    /// Returns a string representation of this TransformationGroup.
    /// </summary>
    /// <returns>string representation of this TransformationGroup</returns>
    public override string ToString()
    {
        string s = $"TransformGroup ({Count} transformations): ";

        if (transformMatrix.IsIdentity)
            s += "Identity";
        else
            s += transformMatrix.ToString();

        return s;
    }
}
