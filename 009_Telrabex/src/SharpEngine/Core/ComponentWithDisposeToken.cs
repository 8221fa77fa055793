namespace Telrabex.SharpEngine.Core;

/// <summary>
/// The <see cref="ComponentWithDisposeToken{T}"/> class holds a <see cref="ComponentBase"/> object and its associated <see cref="DisposeToken"/>.
/// <para>
/// Dispose of the ComponentWithDisposeToken will also dispose the DisposeToken and set the Component to null.
/// </para>
/// The class also implements a Deconstruct method that allows to access the <see cref="Component"/> and <see cref="DisposeToken"/> by using a deconstructor
/// <code>
/// public (Mesh newMesh, DisposeToken disposeToken) CreateMeshFromFile(string meshFileName)
/// {
///     using ComponentWithDisposeToken&lt;Mesh&gt; genericDisposableObject = _meshesManager.CreateMeshFromFile(meshFileName);
///
///     (Mesh newMesh, DisposeToken disposeToken) = genericDisposableObject;
///
///     return (newMesh, disposeToken);
/// }
/// </code>
/// </summary>
/// <typeparam name="T">Type of Component</typeparam>
public class ComponentWithDisposeToken<T> where T : class
{
    private T? _component;

    /// <summary>
    /// Gets the held Component.
    /// </summary>
    /// <exception cref="ObjectDisposedException"></exception>
    public T Component
    {
        get
        {
            T? component = _component;

            if (component is null)
                throw new ObjectDisposedException("The ComponentWithDisposeToken is already disposed.");

            return component;
        }
    }

    /// <summary>
    /// Gets the associated DisposeToken.
    /// </summary>
    public DisposeToken DisposeToken;

    /// <summary>
    /// Initializes a new instance of the <see cref="ComponentWithDisposeToken{T}"/> class with the specified component and dispose token.
    /// </summary>
    /// <param name="component">Component</param>
    /// <param name="disposeToken">DisposeToken</param>
    /// <exception cref="ArgumentNullException"></exception>
    public ComponentWithDisposeToken(T component, DisposeToken disposeToken)
    {
        if (component == null)
            throw new ArgumentNullException(nameof(component));

        _component = component;
        DisposeToken = disposeToken;
    }

    /// <summary>
    /// Deconstructs the <see cref="ComponentWithDisposeToken{T}"/> into its component and dispose token parts.
    /// </summary>
    /// <param name="component">Component part</param>
    /// <param name="disposeToken">DisposeToken part</param>
    public void Deconstruct(out T component, out DisposeToken disposeToken)
    {
        component = Component;
        disposeToken = DisposeToken;
    }

    /// <summary>
    /// Dispose of the ComponentWithDisposeToken. Also dispose of the underlying <see cref="DisposeToken"/> and set the held Component to <see langword="null"/>.
    /// </summary>
    public void Dispose()
    {
        DisposeToken.Dispose();
        _component = null;
    }
}

/// <summary>
/// Dispose token.
/// </summary>
public struct DisposeToken : IDisposable
{
    private Action? _disposeAction;

    /// <summary>
    /// Gets a value indicating whether the dispose action has already been called.
    /// </summary>
    public bool IsDisposed => _disposeAction == null;

    /// <summary>
    /// DisposeToken constructor.
    /// </summary>
    /// <param name="disposeAction">Action that is called when Dispose method is called.</param>
    /// <exception cref="ArgumentNullException"></exception>
    public DisposeToken(Action disposeAction)
    {
        if (disposeAction == null)
            throw new ArgumentNullException(nameof(disposeAction));

        _disposeAction = disposeAction;
    }
    
    /// <summary>
    /// Dispose the DisposeToken and call the dispose action.
    /// </summary>
    public void Dispose()
    {
        if (_disposeAction != null)
        {
            _disposeAction();
            _disposeAction = null;
        }
    }
}
