/*
 * Adapts Splat's logging interface to Serilog's static logger. Each message below the Level
 * property is dropped. The rest get Prefix added in front, which is the marker unless a subclass
 * overrides it, and have their Splat level mapped to a Serilog level. The overloads that take a
 * type put the type name before the message and pass it to the two core overloads.
 */
using System;
using Serilog.Events;

namespace ZenveVia.Common.Tools.Logging
{
	public class SplatLogger : Splat.ILogger
	{
		public static readonly string Marker = "[Squirrel]";

		public Splat.LogLevel Level { get; set; }

		protected virtual string Prefix => Marker;

		public void Write(string message, Splat.LogLevel logLevel)
		{
			if (logLevel < Level)
				return;

			Serilog.Log.Write(Convert(logLevel), $"{Prefix} {message}");
		}

		public void Write(Exception exception, string message, Splat.LogLevel logLevel)
		{
			if (logLevel < Level)
				return;

			Serilog.Log.Write(Convert(logLevel), exception, $"{Prefix} {message}");
		}

		public void Write(string message, Type type, Splat.LogLevel logLevel) => Write($"{type.Name}: {message}", logLevel);

		public void Write(Exception exception, string message, Type type, Splat.LogLevel logLevel) => Write(exception, $"{type.Name}: {message}", logLevel);

		private static LogEventLevel Convert(Splat.LogLevel logLevel)
		{
			switch (logLevel)
			{
				case Splat.LogLevel.Debug: return LogEventLevel.Debug;
				case Splat.LogLevel.Info: return LogEventLevel.Information;
				case Splat.LogLevel.Warn: return LogEventLevel.Warning;
				case Splat.LogLevel.Error: return LogEventLevel.Error;
				case Splat.LogLevel.Fatal: return LogEventLevel.Fatal;
				// A level with no case of its own, such as an undefined enum value, is logged as
				// Information.
				default: return LogEventLevel.Information;
			}
		}
	}
}
