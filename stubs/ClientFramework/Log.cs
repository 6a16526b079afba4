// Stand-in for the Torritix Client Framework log: one line per entry, with its level, on standard error.
using System;

namespace Torritix.Client.Framework.Common
{
    public enum LogMsgType { Fatal, Error, Warning, Info, Verbose, Trace, Debug }

    public interface ILog
    {
        void Fatal(string msg); void Fatal(string format, params object[] args);
        void Error(string msg); void Error(string format, params object[] args);
        void Warning(string msg); void Warning(string format, params object[] args);
        void Info(string msg); void Info(string format, params object[] args);
        void Verbose(string msg); void Verbose(string format, params object[] args);
        void Trace(string msg); void Trace(string format, params object[] args); void Trace(Exception ex, string? msg);
        void Debug(string msg); void Debug(string format, params object[] args); void Debug(Exception ex, string? msg);
        void Write(LogMsgType msgType, string msg);
        void Write(LogMsgType msgType, string format, params object[] args);
        void Write(LogMsgType msgType, string? msg, Exception? exception, string? details);
    }

    internal sealed class StandardErrorLog(string id) : ILog
    {
        public void Fatal(string msg) => Write(LogMsgType.Fatal, msg);
        public void Fatal(string format, params object[] args) => Write(LogMsgType.Fatal, format, args);
        public void Error(string msg) => Write(LogMsgType.Error, msg);
        public void Error(string format, params object[] args) => Write(LogMsgType.Error, format, args);
        public void Warning(string msg) => Write(LogMsgType.Warning, msg);
        public void Warning(string format, params object[] args) => Write(LogMsgType.Warning, format, args);
        public void Info(string msg) => Write(LogMsgType.Info, msg);
        public void Info(string format, params object[] args) => Write(LogMsgType.Info, format, args);
        public void Verbose(string msg) => Write(LogMsgType.Verbose, msg);
        public void Verbose(string format, params object[] args) => Write(LogMsgType.Verbose, format, args);
        public void Trace(string msg) => Write(LogMsgType.Trace, msg);
        public void Trace(string format, params object[] args) => Write(LogMsgType.Trace, format, args);
        public void Trace(Exception ex, string? msg) => Write(LogMsgType.Trace, msg, ex, null);
        public void Debug(string msg) => Write(LogMsgType.Debug, msg);
        public void Debug(string format, params object[] args) => Write(LogMsgType.Debug, format, args);
        public void Debug(Exception ex, string? msg) => Write(LogMsgType.Debug, msg, ex, null);
        public void Write(LogMsgType msgType, string msg) => Console.Error.WriteLine($"{msgType} [{id}] {msg}");
        public void Write(LogMsgType msgType, string format, params object[] args) => Write(msgType, string.Format(format, args));
        public void Write(LogMsgType msgType, string? msg, Exception? exception, string? details) =>
            Write(msgType, $"{msg}{(details is null || details == msg ? "" : " " + details)}{(exception is null ? "" : $" - {exception.GetType().Name}: {exception.Message}")}");
    }
}
