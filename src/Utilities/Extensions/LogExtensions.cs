/*
 * Adds extension methods on ILog that put a datatype tag in front of a message, or add the
 * caller's file name and line after it, and then pass the text to the logger's own level method.
 * Overloads that take a format get a tag with doubled braces so it survives composite formatting.
 * Plain-message overloads get the single-brace tag. Methods whose names end in an underscore
 * return the same ILog so calls can be chained. Tagged overloads that take caller info build the
 * tagged text and pass line and file on explicitly, so the location reported is the original call
 * site.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.DataVault.Utilities.Extensions;

public static class LogExtensions
{
	static string BuildMessage(string msg, string file, int line)
	{
		if (!string.IsNullOrWhiteSpace(file))
		{
			return $"{msg} - {Path.GetFileName(file)}({line})";
		}

		return msg;
	}

	/// <summary>
	/// In the interpolated string "{{" emits a literal brace, so the result reads "{Name - id}". It
	/// is only used where the text is logged as-is, not as a format string.
	/// </summary>
	static string GetDatatypeText(DatatypeId datatypeId)
		 => $"{{{DatatypeNameResolver.GetName(datatypeId)} - {datatypeId}}}";

	// format must have extra braces so that string.Format(...) doesn't
	// try to interpret the braces as a format specifier.
	static string GetDatatypeTextFormatEscape(DatatypeId datatypeId)
		=> $"{{{{{DatatypeNameResolver.GetName(datatypeId)} - {datatypeId}}}}}";

	/// <summary>
	/// The tag is joined in front of format and becomes part of the format string, so the doubled
	/// braces collapse to single ones once args are applied.
	/// </summary>
	public static void Fatal(this ILog log, DatatypeId datatypeId, string format, params object[] args)
		=> log.Fatal(GetDatatypeTextFormatEscape(datatypeId) + " " + format, args);

	public static void Fatal(this ILog log, DatatypeId datatypeId, string msg)
		=> log.Fatal(GetDatatypeText(datatypeId) + " " + msg);

	/// <summary>
	/// Same output as the Fatal overload above it, but returns log so further calls can be chained.
	/// </summary>
	public static ILog Fatal_(this ILog log, DatatypeId datatypeId, string msg)
	{
		log.Fatal(datatypeId, msg);
		return log;
	}

	public static ILog Fatal_(this ILog log, string msg)
	{
		log.Fatal(msg);
		return log;
	}

	/// <summary>
	/// Same tag-and-format pattern as Fatal, at error level; each later level repeats this set of
	/// overloads.
	/// </summary>
	public static void Error(this ILog log, DatatypeId datatypeId, string format, params object[] args)
			  => log.Error(GetDatatypeTextFormatEscape(datatypeId) + " " + format, args);

	public static void Error(this ILog log, DatatypeId datatypeId, string msg)
		=> log.Error(GetDatatypeText(datatypeId) + " " + msg);

	public static ILog Error_(this ILog log, DatatypeId datatypeId, string msg)
	{
		log.Error(datatypeId, msg);
		return log;
	}

	public static ILog Error_(this ILog log, string msg)
	{
		log.Error(msg);
		return log;
	}

	public static void Warning(this ILog log, DatatypeId datatypeId, string format, params object[] args)
		=> log.Warning(GetDatatypeTextFormatEscape(datatypeId) + " " + format, args);

	public static void Warning(this ILog log, DatatypeId datatypeId, string msg)
		=> log.Warning(GetDatatypeText(datatypeId) + " " + msg);

	public static ILog Warning_(this ILog log, DatatypeId datatypeId, string msg)
	{
		log.Warning(datatypeId, msg);
		return log;
	}

	public static ILog Warning_(this ILog log, string msg)
	{
		log.Warning(msg);
		return log;
	}

	/// <summary>
	/// The tag goes into the format string here, so it must be the brace-escaped version; the
	/// single-brace version would be read as a format item.
	/// </summary>
	public static void Info(this ILog log, DatatypeId datatypeId, string format, params object[] args)
		=> log.Info(GetDatatypeTextFormatEscape(datatypeId) + " " + format, args);

	public static void Info(this ILog log, DatatypeId datatypeId, string msg)
		=> log.Info(GetDatatypeText(datatypeId) + " " + msg);

	public static ILog Info_(this ILog log, DatatypeId datatypeId, string msg)
	{
		log.Info(datatypeId, msg);
		return log;
	}

	public static ILog Info_(this ILog log, string msg)
	{
		log.Info(msg);
		return log;
	}

	public static void Verbose(this ILog log, DatatypeId datatypeId, string format, params object[] args)
		=> log.Verbose(GetDatatypeTextFormatEscape(datatypeId) + " " + format, args);

	public static void Verbose(this ILog log, DatatypeId datatypeId, string msg)
		=> log.Verbose(GetDatatypeText(datatypeId) + " " + msg);

	public static ILog Verbose_(this ILog log, DatatypeId datatypeId, string msg)
	{
		log.Verbose(datatypeId, msg);
		return log;
	}

	/// <summary>
	/// The compiler fills line and file at the call site, so the log shows where Verbose_ was
	/// called. The Fatal_, Error_, Warning_ and Info_ string overloads add no location.
	/// </summary>
	public static ILog Verbose_(this ILog log, string msg, [CallerLineNumber] int line = 0, [CallerFilePath] string file = "")
	{
		log.Verbose(BuildMessage(msg, file, line));
		return log;
	}

	public static void Trace(this ILog log, DatatypeId datatypeId, string format, params object[] args)
		=> log.Trace(GetDatatypeTextFormatEscape(datatypeId) + " " + format, args);

	public static void Trace(this ILog log, DatatypeId datatypeId, string msg)
		=> log.Trace(GetDatatypeText(datatypeId) + " " + msg);

	public static ILog Trace_(this ILog log, DatatypeId datatypeId, string msg)
	{
		log.Trace(datatypeId, msg);
		return log;
	}

	public static ILog Trace_(this ILog log, DatatypeId datatypeId, string msg
		, [CallerLineNumber] int line = 0, [CallerFilePath] string file = "")
	{
		// line and file must be passed on, or the inner call would get this file's location from
		// the compiler instead of the caller's. This resolves to the string caller-info overload
		// below.
		log.Trace_(GetDatatypeText(datatypeId) + " " + msg, line, file);
		return log;
	}

	public static ILog Trace_(this ILog log, string msg, [CallerLineNumber] int line = 0, [CallerFilePath] string file = "")
	{
		log.Trace(BuildMessage(msg, file, line));
		return log;
	}

	public static ILog Trace_(this ILog log, Exception ex, string msg
		, [CallerLineNumber] int line = 0, [CallerFilePath] string file = "")
	{
		// The exception is handed to the logger with the location-tagged message.
		log.Trace(ex, BuildMessage(msg, file, line));
		return log;
	}

	public static ILog Trace_(this ILog log, Exception ex, [CallerLineNumber] int line = 0, [CallerFilePath] string file = "")
	{
		// With no message given, the fixed text "exception." carries the location.
		log.Trace(ex, BuildMessage("exception.", file, line));
		return log;
	}

	public static ILog Trace_(
		this ILog log
		, DatatypeId datatypeId
		, Exception ex
		, string msg
		, [CallerLineNumber] int line = 0
		, [CallerFilePath] string file = "")
	{
		log.Trace_(ex, GetDatatypeText(datatypeId) + " " + msg, line, file);
		return log;
	}

	public static ILog Trace_(
		this ILog log
		, DatatypeId datatypeId
		, Exception ex
		, [CallerLineNumber] int line = 0
		, [CallerFilePath] string file = "")
	{
		// The tag alone becomes the message, and the exception overload adds the location.
		log.Trace_(ex, GetDatatypeText(datatypeId), line, file);
		return log;
	}

	public static void Debug(this ILog log, DatatypeId datatypeId, string format, params object[] args)
		=> log.Debug(GetDatatypeTextFormatEscape(datatypeId) + " " + format, args);

	public static void Debug(this ILog log, DatatypeId datatypeId, string msg)
		=> log.Debug(GetDatatypeText(datatypeId) + " " + msg);

	public static ILog Debug_(this ILog log, DatatypeId datatypeId, string msg
		, [CallerLineNumber] int line = 0, [CallerFilePath] string file = "")
	{
		log.Debug_(GetDatatypeText(datatypeId) + " " + msg, line, file);
		return log;
	}

	public static ILog Debug_(this ILog log, string msg, [CallerLineNumber] int line = 0, [CallerFilePath] string file = "")
	{
		log.Debug(BuildMessage(msg, file, line));
		return log;
	}

	public static ILog Debug_(this ILog log, Exception ex, string msg
		, [CallerLineNumber] int line = 0, [CallerFilePath] string file = "")
	{
		log.Debug(ex, BuildMessage(msg, file, line));
		return log;
	}

	public static ILog Debug_(this ILog log, Exception ex, [CallerLineNumber] int line = 0, [CallerFilePath] string file = "")
	{
		// file is blank only when a caller passes it explicitly, since the compiler otherwise
		// supplies a path. In that case the exception is logged with no message, and the cast
		// selects the overload whose message parameter is a string.
		if (string.IsNullOrWhiteSpace(file))
		{
			log.Debug(ex, (string)null);
		}
		else
		{
			log.Debug(ex, BuildMessage("exception.", file, line));
		}
		return log;
	}

	public static ILog Debug_(
		this ILog log
		, DatatypeId datatypeId
		, Exception ex
		, string msg
		, [CallerLineNumber] int line = 0
		, [CallerFilePath] string file = "")
	{
		// Delegates to the exception-and-message Debug_ overload, passing the original caller's
		// line and file through.
		log.Debug_(ex, GetDatatypeText(datatypeId) + " " + msg, line, file);
		return log;
	}

	public static ILog Debug_(
		this ILog log
		, DatatypeId datatypeId
		, Exception ex
		, [CallerLineNumber] int line = 0
		, [CallerFilePath] string file = "")
	{
		log.Debug_(ex, GetDatatypeText(datatypeId), line, file);
		return log;
	}

	/// <summary>
	/// LogMsgType picks the level at run time. Otherwise this matches the fixed-level format
	/// overloads, including the escaped tag.
	/// </summary>
	public static void Write(this ILog log, LogMsgType msgType, DatatypeId datatypeId, string format, params object[] args)
			   => log.Write(msgType, GetDatatypeTextFormatEscape(datatypeId) + " " + format, args);

	public static void Write(this ILog log, LogMsgType msgType, DatatypeId datatypeId, string msg)
	   => log.Write(msgType, GetDatatypeText(datatypeId) + " " + msg);

	public static ILog Write_(this ILog log, LogMsgType msgType, DatatypeId datatypeId, string msg)
	{
		log.Write(msgType, datatypeId, msg);
		return log;
	}

	/// <summary>
	/// Write_(type, "text") with no extra arguments binds here, not to the params overload below,
	/// because C# prefers a method applicable without expanding params.
	/// </summary>
	public static ILog Write_(this ILog log, LogMsgType msgType, string msg)
	{
		log.Write(msgType, msg);
		return log;
	}

	public static ILog Write_(this ILog log, LogMsgType msgType, Exception exception, string msg = null)
	{
		log.Write(msgType, msg, exception, msg);
		return log;
	}

	/// <summary>
	/// Reached when format arguments are supplied. format is used as given and gets no tag or
	/// location.
	/// </summary>
	public static ILog Write_(this ILog log, LogMsgType msgType, string format, params object[] args)
	{
		log.Write(msgType, format, args);
		return log;
	}
}
