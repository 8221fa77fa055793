using System;
using System.Collections.Generic;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// DisposeList can be used to dispose multiple objects in bulk.
/// </summary>
public sealed class DisposeList : IDisposable
{
    private bool _disposed;
    private readonly List<IDisposable> _disposableObjects;

    /// <summary>
    /// Initializes a new instance of the DisposeList class.
    /// </summary>
    public DisposeList()
    {
        _disposableObjects = new List<IDisposable>();
    }

    /// <summary>
    /// Adds an object to the list of objects that will be disposed when the Dispose method is called.
    /// <para>
    /// Note that this method allows adding also null objects so the caller does not need to check for null before calling the method.
    /// </para>
    /// </summary>
    /// <param name="objectToDispose">object to dispose</param>
    /// <exception cref="ObjectDisposedException">Throws when object is disposed</exception>
    public void Add(IDisposable objectToDispose)
    {
        if (objectToDispose == null)
            return;

        if (_disposed)
            throw new ObjectDisposedException("DisposeList");
            
        _disposableObjects.Add(objectToDispose);
    }

    /// <summary>
    /// Removes the object from the list so it will not be disposed by calling the Dispose method of the DisposeList.
    /// </summary>
    /// <param name="objectToRemove">object to remove from the _disposeList</param>
    /// <returns>True if the object is found in the list, false if object was not found</returns>
    public bool Remove(IDisposable objectToRemove)
    {
        return _disposableObjects.Remove(objectToRemove);
    }

    /// <summary>
    /// Disposes all objects that are in the list
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        // The objects are disposed in the reverse order of adding them.
        for (int i = _disposableObjects.Count - 1; i >= 0; i--)
        {
            _disposableObjects[i].Dispose();
        }
        _disposableObjects.Clear();

        _disposed = true;
    }
}
