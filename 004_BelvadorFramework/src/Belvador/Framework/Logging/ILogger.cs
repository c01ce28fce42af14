/*
 * Logs messages at three levels, each built from a format string and arguments.
 */
namespace Belvador.Framework.Logging
{
    public interface ILogger
    {
        void Info(string format, params object[] args);
        void Warn(string format, params object[] args);
        void Error(string format, params object[] args);
    }
}
