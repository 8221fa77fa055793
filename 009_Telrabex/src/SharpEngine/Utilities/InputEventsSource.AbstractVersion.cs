using Telrabex.SharpEngine.SceneNodes;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// Base class for InputEventsSource classes (used with ManualInputEventsManager) that define which SceneNodes support input events.
/// 
/// Derived classes should override the IsMySceneNode method that defines if the sceneNode is part of the input events source.
/// </summary>
public abstract class InputEventsSource
{
	/// <summary>
	/// Gets a string that identifies the InputEventsSource.
	/// </summary>
	public string Name { get; private set; }

	/// <summary>
	/// Initializes a new instance of the InputEventsSource class.
	/// </summary>
	/// <param name="name">optional name that identifies the InputEventsSource</param>
	protected InputEventsSource(string name)
	{
		Name = name;
	}

	/// <summary>
	/// This method must be overridden and return value indicating if hitSceneNode represents part of the input events source.
	/// </summary>
	/// <param name="hitSceneNode">SceneNode</param>
	/// <returns>True is from the same input souce and False if not</returns>
	public abstract bool IsMySceneNode(SceneNode hitSceneNode);
}
