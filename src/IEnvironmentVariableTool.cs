/*
 * Refresh reruns the source; Result holds its last output text.
 */
namespace Elysium.TransServer.Service
{
    public interface IEnvironmentVariableTool
    {
        string Result { get; }

        void Refresh();
    }
}
