/*
 * Contract for reading and writing one string state value.
 */
namespace TorviNia.Core.Services;

public interface IDefaultProjectNameStateStore
{
    string ReadState();
    void WriteState(string state);
}
