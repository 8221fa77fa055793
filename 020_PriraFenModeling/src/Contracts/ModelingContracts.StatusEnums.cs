/*
 * Declares the modeling job status values and the execution families.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PriraFen.Modeling.Contracts;
using System.Text.Json.Serialization;

/// <summary>
/// JSON reading and writing of the status goes through the custom converter.
/// </summary>
[JsonConverter(typeof(ModelingStatusJsonConverter))]
public enum ModelingStatus
{
    Unknown,
    Waiting,
    Queued,
    Preparing,
    Executing,
    Completed,
    Failed,
    Cancelled
}

public enum ModelingExecutionFamily
{
    TextEngrave,
    TextEngrave2,
    LocalPhotoEmboss,
    Stamp,
    Cookie,
    QrCode,
    ChristmasOrnaments,
    LinkPoints,
    SimpleAssembly
}
