using System.Text;
using Telrabex.SharpEngine.SceneNodes;

namespace Telrabex.SharpEngine.Animation;

/// <summary>
/// SceneNodeTargetsAnimation can be used to animate SceneNodes (cameras, models, meshes, ...).<br />
/// With AddTargets methods we can add the objects that should be animated and then set the keyframes
/// </summary>
public abstract class SceneNodeTargetsAnimation : TargetsAnimation<SceneNode>
{
    internal SceneNodeTargetsAnimation(Scene scene, string name)
        : base(scene, name)
    {
    }

    /// <summary>
    /// AddTargets method adds Lights, Cameras, Models, MeshModels to the list of animated targets by finding all SceneNodes with the specified name
    /// </summary>
    /// <param name="name">string name</param>
    /// <param name="searchDepth">optional searchDepth to define how deep in the object graph should we search</param>
    public void AddTargets(string name, int searchDepth = int.MaxValue)
    {
        CheckIsRunning();
        
        if (scene == null)
            throw new InvalidOperationException("Animation cannot be started because Scene has not been set");
        
        var foundNodes = scene.RootNode.GetAllChildren<SceneNode>(name, searchDepth);
        AddTargets(foundNodes);
    }
    
    /// <summary>
    /// RemoveTargets method removes the specified names from the list of animated targets
    /// </summary>
    /// <param name="name">string name</param>
    /// <param name="searchDepth">optional searchDepth to define how deep in the object graph should we search</param>
    public void RemoveTargets(string name, int searchDepth = int.MaxValue)
    {
        CheckIsRunning();
        
        if (scene == null)
            throw new InvalidOperationException("Animation cannot be started because Scene has not been set");
        
        var foundNodes = scene.RootNode.GetAllChildren<SceneNode>(name, searchDepth);
        RemoveTargets(foundNodes);
    }


    protected override void AddTargetsInfoText(StringBuilder sb)
    {
        sb.AppendLine($"Number of targets: {targets.Count}");
        sb.AppendLine();
        
        foreach (var target in targets)
        {
            sb.Append(target.GetType().Name);
            if (!string.IsNullOrEmpty(target.Name))
                sb.Append($" {target.Name}");
            
            sb.AppendLine();
        }
    }

    protected override string? GetTargetName(object? target)
    {
        if (target is SceneNode sceneNode && !string.IsNullOrEmpty(sceneNode.Name))
            return sceneNode.Name;
        
        return null;
    }
}
