using System;
using System.Collections.Generic;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// Simple object pool that can be used for better performance when there is a need to dynamically allocate and de-allocate many objects.
/// </summary>
/// <typeparam name="T">Type of object that will be pooled. T needs to have a parameterless constructor.</typeparam>
public class ObjectPool<T> where T : class, new()
{
    private readonly Stack<T> _objectsPool;

    private readonly Action<T>? _resetObjectAction;
    private readonly bool _resetOnReturn;
    private readonly bool _resetOnlyReusedObjects;

    private int _aliveObjectsCount;


    /// <summary>
    /// Return current pool capacity
    /// </summary>
    public int Capacity
    {
        get { return _objectsPool.Count; }
    }

    /// <summary>
    /// Return the count of objects that are currently outside of the pool (alive objects).
    /// </summary>
    public int AliveObjectsCount
    {
        get { return _aliveObjectsCount; }
        private set { _aliveObjectsCount = value; }
    }


    /// <summary>
    /// Default constructor for the ObjectPool object.
    /// </summary>
    /// <param name="initialCapacity">Initial capacity of the pool. To save quick allocation later, it is better to set it to initial capacity.</param>
    /// <param name="resetObjectAction">Optional reset object action that is called when an object is obtained from the pool (or when object is returned to the pool).</param>
    /// <param name="resetOnReturn">Set to true to always call the reset action when an object is returned to the pool to restore its value.</param>
    /// <param name="resetOnlyReusedObjects">When true (this is default setting) the reset action is called for every object obtained from the pool; when false it is called only for newly created objects.</param>
    public ObjectPool(int initialCapacity, Action<T>? resetObjectAction = null, bool resetOnReturn = false, bool resetOnlyReusedObjects = true)
    {
        _resetObjectAction = resetObjectAction;
        _resetOnReturn = resetOnReturn;
        _resetOnlyReusedObjects = resetOnlyReusedObjects;

        _objectsPool = new Stack<T>(initialCapacity);
        AddNewItemsToPool(initialCapacity);
    }


    /// <summary>
    /// Obtains an instance from the pool.
    /// If there is no more instances in the pool, a new instance is created.
    /// </summary>
    /// <returns>Instance that can be reused</returns>
    public T GetObject()
    {
        var isNewlyAllocated = false;
        return GetObject(out isNewlyAllocated);
    }

    /// <summary>
    /// Obtains an instance from the pool.
    /// If there is no more instances in the pool, a new instance is created.
    /// </summary>
    /// <returns>Instance that can be reused</returns>
    public T GetObject(out bool isNewlyAllocated)
    {
        if (_objectsPool.Count == 0)
        {
            AddNewItemsToPool(1);
            isNewlyAllocated = true;
        }
        else
        {
            isNewlyAllocated = false;
        }

        var item = _objectsPool.Pop();
        AliveObjectsCount++;

        if (_resetObjectAction != null && !_resetOnReturn && (_resetOnlyReusedObjects || isNewlyAllocated))
            _resetObjectAction(item); // call reset - this should remove all references in the object

        return item;
    }

    /// <summary>
    /// Returns the object item to the pool so it can be reused later
    /// </summary>
    /// <param name="item"></param>
    public void ReturnObject(T item)
    {
        if (_resetObjectAction != null && _resetOnReturn)
            _resetObjectAction(item); // call reset - this should remove all references in the object

        _objectsPool.Push(item);
        AliveObjectsCount--;
    }

    /// <summary>
    /// Re-sizes the pool to the specified size (discards and deallocates all objects that are currently in the pool above the specified size).
    /// </summary>
    /// <param name="size"></param>
    public void TrimToSize(int size)
    {
        while (_objectsPool.Count > size)
            _objectsPool.Pop();

        _objectsPool.TrimExcess();
    }

    /// <summary>
    /// This method pre-allocates the specified number of objects and stores them in the pool.
    /// </summary>
    /// <param name="count"></param>
    private void AddNewItemsToPool(int count)
    {
        for (int i = 0; i < count; i++)
        {
            var newObject = new T();
            _objectsPool.Push(newObject);
        }
    }
}
