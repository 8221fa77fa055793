using System.Diagnostics.CodeAnalysis;
using Telrabex.SharpEngine.SceneNodes;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// <para>
/// Derived from InputEventsSource and can be used with ManualInputEventsManager to define the input sources that should be forwarded in events.
/// 
/// See the ManualInputEventsManager for more information.
/// </para>
/// <para>
/// This InputEventsSource works only with ModelNode scene nodes that has Name value equal to the value provided in ModelNodeName property.
/// </para>
/// </summary>
public sealed class NamedModelNodesEventsSource : InputEventsSource
{
	string _firstPartName; // used when ModelNodeName contains * at the end - only the part of the Name is compare (ModelNode.Name must start with Name without the * at the end)
	string _lastPartName;  // used when ModelNodeName contains * at the beginning - only the part of the Name is compare (ModelNode.Name must end with Name without the * at the beginning)

	private string _modelNodeName;

	/// <summary>
	/// Gets or sets a name of the ModelNode that can receive input events. Only this ModelNode instance will be returned in events.
	/// </summary>
	public string ModelNodeName
	{
		get { return _modelNodeName; }
		set
		{
			EnsureNameParts(value);
		}
	}

	/// <summary>
	/// Gets or sets the Name comparison type (default is StringComparison.Ordinal).
	/// </summary>
	public StringComparison ComparisonType
	{
		get { return _comparisonType; }
		set { _comparisonType = value; }
	}


	private StringComparison _comparisonType = StringComparison.Ordinal;

	/// <summary>
	/// Initializes a new instance of the NamedModelNodesEventsSource class with the specified model name.
	/// </summary>
	/// <param name="modelNodeName">name of ModelNode</param>
	public NamedModelNodesEventsSource(string modelNodeName)
		: base(modelNodeName)
	{
		ModelNodeName = modelNodeName;
	}

	[MemberNotNull(nameof(_modelNodeName))]
	private void EnsureNameParts(string value)
	{
		_modelNodeName = value;
		if (value == null)
		{
			_firstPartName = null;
			_lastPartName = null;
			return;
		}

		// If the provided name ends with * (for example "MyModel*"), then all SceneNodes whose Name starts with the name without the * (in this case "MyModel") are accepted.
		if (value.EndsWith(value: '*'))
			_firstPartName = value[..^1];
		else
			_firstPartName = null;

		// If the provided name starts with *, then all SceneNodes whose Name ends with the provided value without the * are accepted.
		if (value.StartsWith(value: '*'))
			_lastPartName = value[1..];
		else
			_lastPartName = null;
	}

	/// <summary>
	/// Returns true if the Name of the provided SceneNode matches the ModelNodeName
	/// </summary>
	/// <param name="hitSceneNode">ModelNode</param>
	/// <returns>True when SceneNode belongs to the InputEventsSource</returns>
	public override bool IsMySceneNode(SceneNode hitSceneNode)
	{
		string sceneNodeName = hitSceneNode.Name;
		if (sceneNodeName == null)
			return false;

		if (_firstPartName != null)
			return sceneNodeName.StartsWith(_firstPartName, ComparisonType);

		if (_lastPartName != null)
			return sceneNodeName.EndsWith(_lastPartName, ComparisonType);

		return sceneNodeName.Equals(ModelNodeName, ComparisonType);
	}
}
