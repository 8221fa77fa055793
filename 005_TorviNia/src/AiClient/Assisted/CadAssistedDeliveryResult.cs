/*
 * Pairs a CAD delivery receipt with the path where the result was written.
 */
using TorviNia.AiServer.Contracts;

namespace TorviNia.AiClient.Assisted;
public sealed record CadAssistedDeliveryResult(CadDeliveryReceipt Receipt,string ResultPath);
