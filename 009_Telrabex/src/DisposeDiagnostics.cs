/*
 * Reports disposal warnings for materials, meshes and components. Each Report method checks
 * whether its runtime option's warning level is enabled, builds a message from the object's type
 * name, Id and Name (with a fallback text when Name is null), and passes it to HandleWarning.
 * HandleWarning logs the message and, for the ThrowException level, throws an engine exception
 * that also carries the warning name.
 */
using System.Runtime.CompilerServices;

internal static class DisposeDiagnostics
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void HandleWarning(string message, Telrabex.SharpEngine.Common.EngineRuntimeOptions.WarningActionLevel warningActionLevel, string warningName, long objectId, string callerInfo)
    {
        // Any exception from logging is swallowed, so a logging failure cannot replace or prevent
        // the exception thrown below.
        try
        {
            Telrabex.SharpEngine.Utilities.Log.WriteWarningActionLog(warningActionLevel, callerInfo, objectId, message);
        }
        catch { }

        // The throw comes after logging, so the warning is recorded even when the caller receives
        // an exception.
        if (warningActionLevel == Telrabex.SharpEngine.Common.EngineRuntimeOptions.WarningActionLevel.ThrowException)
            throw new Telrabex.SharpEngine.Common.SharpEngineException(message + ResourceStringDecryptor.Decrypt("Źťߡ̢̜٤̡̤ߜɣ缦õʧ扩诪镬逭栮畯鬱", 59302) + warningName + ResourceStringDecryptor.Decrypt("ǳݳܵؽہ츷甹痻", 60070));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void ReportMaterialDisposal(Telrabex.SharpEngine.SceneNodes.SceneNode sceneNode, Telrabex.SharpEngine.Materials.Material material, bool isAssigned, bool omitPrefix, string callerInfo)
    {
        // When this level is not enabled, nothing is formatted, logged or thrown, which avoids the
        // string building below.
        if (!Telrabex.SharpEngine.Utilities.Log.IsWarningActionLevelEnabled(Telrabex.SharpEngine.Common.EngineRuntimeOptions.DisposingAssignedMaterial))
            return;
        // isAssigned chooses which of two verb texts appears between the material and the scene
        // node in the message.
        var verbText = isAssigned ? ResourceStringDecryptor.Decrypt("Ȣܣޥ׹۽졨짫", 61047) : ResourceStringDecryptor.Decrypt("אޗݙڙۘژܜܞ", 59401);
        // With omitPrefix true the message starts directly with the material's type name.
        var prefixText = omitPrefix ? "" : ResourceStringDecryptor.Decrypt("Ѧޣݳյ㾿", 57914);
        // The material's Id, not the scene node's, is logged as the object id.
        HandleWarning($"{prefixText}{material.GetType().Name}:{material.Id}&{material.Name ?? ResourceStringDecryptor.Decrypt("ϵٸ۶簶玸񷻺º荼", 61269)} is {verbText} to {sceneNode.GetType().Name}:{sceneNode.Id}&{sceneNode.Name ?? ResourceStringDecryptor.Decrypt("ϵٸ۶簶玸񷻺º荼", 61269)}", Telrabex.SharpEngine.Common.EngineRuntimeOptions.DisposingAssignedMaterial, ResourceStringDecryptor.Decrypt("ٍ͑Չۑהት৊૎ܘ", 62434), material.Id, callerInfo);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void ReportMeshDisposal(Telrabex.SharpEngine.SceneNodes.SceneNode sceneNode, Telrabex.SharpEngine.Meshes.Mesh mesh, bool omitPrefix, string callerInfo)
    {
        if (!Telrabex.SharpEngine.Utilities.Log.IsWarningActionLevelEnabled(Telrabex.SharpEngine.Common.EngineRuntimeOptions.DisposingAssignedMesh))
            return;
        // As with materials, omitPrefix removes the leading text.
        var prefixText = omitPrefix ? "" : ResourceStringDecryptor.Decrypt("Ўޙ׫֥ܽס߭", 58996);
        HandleWarning($"{prefixText}{mesh.GetType().Name}:{mesh.Id}&{mesh.Name ?? ResourceStringDecryptor.Decrypt("ѷ޸׶綻󱹻ǻƼ瘽", 61784)} is assigned to {sceneNode.GetType().Name}:{sceneNode.Id}&{sceneNode.Name ?? ResourceStringDecryptor.Decrypt("ѷ޸׶綻󱹻ǻƼ瘽", 61784)}", Telrabex.SharpEngine.Common.EngineRuntimeOptions.DisposingAssignedMesh, ResourceStringDecryptor.Decrypt("ɉջɲǲϾˮˮоϰ", 62753), mesh.Id, callerInfo);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void ReportAlreadyDisposed(Telrabex.SharpEngine.Core.ComponentBase component, string callerInfo)
    {
        if (!Telrabex.SharpEngine.Utilities.Log.IsWarningActionLevelEnabled(Telrabex.SharpEngine.Common.EngineRuntimeOptions.DisposeAlreadyDisposedObject))
            return;
        // The component's Id identifies the logged object.
        HandleWarning($"Trying to dispose an object that is already disposed: '{component.GetType().Name}:{component.Id}&{component.Name ?? ResourceStringDecryptor.Decrypt("൙ܟⴶȿ˺ں粼󴽹ﶿ", 60141)}'", Telrabex.SharpEngine.Common.EngineRuntimeOptions.DisposeAlreadyDisposedObject, ResourceStringDecryptor.Decrypt("׷֧ת۬٩ެܪԮ", 57919), component.Id, callerInfo);
    }
}
