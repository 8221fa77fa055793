global using Telrabex.Vulkan;

using System;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine;

public static class Extensions
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CheckResult(this Result result)
    {
        if (result != Result.Success)
            throw new Vulkan.VulkanException(result, nameof(CheckResult));
    }

    #region Vulkan extensions
    /// <summary>
    /// Gets the name of the physical device.
    /// </summary>
    /// <param name="properties">PhysicalDeviceProperties</param>
    /// <returns>device name or empty string</returns>
    public static unsafe string GetDeviceName(this PhysicalDeviceProperties properties)
    {
        return UnmanagedMemoryPool.PtrToUtf8String(properties.DeviceName, 256u) ?? "";
    }

    /// <summary>
    /// Gets the name of the extension.
    /// </summary>
    /// <param name="properties">ExtensionProperties</param>
    /// <returns>extension name or empty string</returns>
    public static unsafe string GetExtensionName(this ExtensionProperties properties)
    {
        return UnmanagedMemoryPool.PtrToUtf8String(properties.ExtensionName, 256u) ?? "";
    }

    /// <summary>
    /// Gets the name of the layer.
    /// </summary>
    /// <param name="properties">LayerProperties</param>
    /// <returns>layer name or empty string</returns>
    public static unsafe string GetLayerName(this LayerProperties properties)
    {
        return UnmanagedMemoryPool.PtrToUtf8String(properties.LayerName, 256u) ?? "";
    }

    /// <summary>
    /// Gets the description of the layer.
    /// </summary>
    /// <param name="properties">LayerProperties</param>
    /// <returns>layer description or empty string</returns>
    public static unsafe string GetDescription(this LayerProperties properties)
    {
        return UnmanagedMemoryPool.PtrToUtf8String(properties.Description, 256u) ?? "";
    }

    /// <summary>
    /// Gets the api version of the physical device.
    /// </summary>
    /// <param name="properties">PhysicalDeviceProperties</param>
    /// <returns>Version32</returns>
    public static Version32 GetApiVersion(this PhysicalDeviceProperties properties)
    {
        return (Version32)properties.ApiVersion;
    }
    #endregion

    /// <summary>
    /// Dumps the Matrix4x4 to output window. How you can output the string depends on the used C# environment.
    /// </summary>
    /// <param name="matrix">Matrix to dump</param>
    /// <param name="numberOfDecimals">Number of decimals (default is 2)</param>
    /// <remarks>
    /// <para>
    /// You can use Telrabex.SharpEngine.Utilities.Dump extension method to write the string to Console.Out, and Telrabex.SharpEngine.Utilities.Dump extension method to write the string to clipboard or a file (can be used for example when using .NET MAUI).
    /// </para>
    /// <para>
    /// When outputting a Matrix4x4 object with a call like Matrix.ToString() it will always output a row major matrix - transposed version of the matrix data.
    /// This method outputs the data in the same layout as this matrix's fields are actually arranged in memory - as a column major matrix.
    /// </para>
    /// </remarks>
    public static void Dump(this Matrix4x4 matrix, int numberOfDecimals = 2)
    {
        DebugLogger.WriteDebug(MatrixFormatter.MatrixToStringInMultipleLines(matrix, numberOfDecimals));
    }
    /// <summary>
    /// Dumps the scene node hierarch to output window. How you can output the string depends on the used C# environment.
    /// </summary>
    /// <param name="groupNode">The root node of the hierarchy to dump.</param>
    /// <example>
    /// <code>
    /// Scene.RootNode.DumpHierarchy();
    /// </code>
    /// </example>
    public static void DumpHierarchy(this GroupNode groupNode)
    {
        DebugLogger.WriteDebugLine(groupNode.GetHierarchyText(true, true, false, true, true, true, true, false, false));
    }

    /// <summary>
    /// Write the content of this Matrix4x4 to a Console or other output
    /// </summary>
    /// <param name="numberOfDecimals">Number of decimals to use for each matrix component</param>
    /// <param name="matrixName">Name to use in the generated C# code.</param>
    /// <example>
    /// <code>
    /// Matrix4x4 matrix = new Matrix4x4(0.7071f, 0.2612f, -0.6597f, 0f,
    ///                                  0f, 0.9294f, 0.3692f, 0f,
    ///                                  0.7071f, -0.2612f, 0.6597f, 0f <br/>
    ///                                  3.290f, 0f, 0f, 1);
    ///  <br/>
    /// matrix.DumpCSharpString();
    /// </code>
    /// </example>
    public static void DumpCSharpString(this Matrix4x4 matrix, int numberOfDecimals = int.MaxValue, [CallerArgumentExpression(nameof(matrix))] string? matrixName = null)
    {
        DebugLogger.WriteDebugLine(ToCSharpString(matrix, numberOfDecimals, matrixName ?? nameof(matrix)));
    }

    /// <summary>
    /// Write the content of this int[] array to a Console or other output
    /// </summary>
    /// <param name="intArray">int array to dump</param>
    /// <param name="arrayName">Name of the array to use in the generated array code, default is "intArray"</param>
    public static void DumpCSharpString(this int[] intArray, [CallerArgumentExpression(nameof(intArray))] string? arrayName = null)
    {
        DebugLogger.WriteDebugLine(ToCSharpString(intArray, arrayName ?? nameof(intArray)));
    }

    /// <summary>
    /// Write the content of this Vector2 array to a Console or other output
    /// </summary>
    /// <param name="positions">Vector2 array to dump</param>
    /// <param name="newLine">New line to user between items</param>
    /// <param name="arrayName">Name of the array to use in the generated array code, default is "positions"</param>
    public static void DumpCSharpString(this Vector2[] positions, 
                                        string newLine = "\n",
                                        [CallerArgumentExpression(nameof(positions))] string? arrayName = null)
    {
        DebugLogger.WriteDebugLine(ToCSharpString(positions, newLine, arrayName ?? nameof(positions)));
    }

    /// <summary>
    /// Write the content of this Vector3 array to a Console or other output
    /// </summary>
    /// <param name="positions">Vector3 array to dump</param>
    /// <param name="newLine">New line to user between items</param>
    /// <param name="arrayName">Name of the array to use in the generated array code, default is "positions"</param>
    public static void DumpCSharpString(this Vector3[] positions, 
                                        string newLine = "\n",
                                        [CallerArgumentExpression(nameof(positions))] string? arrayName = null)
    {
        DebugLogger.WriteDebugLine(ToCSharpString(positions, newLine, arrayName ?? nameof(positions)));
    }

    /// <summary>
    /// Gets the formatted text that represents a Matrix4x4 object
    /// </summary>
    /// <param name="matrix">Matrix4x4 to format</param>
    /// <param name="indentText">Text to add at the beginning of each line</param>
    /// <param name="newlineText">Text to add after each matrix line; default is CR-LF</param>
    /// <param name="numberOfDecimals">Number of decimals used - default is 2</param>
    /// <returns>String with text representation of the Matrix4x4</returns>
    public static string GetFormattedMatrixText(this Matrix4x4 matrix, string indentText = "", string newlineText = "\r\n", int numberOfDecimals = 2)
    {
        return MatrixFormatter.MatrixToStringInMultipleLines(matrix, indentText, newlineText, numberOfDecimals, columnSeparator: ", ");
    }

    /// <summary>
    /// Returns a code that can be used to define the Matrix4x4 with C#
    /// </summary>
    /// <param name="matrix">Matrix4x4 to check</param>
    /// <param name="numberOfDecimals">Number of decimal values to use in the output</param>
    /// <param name="matrixName">Name of the matrix variable</param>
    /// <returns>string</returns>
    /// <example>
    /// <code>
    /// var matrix = new Matrix4x4(0.7071f, 0.2612f, -0.6597f,  0,
    ///                            0,       0.9294f,  0.3692f,  0,
    ///                            0.7071f, -0.2612f, 0.6597f,  0,
    ///                            3.29,    0,        0,        1)
    /// var csharp matrix.ToCSharpString();
    /// </code>
    /// </example>
    public static string ToCSharpString(this Matrix4x4 matrix, int numberOfDecimals = int.MaxValue, string matrixName = "matrix")
    {
        if (matrix.IsIdentity)
            return "var " + matrixName + " = Matrix4x4.Identity;";

        string matrixString = MatrixFormatter.MatrixToStringInMultipleLines(matrix, "", "," + Environment.NewLine, numberOfDecimals, columnSeparator: ", ");

        matrixString = matrixString.Trim();

        return $"var {matrixName} = new Matrix4x4(" + matrixString.Substring(0, matrixString.Length - 1) + ");";
    }

    /// <summary>
    /// Write the matrices formatted as text on two lines - first line contains matrix sizes by matrixTitles parameter, the second line contains matrix content
    /// </summary>
    /// <param name="matrices">Matrix array to format</param>
    /// <param name="matrixTitles">A string array with titles to place above the each matrix.</param>
    /// <param name="indentString">Optional indent string to place at the beginning of the each line.</param>
    /// <param name="numberOfDecimals">Number of digits after the decimal point to use - default is 2.</param>
    /// <returns></returns>
    /// <remarks>
    /// <para>
    /// This extension method can be used when comparing multiple matrices.
    /// </para>
    /// <para>
    /// If matrix titles are not specified, the variable name (used to call the extension method) is displayed above each matrix.
    /// </para>
    /// </remarks>
    /// <example>
    /// <code>
    /// var debugText = new[] { modelMatrix, viewMatrix, modelViewMatrix }.FormatMatricesHorizontally(new[] { "Model ", "View", "Model * View" });
    /// </code>
    /// <para>This code will output the following text (3 matrices written on 2 lines):</para>
    /// <code>
    /// Model     | View      | Model * View
    /// 2.29 -0,. | 1.13 -0,. | 2.89     -0,
    /// 0    2.29 | 0    2.29 | 1.49 1.33
    /// 0,   0    | 0,   0,02 | 0,
    /// 1.51 0,00 | 5,75 0,   | 7.44
    /// </code>
    /// </example>
    public static string FormatMatricesHorizontally(this Matrix4x4[] matrices, string[]? matrixTitles = null, string? indentString = null, int numberOfDecimals = 2)
    {
        return MatrixFormatter.MatrixArrayToString(matrices, matrixTitles, indentString, numberOfDecimals);
    }


    /// <summary>
    /// Write the content of this int[] array to a C# init code text
    /// </summary>
    /// <param name="intArray">int array to dump</param>
    /// <param name="arrayName">Name of the array to use in the generated array code, default is "intArray"</param>
    public static string ToCSharpString(this int[] intArray, string arrayName = "intArray")
    {
        var sb = new StringBuilder();

        sb.Append($"var {arrayName} = new int[] {{ ");

        for (int i = 0; i < intArray.Length; i++)
        {
            sb.Append(intArray[i]);

            if (i < intArray.Length - 1)
            {
                sb.Append(", ");
            }
        }

        sb.Append(" };");

        return sb.ToString();
    }
    /// <summary>
    /// Write the content of this Vector2 array to a C# init code text
    /// </summary>
    /// <param name="positions">Vector2 array to dump</param>
    /// <param name="newLine">New line to user between items</param>
    /// <param name="arrayName">Name of the array to use in the generated array code, default is "positions"</param>
    public static string ToCSharpString(this Vector2[] positions, string newLine = "\n", string arrayName = "positions")
    {
        var sb = new StringBuilder();

        sb.Append($"var {arrayName} = new Vector2[]").Append(newLine);
        sb.Append("{").Append(newLine);

        for (int i = 0; i < positions.Length; i++)
        {
            sb.AppendFormat(CultureInfo.InvariantCulture, "    new Vector2({0:0.00}f, {1:0.00}f)", positions[i].X, positions[i].Y);

            if (i < positions.Length - 1)
            {
                sb.Append(",");
            }

            sb.Append(newLine);
        }

        sb.Append("};");

        return sb.ToString();
    }

    /// <summary>
    /// Write the content of this Vector3 array to a C# init code text
    /// </summary>
    /// <param name="positions">Vector3 array to dump</param>
    /// <param name="newLine">New line to user between items</param>
    /// <param name="arrayName">Name of the array to use in the generated array code, default is "positions"</param>
    public static string ToCSharpString(this Vector3[] positions, string newLine = "\n", string arrayName = "positions")
    {
        var sb = new StringBuilder();

        sb.Append($"var {arrayName} = new Vector3[]").Append(newLine);
        sb.Append("{").Append(newLine);

        for (int i = 0; i < positions.Length; i++)
        {
            sb.AppendFormat(CultureInfo.InvariantCulture, "    new Vector3({0:0.00}f, {1:0.00}f, {2:0.00}f)", positions[i].X, positions[i].Y, positions[i].Z);

            if (i < positions.Length - 1)
            {
                sb.Append(",");
            }

            sb.Append(newLine);
        }

        sb.Append("};");

        return sb.ToString();
    }

    #region Color extension methods
    /// <summary>
    /// Converts a Color3 to Color4 struct. Alpha will be set to 1.
    /// </summary>
    /// <param name="color">Color3 to convert to Color4 struct.</param>
    /// <returns>Returns a new Color4 struct.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Color4 ToColor4(this Color3 color)
    {
        return new Color4(color.Red, color.Green, color.Blue, 1);
    }
    /// <summary>
    /// Converts a Color3 to Color4 struct. Alpha value will be set to the specified value.
    /// </summary>
    /// <param name="color">Color3 to convert to Color4 struct.</param>
    /// <param name="alpha">Alpha value of the resulted Color4.</param>
    /// <returns>Returns a new Color4 struct.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Color4 ToColor4(this Color3 color, float alpha)
    {
        return new Color4(color.Red, color.Green, color.Blue, alpha);
    }

    /// <summary>
    /// Converts a Color4 struct to a Color3 struct. Alpha is not used.
    /// </summary>
    /// <param name="color">Color4 to convert to Color3.</param>
    /// <returns>Returns a new Color3 struct.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Color3 ToColor3(this Color4 color)
    {
        return new Color3(color.Red, color.Green, color.Blue);
    }
    #endregion

    #region SetName extensions
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this Device vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.Device, (ulong)vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this Queue vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.Queue, (ulong)vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this Telrabex.Vulkan.Semaphore vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.Semaphore, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this CommandBuffer vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.CommandBuffer, (ulong)vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this Fence vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.Fence, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this DeviceMemory vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.DeviceMemory, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this Telrabex.Vulkan.Buffer vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.Buffer, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this Image vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.Image, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this Event vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.Event, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this QueryPool vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.QueryPool, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this BufferView vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.BufferView, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this ImageView vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.ImageView, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this ShaderModule vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.ShaderModule, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this PipelineCache vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.PipelineCache, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this PipelineLayout vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.PipelineLayout, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this RenderPass vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.RenderPass, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this Telrabex.Vulkan.Pipeline vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.Pipeline, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this DescriptorSetLayout vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.DescriptorSetLayout, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this Sampler vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.Sampler, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this DescriptorPool vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.DescriptorPool, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this DescriptorSet vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.DescriptorSet, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this Framebuffer vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.Framebuffer, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this CommandPool vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.CommandPool, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this SurfaceKHR vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.Surface, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this SwapchainKHR vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.Swapchain, vulkanObject.Handle, name);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetName(this DescriptorUpdateTemplate vulkanObject, VulkanDevice vulkanDevice, string name)
    {
        vulkanDevice.DebugUtils?.SetName(ObjectType.DescriptorUpdateTemplate, vulkanObject.Handle, name);
    }
    #endregion

    /// <summary>Returns the vector as "(x, y, z)" with invariant formatting (used in info and dump strings).</summary>
    public static string ToInfoString(this Vector3 vector, int numberOfDecimals = 2)
    {
        var format = "F" + numberOfDecimals.ToString(CultureInfo.InvariantCulture);
        return $"({vector.X.ToString(format, CultureInfo.InvariantCulture)}, {vector.Y.ToString(format, CultureInfo.InvariantCulture)}, {vector.Z.ToString(format, CultureInfo.InvariantCulture)})";
    }

    /// <summary>Returns the value for the key; when there is none, the value from createValue is added and returned.</summary>
    public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, Func<TValue> createValue) where TKey : notnull
    {
        if (!dictionary.TryGetValue(key, out var value))
        {
            value = createValue();
            dictionary.Add(key, value);
        }

        return value;
    }
}
