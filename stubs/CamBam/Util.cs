// Stand-in for the host program's API (CamBam, CamBam.Util, CamBam.Library): logging, settings, translation, tools.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Reflection;

namespace CamBam
{
	public interface IIcon
	{
		string ActiveIconKey { get; }
		string InactiveIconKey { get; }
		Image ActiveIconImage { get; }
		Image InactiveIconImage { get; }
	}

	/// <summary>The host's log: one line each on standard error.</summary>
	public static class ThisApplication
	{
		public static void AddLogMessage(string format, params object[] args) => Console.Error.WriteLine(format, args);
		/// <summary>
		/// The level is ignored in this stub; CamBam uses it to decide whether the message is shown
		/// at the current log level.
		/// </summary>
		public static void AddLogMessage(int level, string format, params object[] args) => Console.Error.WriteLine(format, args);
		public static void HandleException(Exception e) => Console.Error.WriteLine(e.Message);
	}

	public class CamBamConfig
	{
		public static CamBamConfig Defaults { get; } = new CamBamConfig();
		public double GeneralTolerance = 0.0001;
	}
}

namespace CamBam.Util
{
	/// <summary>Holds no translations: hands the key back.</summary>
	public static class TextTranslation
	{
		public static string Resource(string key) => key;
	}

	/// <summary>Shows and reads each enum member's Description text.</summary>
	public class EnumWithAttributeTranslateTypeConverter : EnumConverter
	{
		public EnumWithAttributeTranslateTypeConverter(Type type) : base(type) { }

		static string Description(FieldInfo f) => f?.GetCustomAttribute<DescriptionAttribute>()?.Description;

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value != null && value.GetType() == EnumType) {
				string text = Description(EnumType.GetField(value.ToString()));
				if (text != null) return text;
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			foreach (FieldInfo f in EnumType.GetFields(BindingFlags.Public | BindingFlags.Static)) {
				if (value is string text && Description(f) == text) return f.GetValue(null);
			}
			return base.ConvertFrom(context, culture, value);
		}
	}
}

namespace CamBam.Library
{
	public class ToolDefinition
	{
		public int Index;
		public double FluteLength;
	}

	public class ToolLibrary : List<ToolDefinition> { }
}
