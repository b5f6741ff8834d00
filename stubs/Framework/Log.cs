// Stand-in for the outside logging library (Torritix.Client.Framework.Common): only the members
// this project calls, and a console implementation for the example and the managing agent stand-in.
using System;

namespace Torritix.Client.Framework.Common
{
    public interface ILog
    {
        void Trace(string message);
        void Info(string message);
        void Warning(string message);
        void Error(Exception exception, string message);
    }

    public class ConsoleLog : ILog
    {
        public void Trace(string message) { Console.WriteLine("TRACE " + message); }

        public void Info(string message) { Console.WriteLine("INFO " + message); }

        public void Warning(string message) { Console.WriteLine("WARN " + message); }

        public void Error(Exception exception, string message) { Console.WriteLine("ERROR " + message + " " + exception); }
    }
}
