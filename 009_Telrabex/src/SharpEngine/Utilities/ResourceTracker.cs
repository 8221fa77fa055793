using System.Collections.Generic;
using System.Text;

using Telrabex.SharpEngine.Core;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// Tracks scene node resources for debugging purposes via WeakReference (memory safe).
/// To start resource tracking call ResourceTracker.StartTrackingResources() method.
/// </summary>
public static class ResourceTracker
{
    private static long _nextResourceId;
    private static readonly object _lockObject = new object();
    private static volatile List<WeakReference>? _usedResources;
    private static volatile bool _isTracking;

    /// <summary>
    /// Returns the next id for the instantiated resource.
    /// </summary>
    public static long GetNextId(IComponentBase componentBase)
    {
       if(IsTrackingResources && componentBase != null)
          AddResource(componentBase);

       return Interlocked.Increment(ref _nextResourceId);
    }

    internal static void ResetIdCounter()
    {
       Interlocked.Exchange(ref _nextResourceId, 0);
    }


    /// <summary>
    /// If set to true (when we call ResourceTracker.StartTrackingResources()) then all the created SharpEngine resources are put into a list of weak references,
    /// which then allows us to get a list of all the created resources and detect non-disposed resources.
    /// </summary>
    public static bool IsTrackingResources => _isTracking;


    /// <summary>
    /// Start tracking resources (as weak references)
    /// </summary>
    public static void StartTrackingResources()
    {
        lock(_lockObject)
        { 
            if (!_isTracking)
            { 
                _usedResources = new List<WeakReference>(200);
                _isTracking = true;
            }
        }
    }

    /// <summary>
    /// Stop tracking resources
    /// </summary>
    public static void StopTrackingResources()
    { 
        lock(_lockObject)
        { 
            if (_isTracking)
            { 
                _isTracking = false;
                _usedResources = null;
            }
        }
    }


    /// <summary>
    /// Get a list of all tracked resources that are still alive.
    /// </summary>
    /// <returns>List of alive resources</returns>
    public static List<IComponentBase> GetTrackedResources()
    {
        lock (_lockObject)
        { 
            CleanTrackedResources();
         
            if (!_isTracking || _usedResources == null)
                return new List<IComponentBase>();

            var count = _usedResources.Count;
            var trackedResources = new List<IComponentBase>(count);

            for (int i = 0; i < count; i++)
            {
                if (_usedResources[i].IsAlive)
                {
                    if (_usedResources[i].Target is IComponentBase resource)
                        trackedResources.Add(resource);
                }
            }

            return trackedResources;
        }
    }

    /// <summary>
    /// GetById tries to find a resource by provided id.
    /// This can be useful when investigating resources that are still alive.
    /// At first we set the scene into a state that leaks a resource and then print the provided id.
    /// With the id we can investigate the resource and find what exactly is wrong.
    /// </summary>
    /// <param name="id">search id</param>
    /// <returns>the corresponding resource or null if not found</returns>
    public static IComponentBase? GetById(long id)
    {
       if (!_isTracking || _usedResources == null)
          return null;

       lock (_lockObject)
       {
          var usedResources = _usedResources;
          for (int i = 0; i < usedResources.Count; i++)
          {
             var weakRef = usedResources[i];
             if (weakRef.IsAlive)
             {
                if (weakRef.Target is IComponentBase resource && resource.Id == id)
                   return resource;
             }
          }
        }

        return null;
    }

    /// <summary>
    /// Manually add a resource to a watch list
    /// </summary>
    /// <param name="resources">IComponentBase resource</param>
    public static void AddResource(IComponentBase resources)
    {
        lock(_lockObject)
        { 
            if (!_isTracking || _usedResources == null)
                return;

            _usedResources.Add(new WeakReference(resources));
        }
    }

    /// <summary>
    /// Removes all resources that are GCed
    /// </summary>
    public static void CleanTrackedResources()
    {
        lock(_lockObject)
        { 
            CleanTrackedResourcesInternal();
        }
    }

    private static void CleanTrackedResourcesInternal()
    {
        if (_usedResources == null)
            return;

        try
        { 
            var count = _usedResources.Count;
            var firstDead = -1;

            // Find the first dead reference
            for (int i = 0; i < count; i++)
            {
                if (!_usedResources[i].IsAlive)
                {
                    firstDead = i;
                    break;
                }
            }

            // Exit if there are no dead references
            if (firstDead == -1)
                return;

            // Compact the list by moving the alive elements
            int writeIndex = firstDead;

            for (int readIndex = firstDead + 1; readIndex < count; readIndex++)
            {
                if (_usedResources[readIndex].IsAlive)
                {
                    _usedResources[writeIndex] = _usedResources[readIndex];
                    writeIndex++;
                }
            }

            // Resize the list
            if (writeIndex < _usedResources.Count)
                _usedResources.RemoveRange(writeIndex, _usedResources.Count - writeIndex);
        }
        catch
        {
            // NOP
        }
    }

    /// <summary>
    /// Generate report with tracked resources
    /// </summary>
    /// <param name="showFullTypeName">
    /// Set to true (default) to print a full type name (with namespace) in the report.
    /// </param>
    /// <param name="groupByTypeName">Set to true if you would like to print resources grouped by type (this is usefull when multiple PBR textures are used where each is a separate resource).</param>
    /// <param name="groupByIsDisposed">Set to true to show disposed resources at the top.</param>
    /// <returns>
    /// A string containing all alive resources.
    /// </returns>
    public static string GetTrackedResourcesReport(bool showFullTypeName = true, bool groupByTypeName = false, bool groupByIsDisposed = false)
    {
        var list = GetTrackedResources();
        var count = list.Count; 
      
        if (count == 0)
            return string.Empty;

        var sb = new StringBuilder(); 

        var typeNamesWithIndex = new (string TypeName, int Index) [count];
        var maxTypeNameLength = 0;

        for (int i = 0; i < count; i++)
        {
            var typeName = GetTypeName(list[i].GetType(), showFullTypeName);

            typeNamesWithIndex[i] = (typeName, i);
            var typeNameLength = typeName.Length;
            if (typeNameLength > maxTypeNameLength)
                maxTypeNameLength = typeNameLength;
        } 

        var maxIdLength = list[^1].Id.ToString(System.Globalization.CultureInfo.InvariantCulture).Length; // Last item should be with the highest Id
        
        if (groupByTypeName)
            typeNamesWithIndex = typeNamesWithIndex.OrderBy(x => x.TypeName).ThenBy(x => x.Index).ToArray();


        if (groupByIsDisposed)
        {
            AppendResourceReport(typeNamesWithIndex, list, sb, maxIdLength, maxTypeNameLength, onlyNonDisposed: false, onlyDisposed: true);
            AppendResourceReport(typeNamesWithIndex, list, sb, maxIdLength, maxTypeNameLength, onlyNonDisposed: true, onlyDisposed: false);
        }
        else
        { 
            AppendResourceReport(typeNamesWithIndex, list, sb, maxIdLength, maxTypeNameLength, onlyNonDisposed: false, onlyDisposed: false);
        }

        return sb.ToString();
    }

    private static void AppendResourceReport((string TypeName, int Index)[] typeNamesWithIndex, List<IComponentBase> list,
                    StringBuilder sb, int maxIdLength, int maxTypeNameLength, bool onlyNonDisposed, bool onlyDisposed)
    {
        for (int i = 0; i < typeNamesWithIndex.Length; i++) 
        {
            var resourceIndex = typeNamesWithIndex[i].Index;
            var resource = list[resourceIndex];

            if (resource == null)
                continue;

            // When we first receive a list of live resources, some of them can get disposed when we generate the report
            if (onlyNonDisposed && resource.IsDisposed)
                continue;

            if (onlyDisposed && !resource.IsDisposed)
                continue;

            // Append Id of the resource
            sb.Append(resource.Id.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(maxIdLength)).Append(' ');

            // Append the typeName of the resource
            var typeName = typeNamesWithIndex[i].TypeName;
            sb.Append(typeName.PadRight(maxTypeNameLength)).Append(' ');

            // Append non/disposed status
            if (resource.IsDisposed)
                sb.Append("(DISPOSED     ) ");
            else
                sb.Append("(not disposed ) ");


            string? resourceToString;
            try
            {
                resourceToString = resource.ToString();
            }
            catch
            {
                // In most cases there should not be any exceptions in ToString, but just to be sure...
                resourceToString = "";
            }


            // Append the name of the resource
            if (!string.IsNullOrEmpty(resource.Name) &&
                resourceToString != null && !resourceToString.Contains(resource.Name))
                sb.Append("Name=\'").Append(resource.Name).Append("\' ");


            // Append extra data from ToString output
            if (resourceToString != null && resourceToString != resource.GetType().ToString())
            {
                sb.Append(resourceToString
                        .Replace("Telrabex.SharpEngine.", "")
                        .Replace("Telrabex.SharpEngine.", "")
                   );
            }

            sb.AppendLine();
        }
    }

    /// <summary>
    /// Generate report with tracked resources and print it 
    /// </summary>
    /// <param name="showFullTypeName">
    /// Set to true to print a full type name (with namespace) in the report.
    /// </param>
    /// <param name="groupByTypeName">Set to true if you would like to print resources grouped by type (this is usefull when multiple PBR textures are used where each is a separate resource).</param>
    public static void DumpTrackedResources(bool showFullTypeName = true, bool groupByTypeName= false)
    {
        // get full data
        var report = GetTrackedResourcesReport(showFullTypeName, groupByTypeName);
        // dump it
        DebugLogger.WriteDebugLine("Tracked resources:");
        DebugLogger.WriteDebugLine(report);
    }

    private static string GetTypeName(Type type, bool showFullTypeName)
    {
        var resourceType = type.IsGenericType ? type.GetGenericTypeDefinition() : type;

        string typeName;
        if (showFullTypeName)
            typeName = resourceType.IsPrimitive ? resourceType.Name : resourceType.ToString();
        else
            typeName = resourceType.Name;

        if (!type.IsGenericType)
            return typeName;

        // for a generic type, get the types of its generic type arguments
        return typeName[..typeName.LastIndexOf('`')] + "<" + type.GetGenericArguments().Aggregate("", (text, argumentType) => text + (text != "" ? "," : "") + GetTypeName(argumentType, false)) + ">";
    }
}
