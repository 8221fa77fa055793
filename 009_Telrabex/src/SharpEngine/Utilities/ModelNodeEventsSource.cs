/*
 * Connects input events to a single model node by reporting a hit as its own only when the hit
 * node is the target node.
 */
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using System;
using System.Numerics;

namespace Telrabex.SharpEngine.Utilities;

public sealed class ModelNodeEventsSource : InputEventsSource
{
	private ModelNode _targetModelNode;

	public ModelNode TargetModelNode
	{
		get
		{
			return _targetModelNode;
		}
		set
		{
			_targetModelNode = value;
		}
	}

	public ModelNodeEventsSource(string name = null)
		: base(name)
	{
	}

	public ModelNodeEventsSource(ModelNode targetModelNode, string name = null)
		: base(name ?? targetModelNode?.Name)
	{
		if (targetModelNode == null)
		{
			throw new ArgumentNullException("targetModelNode");
		}
		TargetModelNode = targetModelNode;
	}

	public override bool IsMySceneNode(SceneNode hitSceneNode)
	{
		// Returns true only when the hit node equals the target node.
		return TargetModelNode == hitSceneNode;
	}
}
