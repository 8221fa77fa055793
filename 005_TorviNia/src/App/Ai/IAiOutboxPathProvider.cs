/*
 * Exposes one method that returns the AI outbox location as a string.
 */
using System.Text.Json;
using TorviNia.AiServer.Contracts;

namespace TorviNia.App.Ai;

public interface IAiOutboxPathProvider
{
    string GetOutboxPath();
}
