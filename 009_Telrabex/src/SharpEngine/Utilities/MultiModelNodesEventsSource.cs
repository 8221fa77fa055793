using System.Linq;
using Telrabex.SharpEngine.SceneNodes;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// <para>
/// Derived from InputEventsSource and can be used with ManualInputEventsManager to define the input sources that should be forwarded in events.
/// 
/// See the ManualInputEventsManager for more information.
/// </para>
/// <para>
/// This InputEventsSource supports multiple ModelNode scene nodes. Other SceneNodes are ignored by this input events manager.
/// </para>
/// </summary>
public sealed class MultiModelNodesEventsSource : InputEventsSource
{
	private readonly List<ModelNode> _modelNodes; // list of ModelNodes support by an instance of this class

	/// <summary>
	/// Gets a list of ModelNodes that are processed by this InputEventsSource.
	/// </summary>
	public List<ModelNode> ModelNodes
	{
		get { return _modelNodes; }
	}

	/// <summary>
	/// Initializes a new InputEventsSource for ManualInputEventsManager and lets you add any number of ModelNodes later.
	/// </summary>
	/// <param name="name">(optional) name</param>
	public MultiModelNodesEventsSource(string name = null)
		: base(name)
	{
		_modelNodes = new List<ModelNode>();
	}

	/// <summary>
	/// Initializes a new InputEventsSource for ManualInputEventsManager.
	/// </summary>
	/// <param name="modelNodes">list of ModelNodes</param>
	/// <param name="name">(optional) name</param>
	/// <exception cref="System.ArgumentNullException">modelNodes is null</exception>
	public MultiModelNodesEventsSource(List<ModelNode> modelNodes, string name = null)
		: base(name)
	{
		if (modelNodes == null)
			throw new ArgumentNullException(nameof(modelNodes));

		_modelNodes = modelNodes;
	}

	/// <summary>
	/// Initializes a new InputEventsSource for ManualInputEventsManager from child nodes of provided GroupNode. Only children that are of type ModelNode are considered.
	/// </summary>
	/// <param name="groupNode">GroupNode for which child nodes to use</param>
	/// <param name="name">(optional) name</param>
	/// <exception cref="System.ArgumentNullException">groupNode is null</exception>
	public MultiModelNodesEventsSource(GroupNode groupNode, string name = null)
		: base(name)
	{
		if (groupNode == null)
			throw new ArgumentNullException(nameof(groupNode));

		_modelNodes = [];

		// get all children
		groupNode.ForEachChild<ModelNode>(AddModelNode);
	}

	/// <summary>
	/// Initializes a new InputEventsSource for ManualInputEventsManager.
	/// </summary>
	/// <param name="modelNodes">params array of ModelNode items</param>
	public MultiModelNodesEventsSource(params ModelNode[] modelNodes)
		: base(null)
	{
		_modelNodes = modelNodes.ToList();
	}

	/// <summary>
	/// Initializes a new InputEventsSource for ManualInputEventsManager.
	/// </summary>
	/// <param name="modelNodes">collection of model nodes</param>
	/// <param name="name">(optional) name</param>
	public MultiModelNodesEventsSource(IEnumerable<ModelNode> modelNodes, string name = null)
		: base(name)
	{
		_modelNodes = modelNodes.ToList();
	}

	/// <summary>
	/// This method returns true if hitSceneNode represents part of the input events source.
	/// </summary>
	/// <param name="hitSceneNode">SceneNode</param>
	/// <returns>True when SceneNode belongs to the InputEventsSource</returns>
	public override bool IsMySceneNode(SceneNode hitSceneNode)
	{
		return ModelNodes.Contains(hitSceneNode);
	}

	private void AddModelNode(ModelNode modelNode) 
		=> ModelNodes.Add(modelNode);
}
