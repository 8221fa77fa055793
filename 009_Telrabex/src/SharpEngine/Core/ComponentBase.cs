using System.Runtime.CompilerServices;

using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Core;

/// <summary>
/// Base class that implements IDisposable interface.
/// <para>
/// This class is used as base class for all classes that should be disposable (have Dispose method).
/// </para>
/// </summary>
public abstract class ComponentBase : IComponentBase
{
    private string? _name;
    private long _id;

    protected abstract void Dispose(bool disposing);

    /// <summary>
    /// Gets or sets the name of the object. The name can be used to identify the object at runtime.
    /// </summary>
    public string? Name { get => _name; set => _name = value; }

    /// <summary>
    /// Gets the unique id of the object.
    /// </summary>
    public long Id { get => _id; private set => _id = value; }

    private bool _isDisposed;

    /// <summary>
    /// Gets a boolean that is set to true when the Dispose method was called.
    /// </summary>
    public bool IsDisposed { get => _isDisposed; protected set => _isDisposed = value; }

    private bool _isDisposing;

    /// <summary>
    /// Gets a boolean that is set to true within the time when the Dispose method was called and finished.
    /// </summary>
    public bool IsDisposing { get => _isDisposing; protected set => _isDisposing = value; }

    private static readonly string _loggerName = typeof(ComponentBase).FullName!;
    private event EventHandler<bool>? _disposing;
    private event EventHandler<bool>? _disposed;

    /// <summary>
    /// Event that is raised when the Dispose method is called and before the Dispose(bool) method is called
    /// </summary>
    public event EventHandler<bool>? Disposing { add => _disposing += value; remove => _disposing -= value; }
    /// <summary>
    /// Event that is raised when the Dispose method is called and after the Dispose(bool) method is called
    /// </summary>
    public event EventHandler<bool>? Disposed { add => _disposed += value; remove => _disposed -= value; }
    
    /// <summary>
    /// ComponentBase constructor.
    /// </summary>
    protected ComponentBase() : this(null)
    {
    }

    /// <summary>
    /// ComponentBase constructor.
    /// </summary>
    /// <param name="name">Initial name of the component</param>
    protected ComponentBase(string? name)
    {
        Name = name ?? "";
        Id = ResourceTracker.GetNextId(this);
    }

    /// <summary>
    /// ComponentBase finalize method. See https://learn.microsoft.com/dotnet/csharp/language-reference/operators/destructors for more info.
    /// <para>
    /// It will call the Dispose method from a separate thread.
    /// </para>
    /// </summary>
    ~ComponentBase()
    {
        if (IsDisposed)
            return;

        try
        {
            EngineRuntimeOptions.WarningActionLevel warningActionLevel = EngineRuntimeOptions.DisposeObjectFromFinalizer;

            if (warningActionLevel != EngineRuntimeOptions.WarningActionLevel.NoAction)
            {
                if (this is not InitializedSceneComponent initializedSceneComponent || initializedSceneComponent.IsInitialized)
                {
                    // To prevent a false alarm when a custom UI framework is disposing objects and the InitializedSceneComponent was not yet disposed
                    string warningMessage = $"{GetType().Name} object with Id={Id} and Name=\"{Name ?? ""}\" was automatically disposed from the finalizer.";

                    Log.WriteWarningActionLog(warningActionLevel, _loggerName, Id, warningMessage);

                    if (warningActionLevel == EngineRuntimeOptions.WarningActionLevel.ThrowException)
                    {
                        throw new SharpEngineException(warningMessage + " This is defined with EngineRuntimeOptions.DisposeObjectFromFinalizer");
                    }
                }
            }
        }
        catch
        {
            // Do not crash when EngineRuntimeOptions.DisposeObjectFromFinalizer throws an exception
        }

        try
        {
            CheckAndDispose(false);
        }
        catch
        {
            // Do not crash when Dispose from a finalizer method throws an exception
        }
    }

    /// <summary>
    /// Creates a shallow copy (clone) of the current <see cref="ComponentBase"/>.
    /// <para>
    /// Override this method to clone derived members.
    /// </para>
    /// </summary>
    /// <returns>a new instance of the <see cref="ComponentBase"/> which is a clone of the handle instance</returns>
    protected virtual ComponentBase CreateClone()
    {
        CheckIfDisposed();

        var clonedObj = (ComponentBase)this.MemberwiseClone();

        clonedObj.Id = ResourceTracker.GetNextId(clonedObj);

        return clonedObj;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected void CheckIfDisposed()
    {
        if (IsDisposed)
            throw new InvalidOperationException("The object is already disposed: " + GetType().Name);
    }

    protected virtual void CheckAndDispose(bool disposing)
    {
        if (IsDisposed)
        {
            // To allow disposing when this method was already called from derived class, we just do nothing if we are already disposed

            // Log possible double Dispose
            DisposeDiagnostics.ReportAlreadyDisposed(this, _loggerName);
            return;
        }

        if (IsDisposing)
        {
            return;
        }


        _isDisposing = true;
        try
        {
            _disposing?.Invoke(this, disposing);

            Dispose(disposing);

            if (disposing)
                GC.SuppressFinalize(this);

            IsDisposed = true;
        }
        finally
        {
            _isDisposing = false;
        }

        _disposed?.Invoke(this, disposing);
    }
}
