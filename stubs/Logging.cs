// Stand-in for the vvvv host's logging (VVVV.Core.Logging). The host hands the logger in;
// ConsoleLogger writes each message with its type to the console.
using System;

namespace VVVV.Core.Logging
{
    public enum LogType
    {
        Debug
    }

    public interface ILogger
    {
        void Log(LogType logType, string message);
    }

    public class ConsoleLogger : ILogger
    {
        public void Log(LogType logType, string message)
        {
            Console.WriteLine(logType + ": " + message);
        }
    }
}
